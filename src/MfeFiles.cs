/*
 * Moves CF-e request files from the configured read folder into a per-day, per-login folder under
 * MFE\aplfiles, and handles each file when it appears there. A 5-second timer (OnTimedEventMfe)
 * does the moving. When the date or login changes, it calls Run to point the single static
 * FileSystemWatcher at the new folder. The watcher's Created event lands in OnChanged, which
 * parses the text. IMPRIMIR requests go to Imprimir, and cancellations and sales go to the SAT/MFE
 * client and then to MfeXml. StartStopIntervalControl calls Run before it starts the timer, and
 * each tick relies on that because it reads watcher.Path.
 */
namespace SelriRex
{
    using PrinterUtility;
    using PrinterUtility.EscPosElginCommands;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows.Forms;
    using Timer = System.Timers.Timer;

    internal class MfeFiles
    {

        private string EXE = Assembly.GetExecutingAssembly().GetName().Name;
        private string PATH_EXE = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private Button mfeBtn = null;
        /// <summary>
        /// Static and shared by every instance. StartInterval replaces it with a new timer and
        /// StopInterval disposes it, so no code should keep its own reference to an older one.
        /// </summary>
        public static Timer mfeFiles = new Timer();
        /// <summary>
        /// Static flag that tells StartStopIntervalControl whether a button press starts or stops.
        /// Only StartInterval and StopInterval set it.
        /// </summary>
        public static bool mfeIsStarted = false;

        /// <summary>
        /// Base of the approved-receipt tree. OnChanged looks for
        /// &lt;this&gt;\&lt;yyyyMMdd&gt;\&lt;login&gt;\&lt;fatura&gt;-cfe.xml, so invoice 123 maps
        /// to ...\aprovadas\&lt;day&gt;\&lt;login&gt;\123-cfe.xml, and it skips a sale whose file
        /// is already there.
        /// </summary>
        public static string PATH_APROVADAS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\MFE\aprovadas";
        private static Log logger = new Log();
        private static Mfe mfeClient = new Mfe();
        private static MfeXml mfeXml = new MfeXml();
        /// <summary>
        /// The only watcher. Run disposes the previous one before creating the next, and
        /// OnTimedEventMfe compares its Path to decide when Run must be called again.
        /// </summary>
        private static FileSystemWatcher watcher = null;

        /// <summary>
        /// File.Move runs on a pool thread; callers wait for the task, so a failed move reaches
        /// their catch blocks.
        /// </summary>
        public static Task MoveAsync(string sourceFileName, string destFileName)
        {
            return Task.Run(() =>
            {
                File.Move(sourceFileName, destFileName);
            });
        }

        /// <summary>
        /// The watched folder is fixed when this runs, from today's date and the login; the timer
        /// calls Run again when files start going to another folder.
        /// </summary>
        private static void Run()
        {
            // The fixed en-US culture keeps yyyyMMdd in Gregorian digits whatever the machine
            // culture is. That keeps this folder name equal to the one that OnTimedEventMfe and
            // OnChanged build the same way.
            string data = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
            string caminhoDestino = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\MFE\aplfiles";
            string diretorio = caminhoDestino + "\\" + data + "\\" + Inicio.globalMfeContribLogin;
            // FileSystemWatcher throws if the directory does not exist, so it is created first, and
            // the watcher of an earlier Run is let go so each file is handled once.
            Directory.CreateDirectory(diretorio);
            if (watcher != null) watcher.Dispose();
            // OnTimedEventMfe's comparison makes the same separator replacement. If the two
            // strings stop being built the same way, the paths never match and every tick calls
            // Run again. Only *.calveto files raise events.
            watcher = new FileSystemWatcher(diretorio.Replace('\\', Path.DirectorySeparatorChar), "*.calveto");
            watcher.EnableRaisingEvents = true;
            // Changed, Created and Deleted share one handler that acts only on Created. Renames go
            // to OnRenamed, which does nothing.
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            watcher.Created += new FileSystemEventHandler(OnChanged);
            watcher.Deleted += new FileSystemEventHandler(OnChanged);
            watcher.Renamed += new RenamedEventHandler(OnRenamed);
        }

