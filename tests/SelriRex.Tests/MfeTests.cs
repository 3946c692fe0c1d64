/*
 * Drives the shared Estacao from end to end. Tests drop .calveto files into the read folder or
 * queue requests in the back office. They then poll the MFE folders, the spool and the back office
 * log for the results. Because the station, spool and globals are shared, tests count print jobs
 * before acting and each uses its own invoice numbers. Some tests change the started flags or the
 * login to act like the form's buttons, and restore the login afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SelriRex.Tests
{
    [Collection("Estacao")]
    public class MfeTests
    {
        private readonly Estacao estacao;

        public MfeTests(Estacao estacao)
        {
            this.estacao = estacao;
        }

        /// <summary>
        /// The printer's spool folder exists only after the first job, so a missing folder counts
        /// as no jobs.
        /// </summary>
        private string[] Trabalhos() =>
            Directory.Exists(Path.Combine(estacao.Ambiente.Spool, "Termica")) ? Directory.GetFiles(Path.Combine(estacao.Ambiente.Spool, "Termica")) : new string[0];

        /// <summary>
        /// Takes the single aprovadas_ori file named &lt;fatura&gt;-CFe* and drops the extension
        /// and the &lt;fatura&gt;- prefix, so A100-CFeXYZ.xml gives CFeXYZ. Single throws when
        /// there are no such files or several, so each call also checks that the sale was approved
        /// exactly once.
        /// </summary>
        private string Chave(string fatura) =>
            Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.GetDirectoryName(estacao.Mfe("aprovadas_ori", "x")), fatura + "-CFe*").Single()).Substring(fatura.Length + 1);

        [Fact]
        public void VendaDaPastaDeLeituraEhAprovadaEnviadaEImpressa()
        {
            // Jobs from other tests stay in the shared spool, so only the increase in jobs is
            // checked.
            int antes = Trabalhos().Length;
            // A sale file holds the invoice number, a '|', and then the sale XML.
            File.WriteAllText(Path.Combine(estacao.Leitura, "venda.calveto"), "A100|" + Ambiente.Venda());

            Assert.True(Ambiente.Esperar(() => File.Exists(estacao.Mfe("aprovadas", "A100-cfe.xml")), 30));
            string aprovada = File.ReadAllText(estacao.Mfe("aprovadas", "A100-cfe.xml"));
            // The key starts with CFe, so this checks that the approved XML's Id attribute equals
            // the key.
            Assert.Contains("Id=\"CFe" + Chave("A100").Substring(3) + "\"", aprovada);
            // The copy under aprovadas_ori, named by the key, has the same content as the approved
            // file.
            Assert.Equal(aprovada, File.ReadAllText(estacao.Mfe("aprovadas_ori", "A100-" + Chave("A100") + ".xml")));
            Assert.True(Ambiente.Esperar(() => estacao.LogBackOffice().Contains("statuscfe.php: fk_facture=A100"), 15));
            Assert.Contains("printcfe: cupom da fatura A100", estacao.LogBackOffice());
            // At least two new jobs are expected for the receipt; other tests may add jobs at the
            // same time.
            Assert.True(Trabalhos().Length >= antes + 2);
        }

        [Fact]
        public void CancelamentoDaPastaDeLeituraVaiParaCanceladas()
        {
            File.WriteAllText(Path.Combine(estacao.Leitura, "venda-b.calveto"), "B200|" + Ambiente.Venda());
            Assert.True(Ambiente.Esperar(() => File.Exists(estacao.Mfe("aprovadas", "B200-cfe.xml")), 30));
            string chave = Chave("B200");

            // A cancel file holds CANCELAR|<fatura>|<key>|<cancel XML>, with the key taken from
            // the approved sale.
            File.WriteAllText(Path.Combine(estacao.Leitura, "canc-b.calveto"),
                "CANCELAR|B200|" + chave + "|<CFeCanc><infCFe chCanc=\"" + chave + "\"><ide/><emit/><dest/><total/></infCFe></CFeCanc>");

            Assert.True(Ambiente.Esperar(() => File.Exists(estacao.Mfe("canceladas", "B200-canc-cfe.xml")), 30));
            Assert.Contains("chCanc=\"" + chave + "\"", File.ReadAllText(estacao.Mfe("canceladas", "B200-canc-cfe.xml")));
            // The cancel XML is kept under entradas exactly as it was sent.
            Assert.StartsWith("<CFeCanc><infCFe chCanc=", File.ReadAllText(estacao.Mfe("entradas", "B200-canc-cfe.xml")));
            Assert.True(Ambiente.Esperar(() => estacao.LogBackOffice().Contains("cancelar=S, fk_facture=B200"), 15));
        }

        [Fact]
        public void VendaRecusadaPeloDispositivoVaiParaRejeitadas()
        {
            // XML with no CFe element is refused, and the file under rejeitadas keeps the text
            // after the '|' unchanged.
            File.WriteAllText(Path.Combine(estacao.Leitura, "venda-c.calveto"), "C300|<venda>sem CF-e</venda>");

            Assert.True(Ambiente.Esperar(() => File.Exists(estacao.Mfe("rejeitadas", "C300-cfe.xml")), 30));
            Assert.Equal("<venda>sem CF-e</venda>", File.ReadAllText(estacao.Mfe("rejeitadas", "C300-cfe.xml")));
            Assert.False(File.Exists(estacao.Mfe("aprovadas", "C300-cfe.xml")));
            Assert.True(Ambiente.Esperar(() => estacao.LogBackOffice().Contains("fk_facture=C300, login=caixa7, message=Erro de validacao"), 15));
        }

        [Fact]
        public void PedidoDeImpressaoDaPastaImprimeBlocoEQrCode()
        {
            int antes = Trabalhos().Length;
            // Print requests are '@'-separated fields after IMPRIMIR. Here the second field is N,
            // unlike the S request below, and it is followed by the receipt text, the QR data and
            // two empty fields.
            File.WriteAllText(Path.Combine(estacao.Leitura, "imprimir-d.calveto"), "IMPRIMIR@N@SEGUNDA VIA D400\n@qr-d400@@");

            Assert.True(Ambiente.Esperar(() => Trabalhos().Length >= antes + 2, 30));
            string[] novos = Trabalhos().OrderBy(f => f).Skip(antes).ToArray();
            // The receipt text goes out as its own job, unchanged.
            Assert.Contains(novos, f => File.ReadAllText(f) == "SEGUNDA VIA D400\n");
            Assert.Contains(novos, f => File.ReadAllText(f).Contains("qr-d400"));

            // With cancellation: sale block, its QR, the cancel block, then barcodes and the cancel QR.
            antes = Trabalhos().Length;
            File.WriteAllText(Path.Combine(estacao.Leitura, "imprimir-d2.calveto"),
                "IMPRIMIR@S@VENDA D401\n@CANCELAMENTO D401\n@qr-venda@x@y@1111@2222@qr-canc-d401");
            // Four jobs are expected; the x and y fields are not checked.
            Assert.True(Ambiente.Esperar(() => Trabalhos().Length >= antes + 4, 30));
            novos = Trabalhos().OrderBy(f => f).Skip(antes).Select(File.ReadAllText).ToArray();
            Assert.Equal("VENDA D401\n", novos[0]);
            Assert.Contains("qr-venda", novos[1]);
            Assert.Equal("CANCELAMENTO D401\n", novos[2]);
            // {B is the code set B prefix that Code128 adds, so the barcodes and the cancel QR are
            // in the fourth job.
            Assert.Contains("{B1111", novos[3]);
            Assert.Contains("qr-canc-d401", novos[3]);
        }

        [Fact]
        public void PedidosDoBackOfficeSaoTratadosPeloMfeTimer()
        {
            // The same sale, cancel and print formats are handled when they arrive through the
            // back office cfe queue.
            estacao.Enfileirar("cfe", "1-venda.txt", "E500|" + Ambiente.Venda());
            Assert.True(Ambiente.Esperar(() => File.Exists(estacao.Mfe("aprovadas", "E500-cfe.xml")), 30));
            string chave = Chave("E500");

            estacao.Enfileirar("cfe", "2-canc.txt", "CANCELAR|E500|" + chave + "|<CFeCanc><infCFe chCanc=\"" + chave + "\"><ide/></infCFe></CFeCanc>");
            Assert.True(Ambiente.Esperar(() => File.Exists(estacao.Mfe("canceladas", "E500-canc-cfe.xml")), 30));

            int antes = Trabalhos().Length;
            estacao.Enfileirar("cfe", "3-imprimir.txt", "IMPRIMIR@N@VIA WEB E500\n@qr-e500@@");
            Assert.True(Ambiente.Esperar(() => Trabalhos().Any(f => File.ReadAllText(f) == "VIA WEB E500\n"), 30));
        }

        [Fact]
        public void MfeIniciadoDeNovoEnviaCadaVendaUmaVez()
        {
            // Started again after a stop, as the button does.
            MfeFiles.mfeIsStarted = false;
            // Starts MfeFiles again while the first watcher may still be running; the sale must
            // still be sent only once.
            new MfeFiles().StartStopIntervalControl(null);
            File.WriteAllText(Path.Combine(estacao.Leitura, "venda-f.calveto"), "F600|" + Ambiente.Venda());

            Assert.True(Ambiente.Esperar(() => File.Exists(estacao.Mfe("aprovadas", "F600-cfe.xml")), 30));
            // The extra wait gives a second watcher time to send the sale again. Chave's Single
            // then fails if two approvals exist.
            Thread.Sleep(4000);
            Chave("F600");
        }

        [Fact]
        public void PastaDoDiaDeOutroLoginEhCriadaEVigiada()
        {
            try
            {
                // Started with a login whose staging folder does not exist yet.
                Inicio.globalMfeContribLogin = "caixa8";
                MfeFiles.mfeIsStarted = false;
                new MfeFiles().StartStopIntervalControl(null);
                File.WriteAllText(Path.Combine(estacao.Leitura, "venda-g.calveto"), "G700|" + Ambiente.Venda());
                // The application creates the caixa8 day folders itself.
                Assert.True(Ambiente.Esperar(() => File.Exists(Path.Combine(estacao.Exe, "MFE", "aprovadas", estacao.Hoje, "caixa8", "G700-cfe.xml")), 30));

                // The staging folder changes while running, as it does at midnight.
                Inicio.globalMfeContribLogin = "caixa9";
                File.WriteAllText(Path.Combine(estacao.Leitura, "venda-h.calveto"), "H800|" + Ambiente.Venda());
                Assert.True(Ambiente.Esperar(() => File.Exists(Path.Combine(estacao.Exe, "MFE", "aprovadas", estacao.Hoje, "caixa9", "H800-cfe.xml")), 30));
                Assert.True(Ambiente.Esperar(() => estacao.LogBackOffice().Contains("statuscfe.php: fk_facture=H800"), 15));
            }
            finally
            {
                // Restores the login so that the other tests keep using the caixa7 folders.
                Inicio.globalMfeContribLogin = Estacao.Login;
            }
        }

        [Fact]
        public void MfeTimerParadoDuranteUmaImpressaoSoVoltaAoIniciar()
        {
            estacao.Enfileirar("cfe", "4-imprimir.txt", "IMPRIMIR@N@VIA I900\n@qr-i900@@");
            Assert.True(Ambiente.Esperar(() => Trabalhos().Any(f => File.ReadAllText(f) == "VIA I900\n"), 30));
            // Stop pressed while the receipt prints.
            MfeTimer.mfeIsStarted = false;
            estacao.Enfileirar("cfe", "5-imprimir.txt", "IMPRIMIR@N@VIA I901\n@qr-i901@@");
            // Waits six seconds with the flag off; no job for VIA I901 may appear in that time.
            Thread.Sleep(6000);
            Assert.DoesNotContain(Trabalhos(), f => File.ReadAllText(f) == "VIA I901\n");

            // Restarting the timer picks up the request that was queued while it was stopped.
            new MfeTimer().StartStopIntervalControl(null);
            Assert.True(Ambiente.Esperar(() => Trabalhos().Any(f => File.ReadAllText(f).Contains("qr-i901")), 30));
        }

        [Fact]
        public void PedidoVfpeChegaAoIntegradorERespostaVoltaAoBackOffice()
        {
            // A vfpe request with Identificador 9001 that calls the EnviarPagamento method.
            estacao.Enfileirar("vfpe", "77.xml",
                "<Integrador><Identificador><Valor>9001</Valor></Identificador><Componente Nome=\"VFP-e\"><Metodo Nome=\"EnviarPagamento\"/></Componente></Integrador>");

            // The request reaches the Integrador input folder under the name
            // <Identificador>-<Metodo>.xml.
            string pedido = Path.Combine(estacao.IntegradorEntrada, "9001-EnviarPagamento.xml");
            Assert.True(Ambiente.Esperar(() => File.Exists(pedido), 20));
            Assert.Contains("<Valor>9001</Valor>", File.ReadAllText(pedido));

            // Writes the Integrador's answer to the output folder under the same name.
            File.WriteAllText(Path.Combine(estacao.IntegradorSaida, "9001-EnviarPagamento.xml"),
                "<Integrador><Identificador><Valor>9001</Valor></Identificador><Resposta><IdPagamento>555</IdPagamento></Resposta></Integrador>");
            Assert.True(Ambiente.Esperar(() => estacao.LogBackOffice().Contains("statusvfpe.php: IdPagamento=555, Identificador=9001"), 20));
            Assert.True(Ambiente.Esperar(() => File.Exists(Path.Combine(estacao.Exe, "VFPE", "retornos", estacao.Hoje, Estacao.Login, "9001-EnviarPagamento.xml")), 10));
            // The answer is posted to the back office, archived under VFPE/retornos and removed
            // from the output folder.
            Assert.Empty(Directory.GetFiles(estacao.IntegradorSaida));
        }
    }
}
