/*
 * Gives each test its own temporary folder and points two process-wide environment variables at
 * subfolders of it. It can also launch the Python back office script on a loopback port. Esperar
 * is the polling helper the tests use for everything that happens asynchronously, and Venda
 * supplies the sale XML they submit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SelriRex.Tests
{
    /// <summary>
    /// Points the device and spooler stand-ins at fresh folders, and starts the back office
    /// stand-in on a free loopback port when a test needs it.
    /// </summary>
    public sealed class Ambiente : IDisposable
    {
        public const string Codigo = "12345678";
        /// <summary>
        /// GetRandomFileName gives each instance a folder with a distinct name, so its spool jobs
        /// and back office files stay apart from those of other instances.
        /// </summary>
        public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "selrirex-" + Path.GetRandomFileName());
        public string Spool => Path.Combine(Pasta, "spool");
        public string BackOffice => Path.Combine(Pasta, "backoffice");
        private Process servidor;

        public Ambiente()
        {
            Directory.CreateDirectory(Pasta);
            // Environment variables are process-wide, so the most recently created Ambiente
            // decides where device state and spool jobs go for every test in the process.
            Environment.SetEnvironmentVariable("SELRIREX_DISPOSITIVO", Path.Combine(Pasta, "dispositivo"));
            Environment.SetEnvironmentVariable("SELRIREX_SPOOL", Spool);
        }

        public static string Raiz()
        {
            // Climbs from the test assembly's folder, one parent at a time, until it reaches a
            // folder that holds stubs/backoffice.py, and returns that folder.
            string pasta = Path.GetDirectoryName(typeof(Ambiente).Assembly.Location);
            while (!File.Exists(Path.Combine(pasta, "stubs", "backoffice.py"))) pasta = Path.GetDirectoryName(pasta);
            return pasta;
        }

        /// <summary>Starts the back office and returns its URL.</summary>
        public string IniciarBackOffice()
        {
            // Binding port 0 lets the OS choose a free port. The port number is read and the
            // listener is released so that the Python server can bind it.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Raiz(), "stubs", "backoffice.py") + "\" --port " + porta + " --dir \"" + BackOffice + "\"")
            {
                UseShellExecute = false
            });
            string url = "http://127.0.0.1:" + porta;
            // Polls the login URL for up to 10 seconds, and any WebException counts as not ready.
            // The URL is returned even when the wait times out.
            Esperar(() => { try { new WebClient().DownloadString(url + "/cfe/aplcfe.php?login=x"); return true; } catch (WebException) { return false; } }, 10);
            return url;
        }

        /// <summary>
        /// Checks every 200 ms until the deadline and once more after it, so a condition that turns
        /// true at the last moment still counts. A 10-second wait gives about 50 checks.
        /// </summary>
        public static bool Esperar(Func<bool> condicao, int segundos)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (DateTime.Now < limite)
            {
                if (condicao()) return true;
                Thread.Sleep(200);
            }
            return condicao();
        }

        public static string Venda() =>
            "<CFe><infCFe versaoDadosEnt=\"0.08\"><ide><CNPJ>16716114000172</CNPJ><signAC>SGR</signAC><numeroCaixa>001</numeroCaixa></ide>" +
            "<emit><CNPJ>11222333000181</CNPJ><IE>111111111111</IE></emit><dest/><det nItem=\"1\"><prod><cProd>1</cProd><xProd>ETIQUETA</xProd>" +
            "<qCom>1.0000</qCom><vUnCom>10.00</vUnCom><vProd>10.00</vProd></prod></det><total><vCFe>10.00</vCFe></total>" +
            "<pgto><MP><cMP>01</cMP><vMP>10.00</vMP></MP></pgto></infCFe></CFe>";

        public void Dispose()
        {
            if (servidor != null && !servidor.HasExited) servidor.Kill();
        }
    }
}
