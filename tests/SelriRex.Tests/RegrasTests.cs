/*
 * Checks smaller rules against the shared station. These are the printer list built by Auxiliares,
 * the daily log folder, session numbers that are reused after an error, and device error codes
 * that must not produce receipts.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SelriRex.Tests
{
    [Collection("Estacao")]
    public class RegrasTests
    {
        private readonly Estacao estacao;

        public RegrasTests(Estacao estacao)
        {
            this.estacao = estacao;
        }

        [Fact]
        public void ListaDeImpressorasComecaPeloCompartilhamentoEFicaCarregada()
        {
            Auxiliares aux = new Auxiliares();
            // Needs at least one installed printer. The list must be the file-sharing entry
            // followed by every installed printer in PrinterSettings order, and the loaded flag
            // must be set.
            aux.GetImpressoras();

            string[] instaladas = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
            Assert.NotEmpty(instaladas);
            Assert.True(aux.impressorasLoaded);
            Assert.Equal(new[] { "Compartilhamento de arquivos" }.Concat(instaladas), aux.impressoras);
        }

        [Fact]
        public void LogCriaAPastaDoDia()
        {
            string dia = Path.Combine(estacao.Exe, "Logs", estacao.Hoje);
            // Directory.Delete throws when the folder is missing, so this relies on the station
            // having already logged today. Log must then create the folder again.
            Directory.Delete(dia, true);
            new Log().Write("primeira linha do dia");
            Assert.Contains("primeira linha do dia", File.ReadAllText(Path.Combine(dia, "SelriRex.log")));
        }

        [Fact]
        public void SatRepeteASessaoQueTerminouEmErro()
        {
            Log log = new Log();
            // A session logged with ERRO is handed out again by geraNumSessao.
            log.WriteSession("654321", "ERRO", "ConsultarSAT");
            Assert.Equal("654321", new BemaSAT64().geraNumSessao());

            log.WriteSession("654321", "OK", "ConsultarSAT");
            // After OK, a new number is drawn: it has six digits and is not below 100000.
            string nova = new BemaSAT64().geraNumSessao();
            Assert.Equal(6, nova.Length);
            Assert.True(int.Parse(nova) >= 100000);
        }

        [Fact]
        public void RetornosDeErroDoDispositivoNaoGravamCupom()
        {
            MfeXml xml = new MfeXml();

            // 06099: unknown error, the caller is asked to try again.
            Assert.False(xml.ProcessaRetorno("1|06099|0000|Erro desconhecido|||", "R100", "<CFe/>"));
            // The sale is neither approved nor rejected, so it can be sent again.
            Assert.False(File.Exists(estacao.Mfe("aprovadas", "R100-cfe.xml")));
            Assert.False(File.Exists(estacao.Mfe("rejeitadas", "R100-cfe.xml")));

            // 07007 with 1412: nothing cancelled, the device's message goes to the back office.
            Assert.True(xml.ProcessaRetornoCanc("1|07007|1412|Chave nao confere|||", "R200", "<CFeCanc/>"));
            // ProcessaRetornoCanc returns true, but no file is written under canceladas; the
            // device's message goes to the back office log instead.
            Assert.False(File.Exists(estacao.Mfe("canceladas", "R200-canc-cfe.xml")));
            Assert.True(Ambiente.Esperar(() => estacao.LogBackOffice().Contains("cancelar=S, fk_facture=R200, login=caixa7, message=Chave nao confere"), 15));
        }
    }
}
