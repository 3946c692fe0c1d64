/*
 * Exercises the device functions and the raw printer path against a fresh Ambiente, without
 * starting the back office.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace SelriRex.Tests
{
    public class DispositivoTests
    {
        /// <summary>
        /// Device calls return a pointer to an ANSI string of '|'-separated fields, and these tests
        /// compare field 1.
        /// </summary>
        private static string Chamar(IntPtr retorno) => Marshal.PtrToStringAnsi(retorno);

        [Fact]
        public void ConsultaEStatusOperacionalConferemOCodigoDeAtivacao()
        {
            using (new Ambiente())
            {
                Mfe mfe = new Mfe();
                Assert.True(mfe._ConsultarSATBool());
                Assert.False(mfe._ConsultarStatusOperacionalMFEBool(Ambiente.Codigo));

                // Activation with Ambiente.Codigo gives 04000 and activation with 87654321 gives
                // 04001. Only after activation does the status query return true, and then only
                // for the activated code.
                Assert.Equal("04000", Chamar(Mfe.AtivarSAT(mfe.geraNumSessao(), "1", Ambiente.Codigo, "11222333000181", "35")).Split('|')[1]);
                Assert.Equal("04001", Chamar(Mfe.AtivarSAT(mfe.geraNumSessao(), "1", "87654321", "11222333000181", "35")).Split('|')[1]);
                Assert.True(mfe._ConsultarStatusOperacionalMFEBool(Ambiente.Codigo));
                Assert.False(mfe._ConsultarStatusOperacionalMFEBool("87654321"));
            }
        }

        [Fact]
        public void ImpressaoVaiParaOSpoolComoUmTrabalhoPorEnvio()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                Assert.True(RawPrinterHelper.SendStringToPrinter("Termica", "linha 1\n"));
                Assert.True(RawPrinterHelper.SendBytesToPrinter("Termica", MfeFiles.CutPage()));

                // Sorting by file name assumes the job files are named in the order they were
                // sent. Each send makes one file, so two sends give exactly two files.
                string[] trabalhos = Directory.GetFiles(Path.Combine(ambiente.Spool, "Termica")).OrderBy(f => f).ToArray();
                Assert.Equal(2, trabalhos.Length);
                Assert.Equal("linha 1\n", File.ReadAllText(trabalhos[0]));
                Assert.Equal(new byte[] { 0x1D, (byte)'V', 0x42, 0x03 }, File.ReadAllBytes(trabalhos[1]));
            }
        }
    }
}