        /// <summary>
        /// Runs on a watcher event thread once per created file. Except on code 06099, the file
        /// stays in the dated folder afterwards. OnTimedEventMfe checks that copy to drop a later
        /// file of the same name from the read folder.
        /// </summary>
        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Created)
            {
                logger.Write("Arquivo " + e.Name + " consumido", false);
                // The 2-second pause comes before the file is opened, so whatever is still writing
                // it has time to finish. An open that still fails is logged by the catch below.
                System.Threading.Thread.Sleep(2000);

                // Holds the SAT return once a call is made, so the catch log shows it when parsing
                // the return fails. For example, a return with no '|' makes the [1] index throw.
                string resposta = "";
                try
                {
                    using (FileStream stream = new FileStream(e.FullPath, FileMode.Open))
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string conteudoArquivo = reader.ReadToEnd();
                            reader.Close();
                            // An empty file is only logged, and it stays in the dated folder.
                            if (conteudoArquivo != "")
                            {
                                if (conteudoArquivo.StartsWith("IMPRIMIR"))
                                {
                                    // '@'-separated print request whose field 1 chooses the
                                    // layout. With "S", fields 2, 3, 4, 7, 8 and 9 are read and 5
                                    // and 6 are skipped, so at least 10 fields are needed.
                                    // Otherwise fields 2 to 5 are read;
                                    // "IMPRIMIR@N@bloco@qr@b1@b2" splits into exactly 6. Too few
                                    // fields throw IndexOutOfRangeException, which the catch logs.
                                    string[] blocoComQrCode = conteudoArquivo.Split('@');
                                    string tipoTrato = blocoComQrCode[0]; // Tratamento
                                    string tipoComCancelamento = blocoComQrCode[1];
                                    // Only an exact "S" selects the cancellation layout. Any other
                                    // value, including "s", uses the single-receipt layout.
                                    if (tipoComCancelamento == "S")
                                    {

                                        string bloco = blocoComQrCode[2]; // Bloco
                                        string blocoCanc = blocoComQrCode[3]; // Bloco Cancelamento
                                        string qrCode = blocoComQrCode[4]; // QRCODE
                                        string barCode1 = blocoComQrCode[7]; // Barcode 1
                                        string barCode2 = blocoComQrCode[8]; // Barcode 2
                                        string qrCodeCanc = blocoComQrCode[9]; // QRCODE Cancelamento
                                        Imprimir(true, bloco, qrCode, blocoCanc, qrCodeCanc, barCode1, barCode2);
                                       

                                    }
                                    else
                                    {
                                        string bloco = blocoComQrCode[2]; // bloco
                                        string qrCode = blocoComQrCode[3]; // QRCODE
                                        string barCode1 = blocoComQrCode[4]; // Barcode 1
                                        string barCode2 = blocoComQrCode[5]; // Barcode 2
                                        // Imprimir repeats this check, so both calls print the
                                        // same when a barcode is empty. Either way a single
                                        // barcode on its own is not printed.
                                        if (barCode1 != "" && barCode2 != "")
                                        {
                                            Imprimir(false, bloco, qrCode, "", "", barCode1, barCode2);
                                            

                                        }
                                        else
                                        {
                                            Imprimir(false, bloco, qrCode);
                                            

                                        }
                                    }
                                   

                                }
                                else
                                {
                                    // '|'-separated SAT request. "CANCELAR|fatura|placa|venda"
                                    // cancels. Any other first field is read as the invoice number
                                    // of a sale, "fatura|placa", so a sale needs at least two
                                    // fields.
                                    string[] campos = conteudoArquivo.Split('|');
                                    string campotipoTrato = campos[0]; // Tratamento
                                    if (campotipoTrato == "CANCELAR")
                                    {

                                        string campoNumeroFatura = campos[1]; // Numero Fatura
                                        string campoPlacaVeic = campos[2]; // Placa Veiculo

                                        string campoNumeroVenda = campos[3]; // Numero Venda
                                        // The saved input keeps only invoice and sale number, so
                                        // "CANCELAR|123|ABC|45" is saved as "123|45".
                                        conteudoArquivo = campoNumeroFatura + "|" + campoNumeroVenda;

                                        mfeXml.SalvaEntrada(conteudoArquivo, true);

                                        // Only the SAT call gets the trimmed sale number.
                                        // SalvaEntrada and ProcessaRetornoCanc get it as read,
                                        // including any trailing spaces or line break from the
                                        // file.
                                        string retorno = mfeClient._CancelarUltimaVenda(Inicio.globalMfeCodigoAtivacao, campoPlacaVeic, campoNumeroVenda.Trim());
                                        resposta = retorno;

                                        mfeXml.ProcessaRetornoCanc(retorno, campoNumeroFatura, campoNumeroVenda, campoPlacaVeic);
                                    }
                                    else
                                    {
                                        string campoNumeroFatura = campos[0]; // Numero Fatura
                                        string campoPlacaVeic = campos[1]; // Placa Veiculo 

                                        string data = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
                                        string caminho = PATH_APROVADAS + @"\" + data + @"\" + Inicio.globalMfeContribLogin + @"\" + campoNumeroFatura + "-cfe.xml";
                                        // An invoice that already has its approved XML in today's
                                        // folder for this login is logged and skipped before
                                        // anything is saved or sent. A repeated file is therefore
                                        // not sent to the SAT again, but the check only looks at
                                        // today's folder.
                                        if (File.Exists(caminho))
                                        {
                                            string linha = "Fatura " + campoNumeroFatura + " já encontra-se como aprovada.";
                                            logger.Write(linha, false);
                                            return;
                                        }


                                        mfeXml.SalvaEntrada(conteudoArquivo, false);

                                        string retorno = mfeClient._EnviarDadosVenda(Inicio.globalMfeCodigoAtivacao, campoPlacaVeic);
                                        resposta = retorno;

                                        string[] campoCodErroCupomAprovado = retorno.Split('|');
                                        // The error code is the second '|' field of the return. A
                                        // return with fewer fields throws here and reaches the
                                        // catch with resposta already set.
                                        string erroFuncaoCupom = campoCodErroCupomAprovado[1]; // Cod Erro

                                        // Code 06099 moves the file back to the read folder so the
                                        // timer picks it up and sends it again. A file with the
                                        // same name already in the read folder makes the move fail,
                                        // and the catch below logs it.
                                        if (erroFuncaoCupom == "06099")
                                        {
                                            string linha = "Erro desconhecido ao emitir cupom. Arquivo: " + Path.GetFileName(e.FullPath) + ". Uma nova tentativa será realizada.";
                                            logger.Write(linha, false);
                                            string caminhoDestinoEnvio = Inicio.globalMfeDiretorioLeitura + @"\" + Path.GetFileName(e.FullPath);
                                            MoveAsync(e.FullPath, caminhoDestinoEnvio).Wait();
                                        }
                                        else
                                        {
                                            // Any other code, success or failure, is left to
                                            // ProcessaRetorno.
                                            mfeXml.ProcessaRetorno(retorno, campoNumeroFatura, campoPlacaVeic);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                string linha = "Arquivo " + Path.GetFileName(e.FullPath) + " Vazio";
                                logger.Write(linha, false);
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged and the file stays in the dated folder.
                    // OnTimedEventMfe then treats a later file of the same name as already
                    // handled.
                    logger.Write("ERR " + ex + " - " + resposta + " - " + ex.Message + " - " + e.FullPath, false);

                }

            }
        }

        private static void OnRenamed(object source, RenamedEventArgs e)
        {
        }

        /// <summary>
        /// Run is called on each start, and replaces the watcher of the one before.
        /// </summary>
        public void StartStopIntervalControl(Button button)
        {
            try
            {
                // The button is kept so StartInterval and StopInterval can recolour it.
                // StopInterval relies on it being set here.
                mfeBtn = button;
                if (mfeIsStarted)
                {
                    StopInterval();
                }
                else
                {
                    // Run comes before the SAT check, so the watcher is active even when the check
                    // fails and the timer is not started. An exception from Run, such as a folder
                    // that cannot be created, shows the #2 message.
                    Run();
                    if (mfeClient._ConsultarSATBool())
                    {
                        StartInterval();
                    }
                    else
                    {
                        mfeClient.changeStatusMFE(0);
                        MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte. #1");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, from Run or from the SAT query, ends here with status 0 and the
                // #2 message. The exception itself is not logged.
                mfeClient.changeStatusMFE(0);
                MessageBox.Show("Parece que há um problema de comunicação entre o SAT/MFE e o seu computador. Certifique-se que os cabos estão conectados corretamente. Se o error persistir entre em contato com o suporte. #2");
            }

        }

        public void StartInterval()
        {
            mfeIsStarted = true;
            if (mfeBtn != null)
            {
                mfeBtn.BackColor = Color.Red;
                mfeBtn.ForeColor = Color.White;
                mfeBtn.Text = "Parar";
            }
            mfeClient.changeStatusMFE(1);
            logger.Write("MFE inicializado", false);

            // After StopInterval the timer is stopped, so Enabled is false and a new one is built.
            // While one is running, a second start leaves it alone.
            if (!mfeFiles.Enabled)
            {
                mfeFiles = new Timer();
                // Ticks every 5 s on a thread-pool thread. AutoReset keeps it firing until
                // StopInterval.
                mfeFiles.Interval = 5000;
                mfeFiles.AutoReset = true;
                mfeFiles.Elapsed += new ElapsedEventHandler(OnTimedEventMfe);
                mfeFiles.Start();
            }

        }

        public void StopInterval()
        {
            // Only the timer is stopped. The watcher stays enabled, so a file already moved into
            // the dated folder is still handled after stop.
            mfeIsStarted = false;
            mfeBtn.BackColor = Color.Green;
            mfeBtn.ForeColor = Color.White;
            mfeBtn.Text = "Inicializar";
            mfeClient.changeStatusMFE(0);
            logger.Write("MFE parado", false);
            mfeFiles.Stop();
            mfeFiles.Dispose();
        }


        /// <summary>
        /// Builds a new four-byte array on each call. Imprimir appends it as the last bytes of
        /// every receipt buffer, after the blank lines.
        /// </summary>
        public static byte[] CutPage()
        {
            List<byte> list = new List<byte>();
            // Bloco de Corte
            list.Add(0x1d);
            list.Add(Convert.ToByte('V'));
            list.Add(0x42);
            list.Add(0x03);
            return list.ToArray();
        }


        /// <summary>
        /// Sends up to four jobs to the printer named by Inicio.globalMfeImpressora: each text
        /// block as a string, then the codes as bytes. The pauses add 3 s with cancellation (1000 +
        /// 500 + 1000 + 500 ms) and 1.5 s without, all on the watcher thread that called it.
        /// </summary>
        public static void Imprimir(bool cancelar, string bloco, string qrcode, string bloco_cancel = "", string qrcode_cancel = "", string barcode1 = "", string barcode2 = "")
        {
            if (cancelar) // Impressora com Cancelamento
            {

                // Imprime Bloco Principal
                RawPrinterHelper.SendStringToPrinter(Inicio.globalMfeImpressora, bloco);
                System.Threading.Thread.Sleep(1000);
                // In this layout the sale's QR code is printed whatever
                // Inicio.globalMfeImprimeQrcode says. Only the cancellation QR code depends on
                // that setting.
                EscPosElgin printer = new EscPosElgin(64);
                byte[] buffer = new byte[0];
                //// Linha Final
                buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                ////// QRCode
                buffer = PrintExtensions.AddBytes(buffer, printer.QrCode.Print(qrcode, Enums.QrCodeSize.Size3));
                //// Linha Final
                buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                //// Envia bacode + qrcode
                RawPrinterHelper.SendBytesToPrinter(Inicio.globalMfeImpressora, buffer);
                // No cut is sent between the sale part and the cancellation part, so both come out
                // together and are cut once at the end.
                System.Threading.Thread.Sleep(500);

                // Imprime bloco do Cancelamento
                RawPrinterHelper.SendStringToPrinter(Inicio.globalMfeImpressora, bloco_cancel);
                System.Threading.Thread.Sleep(1000);
                EscPosElgin printer2 = new EscPosElgin(64);
                byte[] buffer2 = new byte[0];
                //// Linha Final
                buffer2 = PrintExtensions.AddBytes(buffer2, printer2.Lf());
                // The barcodes are built with the first printer object and appended to buffer2,
                // between the cancellation block and its QR code.
                if (barcode1 != "" && barcode2 != "")
                {
                    //// Barcode 1
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer.BarCode.Code128(barcode1));
                    //// Linha Final
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer.Lf());
                    //// Barcode 2
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer.BarCode.Code128(barcode2));
                    //// Linha Final
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer.Lf());
                }
                // Only the exact string "Sim" turns the QR code on. Both branches end with two
                // line feeds and the cut.
                if (Inicio.globalMfeImprimeQrcode == "Sim")
                {
                    //// Linha Final
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer2.Lf());
                    //// QRCode
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer2.QrCode.Print(qrcode_cancel, Enums.QrCodeSize.Size3));
                    //// Linha Final
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer2.Lf());
                    //// Linha Final
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer2.Lf());
                    //// Corte
                    buffer2 = PrintExtensions.AddBytes(buffer2, CutPage());
                }
                else
                {
                    //// Linha Final
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer2.Lf());
                    //// Linha Final
                    buffer2 = PrintExtensions.AddBytes(buffer2, printer2.Lf());
                    //// Corte
                    buffer2 = PrintExtensions.AddBytes(buffer2, CutPage());
                }
                //// Envia bacode + qrcode
                RawPrinterHelper.SendBytesToPrinter(Inicio.globalMfeImpressora, buffer2);
                System.Threading.Thread.Sleep(500);
            }
            else  // Impressora sem cancelamento
            {
                // Imprime Bloco Principal
                RawPrinterHelper.SendStringToPrinter(Inicio.globalMfeImpressora, bloco);
                System.Threading.Thread.Sleep(1000);
                EscPosElgin printer = new EscPosElgin(64);
                byte[] buffer = new byte[0];
                //// Linha Final
                buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                // Both barcodes must be non-empty; if one is empty, neither is printed.
                if (barcode1 != "" && barcode2 != "")
                {
                    //// Barcode 1
                    buffer = PrintExtensions.AddBytes(buffer, printer.BarCode.Code128(barcode1));
                    //// Linha Final
                    buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                    //// Barcode 2
                    buffer = PrintExtensions.AddBytes(buffer, printer.BarCode.Code128(barcode2));
                    //// Linha Final
                    buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                }
                if (Inicio.globalMfeImprimeQrcode == "Sim")
                {
                    //// QRCode
                    buffer = PrintExtensions.AddBytes(buffer, printer.QrCode.Print(qrcode, Enums.QrCodeSize.Size3));
                    //// Linha Final
                    buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                    //// Linha Final
                    buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                    //// Corte
                    buffer = PrintExtensions.AddBytes(buffer, CutPage());
                }
                else
                {
                    //// Linha Final
                    buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                    //// Linha Final
                    buffer = PrintExtensions.AddBytes(buffer, printer.Lf());
                    //// Corte
                    buffer = PrintExtensions.AddBytes(buffer, CutPage());
                }
                //// Envia bacode + qrcode
                RawPrinterHelper.SendBytesToPrinter(Inicio.globalMfeImpressora, buffer);
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Lists the *.calveto files in Inicio.globalMfeDiretorioLeitura once per tick, then moves
        /// each into today's aplfiles folder for this login, where the watcher picks it up.
        /// </summary>
        public static void OnTimedEventMfe(Object source, ElapsedEventArgs e)
        {
            try
            {
                if (Inicio.globalMfeDebug)
                {
                    Console.WriteLine("CF-e File tick");
                }

                // The list is taken before the Run check, so files listed in this tick go to the
                // folder that Run is now watching.
                string[] fileEntries = Directory.GetFiles(Inicio.globalMfeDiretorioLeitura, "*.calveto");
                string data = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
                var caminhoDestino = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\MFE\aplfiles";
                // After midnight, or with another login, files go to another folder, watched from now on.
                if (watcher.Path != (caminhoDestino + @"\" + data + @"\" + Inicio.globalMfeContribLogin).Replace('\\', Path.DirectorySeparatorChar)) Run();
                foreach (string x in fileEntries)
                {
                    // The source path is rebuilt from the read folder and the file name, which
                    // points at the same file as x.
                    string source_file = Inicio.globalMfeDiretorioLeitura + @"\" + Path.GetFileName(x);
                    string destino_file = caminhoDestino + @"\" + data + @"\" + Inicio.globalMfeContribLogin + @"\" + Path.GetFileName(x);

                    // An existing destination means a file of that name was already handled today
                    // under this login. If the path contains "imprimir" (case-sensitive, whole
                    // path), the old copy is deleted instead, so the next tick moves the new file
                    // in and it prints again. For any other name, the new file is deleted from the
                    // read folder.
                    if (File.Exists(destino_file))
                    {
                        if (source_file.Contains("imprimir"))
                        {
                            logger.Write("Arquivo " + Path.GetFileName(x) + " enviado para impressão.", false);
                            File.Delete(destino_file);
                        }
                        else
                        {
                            logger.Write("Arquivo " + Path.GetFileName(x) + " já enviado ou rejeitado, descartando arquivo.", false);
                            File.Delete(source_file);
                        }
                    }
                    else
                    {
                        if (source_file.Contains("imprimir"))
                        {
                            logger.Write("Arquivo " + Path.GetFileName(x) + " enviado para impressão.", false);
                        }
                        // The move is waited for, so a failed move ends the tick in the catch below.
                        MoveAsync(source_file, destino_file).Wait();
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure ends the whole tick, so files after the failing one wait for the
                // next tick. GetBaseException gives the innermost message, such as the IOException
                // inside the AggregateException thrown by Wait.
                logger.Write("Erro ao processar arquivos - CF-e - " + ex.GetBaseException().Message, false);
            }
        }


    }
}
