/*
 * Manages fiscal coupon files and replies in a tree of dated folders under the executable's
 * directory. The Salva methods take a "name|content" string and write the content into the entry,
 * approved, rejected or cancelled folder for today and the current login. ProcessaRetorno and
 * ProcessaRetornoCanc split a pipe-delimited device reply, store the decoded coupon, post it to
 * the back office and hand off to DownloadPdfCompleted. DownloadPdfCompleted prints the returned
 * layout on the configured printer and then reports status. The static lastFacture, lastFileUri
 * and lastMessage carry the current invoice into that static method, so callers set them first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Linq;
using System.Net;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml.Serialization;
using PrinterUtility;
using PrinterUtility.EscPosElginCommands;

namespace SelriRex
{
    /// <summary>
    /// Constructing an instance creates every base folder; the instance methods then write into
    /// them, while the static members hold state shared by all instances.
    /// </summary>
    class MfeXml
    {
        /// <summary>
        /// All paths are rooted at the entry assembly's directory and joined with backslashes, so
        /// every file produced by this class lives under the program's own folder.
        /// </summary>
        private string PATH_EXE = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private string PATH_LOGS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Logs";
        private string PATH_APLFILES = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\MFE\\aplfiles";
        private string PATH_OUTPUT = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\MFE\\output";
        private string PATH_ENTRADAS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\MFE\\entradas";
        private string PATH_APROVADAS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\MFE\\aprovadas";
        private string PATH_APROVADAS_ORI = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\MFE\\aprovadas_ori";
        private string PATH_REJEITADAS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\MFE\\rejeitadas";
        private string PATH_CANCELADAS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\MFE\\canceladas";
        private string PATH_VFPE_ENTRADAS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\VFPE\\entradas";
        private string PATH_VFPE_ENVIADAS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\VFPE\\enviadas";
        private string PATH_VFPE_RETORNOS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\VFPE\\retornos";
        /// <summary>
        /// One logger is shared by all instances and by the static printing methods.
        /// </summary>
        private static Log logger = new Log(null);
        /// <summary>
        /// These three statics describe the most recently processed invoice. They are set by
        /// ProcessaRetorno or ProcessaRetornoCanc and read by DownloadPdfCompleted, including its
        /// catch and finally blocks. Because they are static, every instance sees the same values.
        /// </summary>
        public static string lastFileUri = "";
        public static string lastFacture = "";
        public static string lastMessage = "";

        /// <summary>
        /// Creates the folder tree so later writes only have to add dated subfolders.
        /// Directory.CreateDirectory does nothing for a folder that already exists, so repeated
        /// construction is harmless.
        /// </summary>
        public MfeXml()
        {

            // The fixed format and the en-US culture give an eight-digit year-month-day folder
            // name that does not depend on the machine's regional settings.
            string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

            // The login read from MFE.ini is used only here, to name the login subfolder under
            // aplfiles. The Salva methods take the login from Inicio.globalMfeContribLogin
            // instead.
            IniFile ini = new IniFile(PATH_EXE + "\\MFE.ini");
            string globalMfeContribLogin = ini.Read("ContribLogin", "MFE");


            if (!Directory.Exists(PATH_LOGS))
            {
                Directory.CreateDirectory(PATH_LOGS);
            }
            if (!Directory.Exists(PATH_LOGS + "\\" + hoje))
            {
                Directory.CreateDirectory(PATH_LOGS + "\\" + hoje);
            }

            if (!Directory.Exists(PATH_OUTPUT))
            {
                Directory.CreateDirectory(PATH_OUTPUT);
            }
            if (!Directory.Exists(PATH_OUTPUT + "\\" + hoje))
            {
                Directory.CreateDirectory(PATH_OUTPUT + "\\" + hoje);
            }

            if (!Directory.Exists(PATH_APLFILES))
            {
                Directory.CreateDirectory(PATH_APLFILES);
            }
            // Only aplfiles gets its date and login subfolders at construction. The other trees
            // get just their base folder here, and their date\login folders are created on demand
            // by the Salva methods.
            if (!Directory.Exists(PATH_APLFILES + "\\" + hoje + "\\" + globalMfeContribLogin))
            {
                Directory.CreateDirectory(PATH_APLFILES + "\\" + hoje + "\\" + globalMfeContribLogin);
            }

            if (!Directory.Exists(PATH_ENTRADAS))
            {
                Directory.CreateDirectory(PATH_ENTRADAS);
            }

            if (!Directory.Exists(PATH_APROVADAS))
            {
                Directory.CreateDirectory(PATH_APROVADAS);
            }

            if (!Directory.Exists(PATH_APROVADAS_ORI))
            {
                Directory.CreateDirectory(PATH_APROVADAS_ORI);
            }

            if (!Directory.Exists(PATH_REJEITADAS))
            {
                Directory.CreateDirectory(PATH_REJEITADAS);
            }

            if (!Directory.Exists(PATH_CANCELADAS))
            {
                Directory.CreateDirectory(PATH_CANCELADAS);
            }

            if (!Directory.Exists(PATH_VFPE_ENTRADAS))
            {
                Directory.CreateDirectory(PATH_VFPE_ENTRADAS);
            }

            if (!Directory.Exists(PATH_VFPE_ENVIADAS))
            {
                Directory.CreateDirectory(PATH_VFPE_ENVIADAS);
            }

            if (!Directory.Exists(PATH_VFPE_RETORNOS))
            {
                Directory.CreateDirectory(PATH_VFPE_RETORNOS);
            }
        }

        /// <summary>
        /// Moves an existing file into retornos\date\login as name.xml, replacing any file already
        /// there. The source file no longer exists at its old path afterwards.
        /// </summary>
        public void SalvaRetornoVfpe(string name, string file)
        {
            try
            {
                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

                string pathDate = PATH_VFPE_RETORNOS + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin;
                string pathFile = pathDate + "\\" + name + ".xml";

                if (!Directory.Exists(pathDate))
                {
                    Directory.CreateDirectory(pathDate);
                }

                // File.Move fails when the destination exists, so an older return with the same
                // name is deleted first.
                if (File.Exists(pathFile))
                {
                    File.Delete(pathFile);
                }

                File.Move(file, pathFile);
            }
            catch (Exception ex)
            {
                // Failures go to a message box and are not rethrown, so the caller cannot tell
                // whether the move happened.
                MessageBox.Show(ex.Message, "Aviso");
            }
        }

        /// <summary>
        /// Expects "name|content". For example, "123|&lt;CFe/&gt;" writes &lt;CFe/&gt; into
        /// entradas\date\login\123.xml. Only the text between the first and second '|' is written.
        /// Input without any '|' throws on array[1] and ends in the message box.
        /// </summary>
        public void SalvaEntradaVfpe(string xml, bool integrador = false)
        {
            try
            {
                string[] array = xml.Split('|');
                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

                string pathDate = PATH_VFPE_ENTRADAS + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin;
                string pathFile = pathDate + "\\" + array[0] + ".xml";

                if (!Directory.Exists(pathDate))
                {
                    Directory.CreateDirectory(pathDate);
                }

                File.WriteAllText(pathFile, array[1]);

                if (integrador)
                {
                    // The second copy goes straight into the configured integrador folder, with no
                    // date or login subfolder. That folder is not created here, so it must already
                    // exist.
                    File.WriteAllText(Inicio.globalMfeCaminhoIntegrador + "\\" + array[0] + ".xml", array[1]);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso");
            }
        }

        /// <summary>
        /// Same "name|content" split as the other Salva methods. "123|..." becomes
        /// canceladas\date\login\123-canc-cfe.xml.
        /// </summary>
        public void SalvaCancelada(string xml)
        {
            try
            {
                string[] array = xml.Split('|');
                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

                string pathDate = PATH_CANCELADAS + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin;
                string pathFile = pathDate + "\\" + array[0] + "-canc-cfe.xml";

                if (!Directory.Exists(pathDate))
                {
                    Directory.CreateDirectory(pathDate);
                }

                File.WriteAllText(pathFile, array[1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso");
            }
        }

        /// <summary>
        /// With isCancel the name gets "-canc" before the suffix. "123|..." is then saved as
        /// 123-canc-cfe.xml instead of 123-cfe.xml.
        /// </summary>
        public void SalvaEntrada(string xml, bool isCancel = false)
        {
            try
            {
                string[] array = xml.Split('|');
                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

                string pathDate = PATH_ENTRADAS + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin;
                if(isCancel) { array[0] = array[0] + "-canc"; }
                string file = array[0] + "-cfe.xml";
                if (!Directory.Exists(pathDate))
                {
                    Directory.CreateDirectory(pathDate);
                }
                File.WriteAllText(pathDate + "\\" + file, array[1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso");
            }
        }

        /// <summary>
        /// Takes the Id attribute of the first infCFe element inside a CFe element and saves the
        /// text as name-Id.xml. The xml string is written exactly as received, not reserialized
        /// from the parsed document, so its bytes are kept.
        /// </summary>
        public void SalvaAprovadaOri(string xml,string name)
        {
            try { 
                XDocument doc = XDocument.Parse(xml);
                
                // Descendants matches these names only when the elements carry no XML namespace.
                // When no such attribute exists, First throws and the file is not written.
                string Id = doc.Descendants("CFe").Descendants("infCFe").Attributes("Id").First().Value;

                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

                string pathDate = PATH_APROVADAS_ORI + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin;
                string file = name + "-" + Id + ".xml";
                if (!Directory.Exists(pathDate))
                {
                    Directory.CreateDirectory(pathDate);
                }
                File.WriteAllText(pathDate + "\\" + file, xml);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso [SalvaAprovadaOri]");
            }
        }


        /// <summary>
        /// Writes two copies of the same content. SalvaAprovadaOri writes name-Id.xml under
        /// aprovadas_ori, and this method writes name-cfe.xml under aprovadas. SalvaAprovadaOri
        /// catches its own errors, so a parse failure there shows a message box but the second copy
        /// is still written.
        /// </summary>
        public void SalvaAprovada(string xml)
        {
            try { 
                string[] array = xml.Split('|');
                // -----------------------------------------------------------------------------------
                // salvar XML ORIGINAL CONFORME GERADO DO VOLATIL, MANTENDO ASSINATURA E QRCODE ========
                // -----------------------------------------------------------------------------------
                // -----------------------------------------------------------------------------------
                
                SalvaAprovadaOri(array[1],array[0]);

                // -----------------------------------------------------------------------------------
                // fim ====================================================
                // -----------------------------------------------------------------------------------

                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

                string pathDate = PATH_APROVADAS + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin;
                string file = array[0] + "-cfe.xml";
                if (!Directory.Exists(pathDate))
                {
                    Directory.CreateDirectory(pathDate);
                }
                File.WriteAllText(pathDate + "\\" + file, array[1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso [SalvaAprovada]");
            }
        }

        public void SalvaRejeitada(string xml)
        {
            try
            {
                string[] array = xml.Split('|');
                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

                string pathDate = PATH_REJEITADAS + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin;
                string file = array[0] + "-cfe.xml";
                if (!Directory.Exists(pathDate))
                {
                    Directory.CreateDirectory(pathDate);
                }
                File.WriteAllText(pathDate + "\\" + file, array[1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso");
            }
        }

        /// <summary>
        /// Handles the reply to a cancellation. The first six fields are read with no length check,
        /// so a reply with fewer than six fields throws out of the method. Every path that returns
        /// gives true, because DownloadPdfCompleted itself always returns true.
        /// </summary>
        public bool ProcessaRetornoCanc(string retorno, string filename, string origXml, string chave = "")
        {
            string cupom = "",
            chave_canc = "";

            string[] array = retorno.Split('|');
            string terminal = array[0];
            string status = array[1];
            string subStatus = array[2];
            string retCanc = array[3];
            string numseq = array[4];
            string nser = array[5];
            // Field 3 becomes lastMessage for every reply, before the status is examined.
            // DownloadPdfCompleted later logs it on the error paths or sends it with the status
            // call.
            lastMessage = retCanc;

            if (status == "07000")//Cupom cancelado com sucesso
            {
                // On this status, field 6 holds the Base64 coupon and field 8 the cancellation
                // key, so this branch needs at least nine fields.
                chave_canc = array[8];
                cupom = array[6];

                string authorize = filename + "|" + Base64Decode(cupom);
                SalvaCancelada(authorize);

                // pegar caminho do pdf
                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
                lastFacture = filename;
                // lastFileUri names the PDF inside today's canceladas folder, which SalvaCancelada
                // has just created.
                lastFileUri = PATH_CANCELADAS + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin + "\\" + filename + ".pdf";

                string urlimpnfce = Inicio.globalMfeContribUrl + "/cfe/printcfe.php";

                using (WebClient client = new WebClient())
                {
                    NameValueCollection formData = new NameValueCollection();
                    formData.Add("fk_facture", filename);
                    formData.Add("xml", cupom);
                    formData.Add("cancelar", "S");
                    formData.Add("chave_canc", chave_canc);
                    formData.Add("login", Inicio.globalMfeContribLogin);
                    logger.Write("Cupom cancelado com sucesso. Chave de cancelamento: " + chave_canc);
                    // The upload is outside the try below, so a network error here propagates to
                    // the caller.
                    byte[] responsebytes = client.UploadValues(urlimpnfce, "POST", formData);
                    try
                    {
                        File.WriteAllBytes(lastFileUri, responsebytes);
                        System.Threading.Thread.Sleep(1000);
                        // The response bytes are written to disk and, after the pause, also passed
                        // as the file argument. The PDF saved here is all that
                        // DownloadPdfCompleted reads from the upload.
                        return DownloadPdfCompleted(responsebytes, lastFacture, true, lastMessage);
                    }
                    catch (Exception cn)
                    {
                        MessageBox.Show(cn.Message);
                        return true;
                    }
                }
            }
            else if (status == "07002")//Erro na comunicao com o Integrador
            {
                lastFacture = filename;

                if (subStatus == "0000")
                {
                    // erro=true makes DownloadPdfCompleted skip printing and only log lastMessage.
                    // Its finally block still reports the cancellation status with that message.
                    return DownloadPdfCompleted(null, lastFacture, true, lastMessage, "", true);
                }
            }
            else if (status == "07007")//erro
            {
                lastFacture = filename;
                // Status and substatus pairs not listed in these branches fall through to the
                // final return true without printing or reporting.
                if (subStatus == "1218")// Dados de venda estao incorretos. Verifique se o valor informado da venda nao esta zerado
                {
                    return DownloadPdfCompleted(null, lastFacture, true, lastMessage, "", true);
                }
                else if (subStatus == "1210" || subStatus == "1412")
                {
                    return DownloadPdfCompleted(null, lastFacture, true, lastMessage, "", true);
                }
            }

            return true;
        }

        /// <summary>
        /// Handles the reply to an issuance. It returns false only for 06099, which the log message
        /// announces as a retry case. Every other status returns true, including failures that are
        /// only logged.
        /// </summary>
        public bool ProcessaRetorno(string retorno, string filename, string origXml)
        {
            string cupom = "", chave = "", numeroSessaoSat = "", chaveConsulta = "", valorTotal = "", mensagemSEFAZ = "";
            string[] array = retorno.Split('|');
            string terminal = array[0];
            string status = array[1];
            string subStatus = array[2];
            string imprime = array[3]; // retCanc
            string numseq = array[4]; // mesmo numero de filename
            string nser = array[5]; // nserieEcf ou nserieSat

            if (status == "06000")//Cupom Emitido com sucesso
            {
                cupom = array[6]; // arquivo a ser decodificado Base64

                // Fields 7 to 11 are read together, only when all twelve fields are there.
                if (array.Length > 11)
                {
                    valorTotal = array[7];
                    mensagemSEFAZ = array[8];
                    numeroSessaoSat = array[9];
                    chave = array[10];
                    chaveConsulta = array[11];
                }
            }

            // Código de emissão Normal
           
            if (status == "06099")// erro desconhecido
            {
                // Names this invoice; lastFacture still holds the previous one here.
                string message = "Erro desconhecido ao emitir cupom. Fatura: " + filename + ". Uma nova tentativa será realizada.";
                logger.Write(message);

                return false;
            }

            if (status == "06000")//Cupom Emitido com sucesso
            {
                // The coupon is Base64-decoded as UTF-8 before saving. A malformed field makes
                // Base64Decode throw, and that exception is not caught in this method.
                string authorize = filename + "|" + Base64Decode(cupom);
                SalvaAprovada(authorize);

                // pegar caminho do pdf
                string hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
                lastFacture = filename;
                // lastFacture and lastFileUri are set before the upload, so the catch and finally
                // in DownloadPdfCompleted can name this invoice.
                lastFileUri = PATH_APROVADAS + "\\" + hoje + "\\" + Inicio.globalMfeContribLogin + "\\" + filename + ".pdf";

                string message = "Cupom emitido com sucesso. Fatura: " + lastFacture;
                logger.Write(message);
                
                string urlimpnfce = Inicio.globalMfeContribUrl + "/cfe/printcfe.php";

                using (WebClient client = new WebClient())
                {
                    try
                    {
                        NameValueCollection formData = new NameValueCollection();
                        formData.Add("fk_facture", filename);
                        formData.Add("login", Inicio.globalMfeContribLogin);
                        formData.Add("xml", cupom);

                        byte[] responsebytes = client.UploadValues(urlimpnfce, "POST", formData);

                        // When the upload or the file write fails, the error is logged and true is
                        // returned. DownloadPdfCompleted is then never called, so nothing is
                        // printed and no status is reported.
                        try
                        {
                            File.WriteAllBytes(lastFileUri, responsebytes);
                            return DownloadPdfCompleted(responsebytes, lastFacture, false);
                        }
                        catch (Exception cn)
                        {
                            logger.Write("ERRO File.WriteAllBytes " + cn.Message);
                            return true;
                        }
                    }
                    catch (Exception cx)
                    {
                        logger.Write("ERRO client.UploadValues " + cx.Message);
                        return true;
                    }
                }
            }
            else if (status == "06010")//Cupom Rejeitado
            {
                // A rejected coupon is stored as the origXml passed in, not a decoded field. The
                // back office is told rejeicao=S with field 3 as the message.
                string authorize = filename + "|" + origXml;
                SalvaRejeitada(authorize);
                lastFacture = filename;

                try
                {
                    string urlimpnfce = Inicio.globalMfeContribUrl + "/cfe/statuscfe.php";

                    NameValueCollection formData = new NameValueCollection();
                    formData.Add("login", Inicio.globalMfeContribLogin);
                    formData.Add("fk_facture", lastFacture);
                    formData.Add("rejeicao", "S");
                    formData.Add("cancelar", "N");
                    formData.Add("message", imprime);

                    using (WebClient client = new WebClient())
                    {
                        client.UploadValues(urlimpnfce, "POST", formData);

                        string message = "Cupom rejeitado. Fatura: " + lastFacture;
                        logger.Write(message);

                    }
                }
                catch (Exception)
                {
                    logger.Write("Erro ao se conectar com o URL APLWEB - CF-e [ProcessaRetorno 06010]");
                }

                return true;
            }

            return true;

        }

        /// <summary>
        /// Returns the four-byte ESC/POS cut command. The receipt paths append it last, after their
        /// line feeds.
        /// </summary>
        public static byte[] CutPage()
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x1D);
            bytes.Add(Convert.ToByte('V'));
            bytes.Add(66);
            bytes.Add(3);
            return bytes.ToArray();
        }

        /// <summary>
        /// Always returns true; errors are logged, not reported to the caller. Unless erro is set,
        /// it downloads an '@'-separated print layout for the invoice and sends text and ESC/POS
        /// bytes to Inicio.globalMfeImpressora. The finally block then starts a status request for
        /// lastFacture. Callers pass lastFacture as fk_facture, so both URLs name the same invoice.
        /// The file argument is not read.
        /// </summary>
        public static bool DownloadPdfCompleted(byte[] file, string fk_facture, bool cancelada = false, string message = "", string chave = "",bool erro=false)
        {
            try
            {
                // fk_facture and the login are joined into the query without escaping, so they
                // must already be valid in a URL.
                string urlimpnfce = Inicio.globalMfeContribUrl+"/cfe/printcfe.extrato.php?fk_facture="+fk_facture+"&login="+Inicio.globalMfeContribLogin;

                if (cancelada)
                {
                    urlimpnfce = urlimpnfce + "&cancelar=S&chave_canc="+chave;
                }

                if (!erro) { 
                using (WebClient client = new WebClient())
                {
                    string cliente = client.DownloadString(urlimpnfce);

                    // An empty reply prints nothing but still reaches the finally block's status
                    // report.
                    if (cliente != "")
                    {
                        if (!cancelada)
                        {

                            // The layout needs at least four '@' parts: text commands, QR data,
                            // barcode and second barcode text. Fewer parts throw an index error,
                            // which the catch logs.
                            string[] item = cliente.Split('@');
                            string cmd = item[0].Trim();
                            string qrcode = item[1].Trim();

                            RawPrinterHelper.SendStringToPrinter(Inicio.globalMfeImpressora, cmd);
                            System.Threading.Thread.Sleep(1000); // Avanço de página wait elgin i7 windows 10

                            string barcode = item[2];
                            string texto_barcode2 = item[3];
                            var elgin = new EscPosElgin(64);
                            byte[] arrbytes = new byte[0];

                            arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf());

                            // Both barcodes print only when both parts are non-empty. An empty one
                            // suppresses the pair.
                            if (barcode != "" && texto_barcode2 != "")
                            {
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.BarCode.Code128(barcode));
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf());
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.BarCode.Code128(texto_barcode2));
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf());
                            }

                            // The flag is compared exactly with "Sim", so any other value or case
                            // skips the QR code. Both branches end with two line feeds and the
                            // cut.
                            if (Inicio.globalMfeImprimeQrcode == "Sim")
                            {
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.QrCode.Print(qrcode, Enums.QrCodeSize.Three));
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf());
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf()); // leading espaco depois do qrcode
                                arrbytes = PrintExtensions.AddBytes(arrbytes, CutPage());
                            }
                            else
                            {
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf()); // leading espaco depois do qrcode
                                arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf());
                                arrbytes = PrintExtensions.AddBytes(arrbytes, CutPage());
                            }
                            RawPrinterHelper.SendBytesToPrinter(Inicio.globalMfeImpressora, arrbytes);

                        }

                        if (cancelada)
                        {
                            // The cancelled layout needs at least eight '@' parts. Part 0 is the
                            // cancellation header, 1 the text commands, 2 the first QR data, 5 and
                            // 6 the barcodes, 7 the data for the second QR code. Parts 3 and 4 are
                            // not read.
                            string[] item = cliente.Split('@');
                            string cancelado = item[0].Trim();
                            string cmd = item[1].Trim();
                            string qrcode = item[2].Trim();
                            string text = item[7].Trim();
                            string barcode = item[5];
                            string texto_barcode2 = item[6];

                            // Printing runs as four separate sends with pauses between them:
                            // header text, first QR, body text, then barcodes, optional second QR
                            // and cut.
                            RawPrinterHelper.SendStringToPrinter(Inicio.globalMfeImpressora, cancelado);
                            
                            System.Threading.Thread.Sleep(1000); // Avanço de página wait elgin i7 windows 10
                            
                            var elgin = new EscPosElgin(64);
                            byte[] arrbytes = new byte[0];
                            arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf());
                            arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.QrCode.Print(qrcode, Enums.QrCodeSize.Three));
                            arrbytes = PrintExtensions.AddBytes(arrbytes, elgin.Lf());

                            RawPrinterHelper.SendBytesToPrinter(Inicio.globalMfeImpressora, arrbytes);
                            System.Threading.Thread.Sleep(500); // Avanço de página wait elgin i7 windows 10
                            
                            RawPrinterHelper.SendStringToPrinter(Inicio.globalMfeImpressora, cmd);
                            System.Threading.Thread.Sleep(1000); // Avanço de página wait elgin i7 windows 10
                            
                            var elgin2 = new EscPosElgin(64);
                            byte[] arrbytes2 = new byte[0];
                            arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin2.Lf());

                            if (barcode != "" && texto_barcode2 != "")
                            {
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin.BarCode.Code128(barcode));
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin.Lf());
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin.BarCode.Code128(texto_barcode2));
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin.Lf());
                            }

                            if (Inicio.globalMfeImprimeQrcode == "Sim")
                            {
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin2.Lf());
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin2.QrCode.Print(text, Enums.QrCodeSize.Three));
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin2.Lf());
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin2.Lf()); // leading espaco depois do qrcode
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, CutPage());
                            }
                            else
                            {
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin2.Lf()); // leading espaco depois do qrcode
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, elgin2.Lf());
                                arrbytes2 = PrintExtensions.AddBytes(arrbytes2, CutPage());
                            }
                            RawPrinterHelper.SendBytesToPrinter(Inicio.globalMfeImpressora, arrbytes2);
                            System.Threading.Thread.Sleep(500); // Avanço de página wait elgin i7 windows 10
                        }
                    }

                }
                }
                else
                {
                    logger.Write(message);
                }
                return true;
            }
            catch (Exception)
            {
                // The file name comes from the static lastFileUri, not from the arguments, so it
                // names the invoice last set by ProcessaRetorno or ProcessaRetornoCanc.
                string mensagemErro = "ERRO ao enviar arquivo " + Path.GetFileName(lastFileUri) + " enviado para " + Inicio.globalMfeImpressora;
                logger.Write(mensagemErro);
                return true;
            }
            finally
            {
                // Runs after success, after the catch and when erro is set. Errors here are only
                // logged, so the method's return value is never affected.
                try
                {
                    // The status URL uses the static lastFacture rather than the fk_facture
                    // argument.
                    string urlstatus = Inicio.globalMfeContribUrl + "/cfe/statuscfe.php?login=" + Inicio.globalMfeContribLogin + "&fk_facture=" + lastFacture;
                        
            
                    if (cancelada)
                    {
                        // The message is escaped, so spaces, '&' or '#' in it reach the back office as
                        // they are.
                        urlstatus = urlstatus + "&cancelar=S&message=" + Uri.EscapeDataString(message) + "";
                    }

                    using (WebClient client = new WebClient())
                    {
                        client.DownloadStringCompleted += new
                        DownloadStringCompletedEventHandler(DownloadStatusCompleted);
                        // The request is started asynchronously and this method does not wait for
                        // it. DownloadStatusCompleted ignores its result.
                        client.DownloadStringAsync(new Uri(urlstatus));
                    }

                    if (!erro)
                    {
                        // This line depends only on erro, so it is written when printing was
                        // attempted.
                        logger.Write("Arquivo " + Path.GetFileName(lastFileUri) + " enviado para " + Inicio.globalMfeImpressora+" com sucesso");
                    }
                }
                catch (Exception)
                {
                    logger.Write("ERRO finally");
                }

            }
        }
        
        /// <summary>
        /// Left empty, so the status reply and any error from it are discarded.
        /// </summary>
        public static void DownloadStatusCompleted(object sender, AsyncCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Decodes Base64 text as UTF-8. For example, "PENGZS8+" yields "&lt;CFe/&gt;". Input that
        /// is not valid Base64 makes Convert.FromBase64String throw a FormatException, and null
        /// throws an ArgumentNullException.
        /// </summary>
        public string Base64Decode(string base64Encoded)
        {
            byte[] data = Convert.FromBase64String(base64Encoded);
            return System.Text.Encoding.UTF8.GetString(data);
        }
    }
}
