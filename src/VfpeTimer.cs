/*
 * Runs two polling timers for the MFE Integrador link. The Integrador timer checks every 2 seconds
 * whether a process named Integrador runs, sets a button to match and posts 1 or 0 to the
 * contributor server, stopping after the first successful post. The VFP-e timer, toggled by
 * StartStopIntervalControl, asks the server every 4 seconds for pending row ids, fetches each row
 * and hands it to MfeXml. It then reads the Integrador's output XML files and posts their status,
 * payment id or return back to the server. Both timers and the tick lock are static, so every
 * instance shares them.
 */
using System;
using System.Net;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Reflection;
using System.IO;

namespace SelriRex
{
    class VfpeTimer
    {
        /// <summary>
        /// Starts false, so the first StartStopIntervalControl call starts the VFP-e timer and the
        /// next one stops it.
        /// </summary>
        public bool vfpeIsStarted = false;
        private string EXE = Assembly.GetExecutingAssembly().GetName().Name;
        private string PATH_EXE = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
       
        /// <summary>
        /// Created with this instance, so its log folder is the date on which the VfpeTimer was
        /// built.
        /// </summary>
        private Log logger = new Log();
        private MfeXml mfeXml = new MfeXml();
        private Button btnIntegrador = null;
        /// <summary>
        /// Held by the VFP-e tick that is running, so a tick that fires meanwhile does nothing.
        /// </summary>
        private static readonly object tickEmCurso = new object();

        /// <summary>
        /// Static and shared; each Start method assigns a new Timer, and the Stop methods act on
        /// the one assigned last.
        /// </summary>
        public static System.Timers.Timer integradorTimer = new System.Timers.Timer();

        public static System.Timers.Timer vfpeTimer = new System.Timers.Timer();

        public void StartIntervalIntegrador(Button btnIntegradorRef)
        {
            // Kept for the tick, which enables or disables this button.
            btnIntegrador = btnIntegradorRef;

            integradorTimer = new System.Timers.Timer(2000);
            integradorTimer.AutoReset = true;
            integradorTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEventIntegrador);
            integradorTimer.Start();
        }

        public void StopIntervalIntegrador()
        {
            // Once disposed, the timer is only restarted by StartIntervalIntegrador, which creates
            // a new one.
            integradorTimer.Stop();
            integradorTimer.Dispose();
        }

        public void OnTimedEventIntegrador(Object source, ElapsedEventArgs e)
        {
           

            if (Inicio.globalMfeContribUrl == "")
                return;

            try
            {
                // The button is disabled while an Integrador process runs and enabled otherwise;
                // the same check decides the value posted below.
                Process[] processosIntegrador = Process.GetProcessesByName("Integrador");
                if (processosIntegrador.Length != 0)
                {
                    // Runs on a timer thread, so the button is set on the UI thread.
                    btnIntegrador.Invoke((MethodInvoker)(() => btnIntegrador.Enabled = false));
                }
                else
                {
                    btnIntegrador.Invoke((MethodInvoker)(() => btnIntegrador.Enabled = true));
                }

                // Posts login, variable and value as form fields to signal.php on the contributor
                // server.
                using (WebClient wc = new WebClient())
                {
                    var url = Inicio.globalMfeContribUrl + "/cfe/signal.php";
                    var value = new NameValueCollection();
                    value.Add("login", Inicio.globalMfeContribLogin);
                    value.Add("variable", "CASHDESK_SATMFE_INTEGRADOR");
                    if (processosIntegrador.Length != 0)
                    {
                        value.Add("value", "1");
                    }
                    else
                    {                    
                        value.Add("value", "0");
                    }

                    // If the upload throws, the catch logs it and the timer keeps running, so the
                    // status is retried every 2 seconds.
                    wc.UploadValues(url, value);

                    // Reached only after a successful upload, so the status is reported once per
                    // StartIntervalIntegrador call.
                    integradorTimer.Stop();
                    integradorTimer.Dispose();

                }
            }
            catch (Exception err)
            {
                logger.Write("Erro ao tentar definir status do Integrador " + err.Message);
            }
        }
    
