/*
 * Queries a device through the ConsultarSAT export of BemaSAT64.dll and shows the third
 * pipe-separated field of its reply in a message box. Each session is recorded through Log as OK
 * or ERRO. The session number comes from geraNumSessao, which reads today's SelriRex-MFE.log, so
 * an ERRO entry written here decides the number chosen for the next call.
 */
using System;
using System.Linq;
using System.Reflection;

namespace SelriRex
{
    class BemaSAT64
    {
        private Log logger = new Log(null);
       
        [System.Runtime.InteropServices.DllImport("BemaSAT64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr ConsultarSAT([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao);

        /// <summary>
        /// Reuses the session number of the last entry in SelriRex-MFE.log when that entry was an
        /// error, otherwise draws a new random six-digit number.
        /// </summary>
        public string geraNumSessao()
        {
            string location = Assembly.GetEntryAssembly().Location;
            // The session log Log writes, Logs\yyyyMMdd\SelriRex-MFE.log beside the executable.
            string pastaDoDia = System.IO.Path.GetDirectoryName(location) + "\\Logs\\" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
            // FileInfo.Length throws if the log file does not exist, so this method expects the
            // file to be present, as Log creates it with the first session line.
            System.IO.FileInfo fi1 = new System.IO.FileInfo(pastaDoDia + "\\SelriRex-MFE.log");
            if (fi1.Length > 0)
            {

                string retorno = System.IO.File.ReadLines(pastaDoDia + "\\SelriRex-MFE.log").Last();
                // For example, a last line whose dash-separated fields are x, 123456, ERRO gives
                // parts[1] = 123456 after Trim, which is returned. A last line with fewer than
                // three fields throws here, and since _ConsultarSAT calls this before its try
                // block, that exception reaches its caller.
                string[] parts = retorno.Split('-');
                if (parts[2].Trim() == "ERRO")
                {
                    return (parts[1].Trim());
                }
                else
                {
                    Random rnd = new Random();
                    // Next excludes its upper bound, so values run from 100000 to 999998. Each
                    // call builds a new Random seeded from the clock.
                    return (rnd.Next(100000, 999999).ToString());
                }
            }
            else
            {
                Random rnd = new Random();
                return (rnd.Next(100000, 999999).ToString());
            }

        }

        public void _ConsultarSAT()
        {
            string num_sessao = geraNumSessao();
            try
            {

                IntPtr ipValorDeRetorno = ConsultarSAT(num_sessao);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                // For an empty reply Split yields one empty element, so no OK is logged, parts[2]
                // below throws and the catch logs ERRO. That ERRO line makes the next call reuse
                // the same session number.
                if (str1DeRetorno.Trim() != "")
                {
                    logger.WriteSession(num_sessao, "OK", "ConsultarSAT");
                }
                // This uses globalSatDebug, which is separate from the globalMfeDebug flag read by
                // Mfe.
                if (Inicio.globalSatDebug)
                {
                    string conteudo = "fn: ConsultarSAT - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    // CRLF is replaced before lone LF and CR, so "a\r\nb" becomes "a###b" rather
                    // than "a######b", keeping the whole reply on one log line.
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                System.Windows.Forms.MessageBox.Show(parts[2], "Retorno");
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "ConsultarSAT");
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o SAT e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }

       
    }
}
