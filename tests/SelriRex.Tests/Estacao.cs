/*
 * Builds one station that the MFE tests share. It clears the MFE and VFPE folders beside the
 * executable, starts the back office, creates the read and Integrador folders, fills the Inicio
 * globals, activates the device and starts the watchers. Tests then drop files or queue back
 * office requests, and find the results through Mfe and LogBackOffice. Dispose stops the VFPE
 * timer and the back office.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace SelriRex.Tests
{
    /// <summary>
    /// A station as the form leaves it after Inicializar: settings in Inicio's globals, the device
    /// activated, the back office and Integrador folders in place, and MfeFiles, MfeTimer and
    /// VfpeTimer started.
    /// </summary>
    public sealed class Estacao : IDisposable
    {
        public const string Login = "caixa7";
        public Ambiente Ambiente { get; } = new Ambiente();
        /// <summary>
        /// The application writes its MFE, VFPE and Logs folders beside the entry assembly, so
        /// paths here are built from that folder.
        /// </summary>
        public string Exe { get; } = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        public string Leitura => Path.Combine(Ambiente.Pasta, "leitura");
        public string IntegradorEntrada => Path.Combine(Ambiente.Pasta, "integrador-in");
        public string IntegradorSaida => Path.Combine(Ambiente.Pasta, "integrador-out");
        /// <summary>
        /// The en-US culture keeps the yyyyMMdd folder name in Gregorian digits, whatever the
        /// culture of the machine.
        /// </summary>
        public string Hoje { get; } = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
        private readonly VfpeTimer vfpe;

        public Estacao()
        {
            // A sale already approved today is not sent again, so each run starts from empty folders.
            foreach (string pasta in new[] { "MFE", "VFPE" })
                if (Directory.Exists(Path.Combine(Exe, pasta))) Directory.Delete(Path.Combine(Exe, pasta), true);
            string url = Ambiente.IniciarBackOffice();
            Directory.CreateDirectory(Leitura);
            Directory.CreateDirectory(IntegradorEntrada);
            Directory.CreateDirectory(IntegradorSaida);
            // The day folder for the login is created in advance. The test that uses another login
            // covers the case where this folder does not exist.
            Directory.CreateDirectory(Path.Combine(Exe, "MFE", "aplfiles", Hoje, Login));
            Inicio.globalMfeCodigoAtivacao = Ambiente.Codigo;
            Inicio.globalMfeContribUrl = url;
            Inicio.globalMfeContribLogin = Login;
            Inicio.globalMfeDiretorioLeitura = Leitura;
            Inicio.globalMfeImpressora = "Termica";
            Inicio.globalMfeImprimeQrcode = "Sim";
            Inicio.globalMfeCaminhoIntegrador = IntegradorEntrada;
            Inicio.globalMfeCaminhoIntegradorO = IntegradorSaida;
            // Activates the device with the same code the tests use; the returned string is not
            // checked.
            Marshal.PtrToStringAnsi(SelriRex.Mfe.AtivarSAT("100000", "1", Ambiente.Codigo, "11222333000181", "35"));

            new MfeFiles().StartStopIntervalControl(null);
            new MfeTimer().StartStopIntervalControl(null);
            vfpe = new VfpeTimer();
            vfpe.StartStopIntervalControl();
        }

        /// <summary>
        /// Only the first two parts are used. For example, Mfe("aprovadas", "A100-cfe.xml") gives
        /// Exe/MFE/aprovadas/&lt;Hoje&gt;/caixa7/A100-cfe.xml.
        /// </summary>
        public string Mfe(params string[] partes) => Path.Combine(Exe, "MFE", partes[0], Hoje, Login, partes[1]);

        /// <summary>
        /// Returns an empty string until the back office writes its first log line, so Contains
        /// checks inside Esperar just keep polling.
        /// </summary>
        public string LogBackOffice() =>
            File.Exists(Path.Combine(Ambiente.BackOffice, "backoffice.log")) ? File.ReadAllText(Path.Combine(Ambiente.BackOffice, "backoffice.log")) : "";

        public void Enfileirar(string tipo, string nome, string conteudo)
        {
            // Requests are queued under fila/<tipo>/<login>; the tests use the tipo values cfe and
            // vfpe.
            string pasta = Path.Combine(Ambiente.BackOffice, "fila", tipo, Login);
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, nome), conteudo);
        }

        public void Dispose()
        {
            vfpe.StopInterval();
            Ambiente.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one Estacao for all classes in the Estacao collection and does not run those
    /// classes in parallel. They therefore share its folders, spool and globals.
    /// </summary>
    [CollectionDefinition("Estacao")]
    public class EstacaoColecao : ICollectionFixture<Estacao> { }
}
