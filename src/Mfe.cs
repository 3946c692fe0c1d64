/*
 * Wraps exports of the native mfe.dll, each declared ANSI and stdcall and returning a pointer to a
 * pipe-separated reply. Every wrapper draws a six-digit session number from one shared Random,
 * calls the export, copies and splits the reply, logs the session's outcome through Log and, with
 * Inicio.globalMfeDebug set, writes the whole reply on one log line. Query and setup wrappers show
 * a reply field or return a bool and catch their own errors. The sale and cancel wrappers return
 * the raw reply and let exceptions through. Helpers post a status over HTTP, decode Base64 as
 * Latin-1, strip punctuation and build fixed bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using static System.Net.Mime.MediaTypeNames;

namespace SelriRex
{
    class Mfe
    {
        private Log  logger = new Log(null);
        /// <summary>
        /// Built per instance as MFE\output under the entry assembly's folder, with no trailing
        /// separator.
        /// </summary>
        private string PATH_OUTPUT = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\MFE\\output";

       //ConsultarSAT
       [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr ConsultarSAT([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao);
        
        //AtivarSAT
        [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr AtivarSAT(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iSubCmd,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCodAtivacao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCnpj,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iUF
            );


        //ConsultarNumeroSessao
        [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr ConsultarNumeroSessao(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCodAtivacao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessaoConsultada
            );

        //ConsultarStatusOperacionalMFE
        [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr ConsultarStatusOperacionalMFE(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCodAtivacao
            );
        //ExtrairLogs
        [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr ExtrairLogs(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCodAtivacao
            );

        //TesteFimAFim
        [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr TesteFimAFim(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCodAtivacao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcDadosVenda
            );
        //AssociarAssinatura
        [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr AssociarAssinatura(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCodAtivacao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCnpj,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string lpcAssinaturaCnpjs
            );

        //EnviarDadosVenda
        [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr EnviarDadosVenda(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCodAtivacao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcDadosVenda
            );
        //CancelarUltimaVenda
        [System.Runtime.InteropServices.DllImport("mfe.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr CancelarUltimaVenda(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string iNumSessao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcCodAtivacao,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcChaveCfe,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pcDadosCanc
            );

        /// <summary>
        /// Static, so every Mfe instance draws from one sequence. The lock in geraNumSessao is
        /// needed because a Random instance is not safe for concurrent calls from several threads.
        /// </summary>
        private static Random rnd = new Random();
        /// <summary>
        /// One Random for all calls, so two calls close together do not share a clock seed. The
        /// range is 100000 to 999998.
        /// </summary>
        public string geraNumSessao() {
            lock (rnd) return (rnd.Next(100000, 999999).ToString());
        }

        /// <summary>
        /// Builds the same four bytes, in this order, into a new array on each call, so a caller
        /// may change its copy without affecting later calls. It is static and touches no instance
        /// state.
        /// </summary>
        public static Byte[] CutPage ()
        {
            List<Byte> b = new List<Byte>();
            b.Add(29);
            b.Add(Convert.ToByte('V'));
            b.Add(66);
            b.Add(3);
            return b.ToArray();
        }

        /// <summary>
        /// Draws a session number, calls the export, copies the reply and splits it on '|'. OK is
        /// logged only for a non-empty reply, the debug line follows, then field 2 is shown. Any
        /// exception inside the try, from the native call through the display, logs ERRO for the
        /// same session and shows a fixed connection message instead.
        /// </summary>
        public void _ConsultarSAT()
        {
            string num_sessao = geraNumSessao();
            try
            {

                // The library returns a pointer to an ANSI string, which PtrToStringAnsi copies up
                // to its terminating zero; this code never frees the pointer. A null pointer gives
                // a null string, so the Split below throws and the catch runs.
                IntPtr ipValorDeRetorno = ConsultarSAT(num_sessao);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                // An empty reply splits into one empty element, so no OK is logged, and parts[2]
                // below throws into the catch, which logs ERRO.
                if (str1DeRetorno.Trim() != "")
                {
                    logger.WriteSession(num_sessao, "OK", "ConsultarSAT");
                }
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: ConsultarSAT - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    // Replacing CRLF before lone LF and CR turns "a\r\nb" into "a###b" rather than
                    // "a######b", keeping the reply on one log line.
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                System.Windows.Forms.MessageBox.Show(parts[2], "Retorno");
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "ConsultarSAT");
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }

        public void _ConsultarNumeroSessao(string pcCodAtivacao, string pcNumeroDeSessao)
        {
            string num_sessao = geraNumSessao();
            try
            {
                // Two session numbers are involved: num_sessao is drawn fresh for this call, while
                // pcNumeroDeSessao is passed unchanged in the iNumSessaoConsultada position.
                IntPtr ipValorDeRetorno = ConsultarNumeroSessao(num_sessao, pcCodAtivacao, pcNumeroDeSessao);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                if (str1DeRetorno.Trim() != "")
                {
                    logger.WriteSession(num_sessao, "OK", "ConsultarNumeroSessao");
                }
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: ConsultarNumeroSessao - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                System.Windows.Forms.MessageBox.Show(parts[2], "Retorno");
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "ConsultarNumeroSessao");
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }

        public void _AtivarSAT(string iSubCmd, string pcCodAtivacao, string pcCnpj, string iUF) { 
              string num_sessao = geraNumSessao();
            try
            {

                // Arguments go to the export in its declared order: session, sub-command,
                // activation code, CNPJ and UF. None is checked or reformatted here.
                IntPtr ipValorDeRetorno = AtivarSAT(num_sessao, iSubCmd, pcCodAtivacao, pcCnpj, iUF);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                if (str1DeRetorno.Trim() != "")
                {
                    logger.WriteSession(num_sessao, "OK", "AtivarSAT");
                }
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: AtivarSAT - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                System.Windows.Forms.MessageBox.Show(parts[2], "Retorno");
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "AtivarSAT");
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }

        
        //Fucntion to _ConsultarSAT ond to checkstatus 
        public bool _ConsultarSATBool()
        {
            string num_sessao = geraNumSessao();
            try
            {

                IntPtr ipValorDeRetorno = ConsultarSAT(num_sessao);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                // Unlike _ConsultarSAT, OK is logged before any parsing, even for an empty reply.
                // If parts[2] then throws, the catch adds an ERRO entry for the same session.
                logger.WriteSession(num_sessao, "OK", "ConsultarSAT");
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: ConsultarSATBool - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                // The comparison is exact and case-sensitive, so any other text in field 2,
                // including extra spaces, returns false.
                if (parts[2] == "SAT em operacao")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // A failure also returns false, so the result alone does not separate a failed
                // call from a device reporting another state; only the log entries do.
                logger.WriteSession(num_sessao, "ERRO", "ConsultarSAT");
                return false;
            }
        }

        //Function to _ConsultarStatusOperacionalMFE onto checkstatus
        public void _ConsultarStatusOperacionalMFE(string pcCodAtivacao)
        {
            string num_sessao = geraNumSessao();
            try
            {
                IntPtr ipValorDeRetorno = ConsultarStatusOperacionalMFE(num_sessao, pcCodAtivacao);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: ConsultarStatusOperacionalMFE - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                // OK is written before parts[13] is read. A reply with fewer than fourteen fields
                // therefore leaves both an OK and an ERRO entry for this session.
                logger.WriteSession(num_sessao, "OK",  "ConsultarStatusOperacionalMFE");
                System.Windows.Forms.MessageBox.Show(parts[13], "Retorno");
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "ConsultarStatusOperacionalMFE");
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }

        public void _ExtrairLogs(string pcCodAtivacao)
        {
            string num_sessao = geraNumSessao();
            
           
            try
            {
                IntPtr ipValorDeRetorno = ExtrairLogs(num_sessao, pcCodAtivacao);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: ExtrairLogs - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                logger.WriteSession(num_sessao, "OK", "ExtrairLogs");

                // An empty reply, or a field 2 other than the exact text "Transferencia completa",
                // ends the call with OK logged and no message shown.
                if (str1DeRetorno != "")
                { 
                    string[] parts = str1DeRetorno.Split('|');
                    // parts[5] must exist and be valid Base64. Otherwise the exception reaches the
                    // catch, which adds ERRO after the OK already logged.
                    if (parts[2] == "Transferencia completa")
                    {
                        // parts[5] holds the log as Base64. Decoded and written as Latin-1, so each
                        // byte is kept as it was.
                        string dados = base64Decode(parts[5]);
                        // Extracted logs go to MFE\logs beside the entry assembly, and the folder
                        // is created on first use.
                        string localFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\MFE\\logs";
                        if (!Directory.Exists(localFolder)) Directory.CreateDirectory(localFolder);

                        // The file name joins the local date as yyyyMMdd with Unix seconds taken
                        // from UTC, giving yyyyMMdd-<seconds>.log. Two extractions within the same
                        // second get the same name, and WriteAllText then replaces the earlier
                        // file.
                        long currentEpochTime = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
                        string currentDate = System.DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
                        string novoNomeArquivo = currentDate + "-" + currentEpochTime + ".log";
                        System.IO.File.WriteAllText(localFolder + "\\" + novoNomeArquivo, dados, Encoding.GetEncoding("ISO-8859-1"));
                        System.Windows.Forms.MessageBox.Show("Arquivo gerado na pasta MFE/logs", "Retorno");

                    }
                }
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "ExtrairLogs");
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }
        //Function to _ConsultarStatusOperacionalMFE onto checkstatus
        public bool _ConsultarStatusOperacionalMFEBool(string pcCodAtivacao)
        {
            string num_sessao = geraNumSessao();
            try
            {
                IntPtr ipValorDeRetorno = ConsultarStatusOperacionalMFE(num_sessao, pcCodAtivacao);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: ConsultarStatusOperacionalMFEBool - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                logger.WriteSession(num_sessao, "OK", "ConsultarStatusOperacionalMFE");
                // Exact, case-sensitive match on field 13. Any other value, or a failure caught
                // below, yields false.
                if (parts[13] == "CONECTADO")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "ConsultarStatusOperacionalMFE");
                return false;
            }
        }

        //TesteFimAFim
        public void _TesteFimAFim(string pcCodAtivacao, string pcDadosVenda) {
            string num_sessao = geraNumSessao();
            try
            {

                IntPtr ipValorDeRetorno = TesteFimAFim(num_sessao, pcCodAtivacao, pcDadosVenda);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: TesteFimAFim - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
            
                // OK is logged whatever the reply contains, before parts[2] is read. A reply with
                // fewer than three fields then adds an ERRO entry as well.
                logger.WriteSession(num_sessao, "OK", "TesteFimAFim");
                System.Windows.Forms.MessageBox.Show(parts[2], "Retorno");
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "TesteFimAFim");
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }

        //AssociarAssinatura
        public void _AssociarAssinatura(string pcCodAtivacao, string pcCnpj, string lpcAssinaturaCnpjs)
        {
            string num_sessao = geraNumSessao();
            try
            {

                // pcCnpj and lpcAssinaturaCnpjs are passed unchanged after the session number and
                // activation code.
                IntPtr ipValorDeRetorno = AssociarAssinatura(num_sessao, pcCodAtivacao, pcCnpj, lpcAssinaturaCnpjs);
                string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
                string[] parts = str1DeRetorno.Split('|');
                if (Inicio.globalMfeDebug)
                {
                    string conteudo = "fn: AssociarAssinatura - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                    conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                    logger.Write(conteudo, true);
                }
                logger.WriteSession(num_sessao, "OK", "AssociarAssinatura");
                System.Windows.Forms.MessageBox.Show(parts[2], "Retorno");
            }
            catch (Exception e)
            {
                logger.WriteSession(num_sessao, "ERRO", "AssociarAssinatura");
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }

        //EnviarDadosVenda
        public string _EnviarDadosVenda(string pcCodAtivacao, string pcDadosVenda)
        {


            // Unlike the message-box wrappers, this has no try block. A failing native call, a
            // null reply or a reply with fewer than six fields throws to the caller before any
            // session entry is logged.
            string num_sessao = geraNumSessao();
            IntPtr ipValorDeRetorno = EnviarDadosVenda(num_sessao, pcCodAtivacao, pcDadosVenda);
            string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
           
            if (Inicio.globalMfeDebug)
            {
                string conteudo = "fn: EnviarDadosVenda - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                logger.Write(conteudo, true);
            }

            string chaveAcesso = "";
            string numeroCFe = "";
            string nsjr = "";
            string nsjrt = "";
            string tempoResposta = "";
            string convRetorno = "";

            // Fields 0 to 5 are read from every reply. The method's result is the raw reply at the
            // end, and the parsed fields only drive the logging below.
            string[] parts = str1DeRetorno.Split('|');
            string numSessao = parts[0];
            string codigoResposta = parts[1];
            string mensagem = parts[2];
            string caminhoDanfe = parts[3];
            string tempoProcessamento = parts[4];
            string base64Xml = parts[5];

            // Only code 06000 reads fields 6 to 11, so such a reply must split into at least
            // twelve fields, or the exception reaches the caller before OK is logged.
            if (codigoResposta == "06000")
            {
                chaveAcesso = parts[6];
                numeroCFe = parts[7];
                nsjr = parts[8];
                convRetorno = parts[9];
                nsjrt = parts[10];
                tempoResposta = parts[11];
            }

            if (codigoResposta == "06000")
            {
                logger.WriteSession(num_sessao, "OK", "EnviarDadosVenda");
            }

            // Codes 06010 and 06099 log ERRO, and any code other than these and 06000 logs no
            // session entry.
            if (codigoResposta == "06010" || codigoResposta == "06099")
            {
                logger.WriteSession(num_sessao, "ERRO", "EnviarDadosVenda");
            }

            // The caller receives the unparsed reply and must split it on '|' itself.
            return str1DeRetorno;

        }

        //CancelarUltimaVenda
        public string _CancelarUltimaVenda(string pcCodAtivacao, string pcChaveCfe, string pcDadosCanc)
        {
            string num_sessao = geraNumSessao();
            // Like _EnviarDadosVenda, this has no try block, so exceptions from the native call or
            // from reading fields 0 to 5 reach the caller.
            IntPtr ipValorDeRetorno = CancelarUltimaVenda(num_sessao, pcCodAtivacao, pcChaveCfe, pcDadosCanc);
            string str1DeRetorno = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ipValorDeRetorno);
          
            if (Inicio.globalMfeDebug)
            {
                string conteudo = "fn: CancelarUltimaVenda - sessao: " + num_sessao + " - retorno: " + str1DeRetorno;
                conteudo = conteudo.Replace("\r\n", "###").Replace("\n", "###").Replace("\r", "###");
                logger.Write(conteudo, true);
            }

            string[] parts = str1DeRetorno.Split('|');
            string numSessao = parts[0];
            string codigoResposta = parts[1];
            string mensagem = parts[2];
            string msgSEFAZ = parts[3];
            string tempoProcessamento = parts[4];
            string base64Xml = parts[5];

            if (codigoResposta == "07000") //07000 CANCELAMENTO UTILIZANDO CHAVE DO CF-E OK
            {
                logger.WriteSession(num_sessao, "OK", "CancelarUltimaVenda");
            }
            // Code 07002 logs ERRO only when field 2 is exactly 0000; with any other text it logs
            // nothing.
            if (codigoResposta == "07002") // EXCEÇÃO DE SOFTWARE (ERRO NOS PARÂMETROS)
            {
                if (mensagem == "0000") // ERRO DE SOFTWARE
                {
                    logger.WriteSession(num_sessao, "ERRO", "CancelarUltimaVenda");
                }
            }

            // Under 07007 the texts 1218, 1210 and 1412 all log ERRO. Other texts, and codes other
            // than 07000, 07002 and 07007, log nothing.
            if (codigoResposta == "07007") // ERROS DE COMUNICAÇÃO OU DA SEFAZ
            {
                if (mensagem == "1218")
                {
                    logger.WriteSession(num_sessao, "ERRO", "CancelarUltimaVenda");
                }
                if (mensagem == "1210" || mensagem == "1412")
                {
                    logger.WriteSession(num_sessao, "ERRO", "CancelarUltimaVenda");
                }
            }
            return str1DeRetorno;
        }

        /// <summary>
        /// Reports the integer state to a remote endpoint as form fields in a POST. An empty
        /// globalMfeContribUrl skips the request. Any failure is only written to the log, so the
        /// caller never sees an error.
        /// </summary>
        public void changeStatusMFE(int state) {
            if (Inicio.globalMfeContribUrl == "") { return; }
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // The path is appended as is, so a base ending in a slash yields a double
                    // slash before cfe.
                    var completeUrl = Inicio.globalMfeContribUrl + "/cfe/signal.php";
                    var data = new System.Collections.Specialized.NameValueCollection();
                    data.Add("login", Inicio.globalMfeContribLogin);
                    data.Add("variable", "CASHDESK_SATMFE_SELRIREX");
                    data.Add("value", state.ToString());
                    // UploadValues sends the three fields form-encoded in a POST and blocks until
                    // the response arrives. The response body is discarded.
                    wc.UploadValues(completeUrl, data);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a timeout or an HTTP error status, ends here.
                logger.Write("Erro ao tentar definir status do MFE", false);
            }
        }

        /// <summary>
        /// ISO-8859-1 maps each byte 0 to 255 to the character with the same code, so the string
        /// holds exactly one character per decoded byte. For example, bytes 0x41 0xE9 become "Aé".
        /// Invalid Base64 throws FormatException to the caller.
        /// </summary>
        public string base64Decode(string base64Encoded) {
            byte[] buffer = Convert.FromBase64String(base64Encoded);
            return Encoding.GetEncoding("ISO-8859-1").GetString(buffer);
        }

        /// <summary>
        /// Removes every '.', '/' and '-' and keeps all other characters, so "1.2/3-4" becomes
        /// "1234" while spaces remain. A null argument throws.
        /// </summary>
        public string RemoveTracoPontoBarra(string var)
        {
            var = var.Replace(".", ""); 
            var = var.Replace("/", "");
            var = var.Replace("-", "");
            return var;
        }




    }
}