        public void StartStopIntervalControl()
        {
            // Any exception from starting or stopping the timer ends in the message box below.
            try
            {
                if (vfpeIsStarted)
                {
                    vfpeIsStarted = false;
                }
                else
                {
                    vfpeIsStarted = true;
                }


                if (!vfpeIsStarted)
                {
                    StopInterval();
                }
                else
                {
                    StartInterval();
                }
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Parece que há um problema de comunicação entre o Integrador e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte.");
            }
        }

        public void StartInterval()
        {
            logger.Write("VFP-e inicializado");
            // Polls every 4 seconds; a tick that fires while the previous one is still running
            // returns at once.
            vfpeTimer = new System.Timers.Timer(4000);
            vfpeTimer.AutoReset = true;
            vfpeTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEventVfpe);
            vfpeTimer.Start();
            
        }

        public void StopInterval()
        {
            logger.Write("VFP-e parado");
            vfpeTimer.Stop();
            vfpeTimer.Dispose();
        }

        private void OnTimedEventVfpe(Object source, ElapsedEventArgs e)
        {
            // Non-blocking: if another tick still holds the lock, this one returns without
            // waiting.
            if (!Monitor.TryEnter(tickEmCurso)) return;
            try
            {
               if (Inicio.globalMfeDebug)
                {
                    Console.WriteLine("VFP-e tick");
                }
                // The reply is a pipe-separated list whose first item names the kind of request.
                var url = Inicio.globalMfeContribUrl + "/cfe/aplvfpe.php?login=" + Inicio.globalMfeContribLogin;
                using (WebClient wc = new WebClient())
                {

                    string strXml = wc.DownloadString(url);

                    if (strXml != "")
                    {
                        // For "RespostaFiscal|12|15" the type is RespostaFiscal; the loop skips
                        // that first item because it matches one of the three names and fetches
                        // rows 12 and 15. If the first item matches none of them, it is fetched as
                        // a row id too.
                        string[] identExplode = strXml.Split('|');
                        string tipoComunicacao = identExplode[0];

                        foreach (string rowId in identExplode)
                        {
                            if (rowId == "EnviarPagamento" || rowId == "VerificarStatusValidador" || rowId == "RespostaFiscal")
                            {
                                continue;
                            }

                            using (WebClient wrowid = new WebClient())
                            {
                                var urlrowid = Inicio.globalMfeContribUrl + "/cfe/aplvfpe.php?rowid=" + rowId + "&login=" + Inicio.globalMfeContribLogin;
                                // Only RespostaFiscal and VerificarStatusValidador add a flag;
                                // EnviarPagamento rows are requested with rowid and login alone.
                                if (tipoComunicacao == "RespostaFiscal")
                                {
                                    urlrowid += "&resposta=S";
                                }

                                if (tipoComunicacao == "VerificarStatusValidador")
                                {
                                    urlrowid += "&status=S";
                                }

                                string strXmlRowId = wrowid.DownloadString(urlrowid);

                                // The row reply must contain at least three pipe-separated items
                                // (XML, identifier, status); a shorter one, as for an empty row id,
                                // is skipped.
                                string[] identRowIdExplode = strXmlRowId.Split('|');
                                if (identRowIdExplode.Length < 3) continue;
                                string strXmlTratado = identRowIdExplode[0];
                                string ident = identRowIdExplode[1];
                                string identStatus = identRowIdExplode[2];

                                // With XML "<x/>", identifier "ABC" and status "1", this gives
                                // "ABC-1|<x/>".
                                string conteudoEntrada = ident + "-" + identStatus + "|" + strXmlTratado;

                                mfeXml.SalvaEntradaVfpe(conteudoEntrada, true);

                            }
                        }
                    }
                }

                // Read on every tick, even when the server listed nothing; if this throws, the
                // outer catch logs the connection message and no file is processed.
                string[] fileEntriesIntegrador = Directory.GetFiles(Inicio.globalMfeCaminhoIntegradorO, "*.xml");

                foreach (string fileName in fileEntriesIntegrador)
                {
                    try
                    {

                        XmlDocument xmlDomResp = new XmlDocument();
                        xmlDomResp.Load(fileName);

                        XmlNode entry = xmlDomResp.DocumentElement.SelectSingleNode("/Integrador/IntegradorResposta/Codigo");

                        XmlNode identificador = xmlDomResp.DocumentElement.SelectSingleNode("/Integrador/Identificador/Valor");
                        XmlNode idAuxiliar = xmlDomResp.DocumentElement.SelectSingleNode("/Integrador/Resposta/IdPagamento");
                        XmlNode idRetorno = xmlDomResp.DocumentElement.SelectSingleNode("/Integrador/Resposta/retorno");
                        XmlNode idCodigoAutorizacao = xmlDomResp.DocumentElement.SelectSingleNode("/Integrador/Resposta/CodigoAutorizacao");

                        // The three checks below are independent, so a single file can cause up to
                        // three posts to statusvfpe.php.
                        if (idCodigoAutorizacao != null)
                        {
                            // Case-sensitive substring test; a match posts N with an empty XML
                            // field, any other text posts S with the whole document.
                            if (idCodigoAutorizacao.InnerText.Contains("not complete"))
                            {
                                var urlStatus = Inicio.globalMfeContribUrl + "/cfe/statusvfpe.php";

                                using (WebClient wc = new WebClient())
                                {
                                    var value = new NameValueCollection();
                                    value.Add("StatusValidador", "N");
                                    value.Add("Identificador", identificador.InnerText);
                                    value.Add("StatusValidadorXml", "");
                                    wc.UploadValues(urlStatus, value);
                                    string nomeRetorno = identificador.InnerText + "-VerificarStatusValidador";
                                    // The name passed is the identifier plus the kind of reply,
                                    // for example "ABC-VerificarStatusValidador", together with
                                    // the file's path.
                                    mfeXml.SalvaRetornoVfpe(nomeRetorno, fileName);
                                }

                            }
                            else
                            {
                                var urlStatus = Inicio.globalMfeContribUrl + "/cfe/statusvfpe.php";


                                using (WebClient wc = new WebClient())
                                {
                                    var value = new NameValueCollection();
                                    value.Add("StatusValidador", "S");
                                    value.Add("StatusValidadorXml", xmlDomResp.OuterXml);
                                    value.Add("Identificador", identificador.InnerText);
                                    wc.UploadValues(urlStatus, value);
                                    string nomeRetorno = identificador.InnerText + "-VerificarStatusValidador";
                                    mfeXml.SalvaRetornoVfpe(nomeRetorno, fileName);
                                }
                            }
                        }

                        // A payment id in the reply is posted and saved under the EnviarPagamento
                        // suffix.
                        if (idAuxiliar != null)
                        {
                            var urlStatus = Inicio.globalMfeContribUrl + "/cfe/statusvfpe.php";

                            using (WebClient wc = new WebClient())
                            {
                                var value = new NameValueCollection();
                                value.Add("IdPagamento", idAuxiliar.InnerText);
                                value.Add("Identificador", identificador.InnerText);
                                wc.UploadValues(urlStatus, value);
                                string nomeRetorno = identificador.InnerText + "-EnviarPagamento";
                                mfeXml.SalvaRetornoVfpe(nomeRetorno, fileName);
                            }
                        }

                        // A retorno node is posted and saved under the RespostaFiscal suffix.
                        if (idRetorno != null)
                        {
                            var urlStatus = Inicio.globalMfeContribUrl + "/cfe/statusvfpe.php";

                            using (WebClient wc = new WebClient())
                            {
                                var value = new NameValueCollection();
                                value.Add("Retorno", idRetorno.InnerText);
                                value.Add("Identificador", identificador.InnerText);
                                wc.UploadValues(urlStatus, value);

                                string nomeRetorno = identificador.InnerText + "-RespostaFiscal";
                                mfeXml.SalvaRetornoVfpe(nomeRetorno, fileName);
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // An error in one file is logged by name, and the loop moves on to the
                        // next file.
                        logger.Write("Erro ao ler XML " + Path.GetFileName(fileName));
                    }
                }
                
            }
            catch (Exception)
            {
                // Covers failures of the row downloads and of the folder listing alike.
                logger.Write("Erro ao se conectar com o URL APLWEB - VFP-e");
            }
            finally
            {
                // Reached only after TryEnter succeeded, since the early return comes before the
                // try; releasing the lock here lets the next tick run.
                Monitor.Exit(tickEmCurso);
            }
        }
    }
}
