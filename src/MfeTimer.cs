/*
 * Runs the same CF-e work as the folder version, but takes each request from a web endpoint. Every
 * 2-second tick downloads one text response for Inicio.globalMfeContribLogin and parses it with
 * the same '@' and '|' formats. A response that needs work stops and disposes the static mfeTimer
 * first. Imprimir or the tick itself then builds a new timer, so mfeTimer is replaced rather than
 * restarted. mfeIsStarted is checked before each rebuild, and tickEmCurso keeps two ticks from
 * running at once.
 */
namespace SelriRex
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Timers;
    using System.Windows.Forms;
    using Timer = System.Timers.Timer;
    using PrinterUtility;
    using PrinterUtility.EscPosElginCommands;

    /// <summary>
    /// Polls a web endpoint for one request at a time and runs it. The timer is stopped while a
    /// request is handled and restarted only after a successful result or a print, unless the user
    /// stopped it meanwhile.
    /// </summary>
    internal class MfeTimer
    {
        private string EXE = Assembly.GetExecutingAssembly().GetName().Name;
        private string PATH_EXE = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private Button mfeBtn = null;
        public static Timer mfeTimer = new Timer();
        /// <summary>
        /// True while the poll timer runs and false after a tick stops it. It is only read in the
        /// tick's error log.
        /// </summary>
        public static bool mfeTimerState = false;
        /// <summary>
        /// Checked before every timer rebuild. Clearing it in StopInterval keeps a tick or print
        /// already in progress from restarting polling.
        /// </summary>
        public static bool mfeIsStarted = false;
        private static Log logger = new Log();
        private static Mfe mfeClient = new Mfe();
        private static MfeXml mfeXml = new MfeXml();
        /// <summary>
        /// Held by the tick that is running, so a tick that fires meanwhile does nothing.
        /// </summary>
        private static readonly object tickEmCurso = new object();

        public void StartStopIntervalControl(Button button)
        {
            try
            {
                mfeBtn = button;
                if (mfeIsStarted)
                {
                    StopInterval();
                }
                else
                {
                    // Unlike the folder version, no watcher is created; the SAT check alone
                    // decides whether polling starts.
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
            // A timer stopped by a tick or by StopInterval reports Enabled false and is replaced.
            // A running one is left as is.
            if (!mfeTimer.Enabled)
            {
                mfeTimer = new Timer();
                // Every rebuild in Imprimir and OnTimedEventMfe uses the same 2000 ms.
                mfeTimer.Interval = 2000;
                mfeTimer.AutoReset = true;
                mfeTimer.Elapsed += new ElapsedEventHandler(OnTimedEventMfe);
                mfeTimer.Start();
            }

        }

        public void StopInterval()
        {
            // Clearing mfeIsStarted first means a tick already past its download sees false at its
            // rebuild check and leaves polling stopped.
            mfeIsStarted = false;
            mfeBtn.BackColor = Color.Green;
            mfeBtn.ForeColor = Color.White;
            mfeBtn.Text = "Inicializar";
            mfeClient.changeStatusMFE(0);
            logger.Write("MFE parado", false);
            mfeTimer.Stop();
            mfeTimer.Dispose();
        }


        /// <summary>
        /// Same bytes as MfeFiles.CutPage. Both Imprimir methods append them as the last bytes of
        /// each receipt.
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
        /// Same print layout as the folder version, but it rebuilds and restarts the poll timer at
        /// the end, because the caller stopped it before printing, unless the user stopped polling.
        /// </summary>
        public static void Imprimir(bool cancelar, string bloco, string qrcode, string bloco_cancel = "", string qrcode_cancel = "", string barcode1 = "", string barcode2 = "")
        {
            if (cancelar) // Impressora com Cancelamento
            {

                // Imprime Bloco Principal
                RawPrinterHelper.SendStringToPrinter(Inicio.globalMfeImpressora, bloco);
                System.Threading.Thread.Sleep(1000);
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
                System.Threading.Thread.Sleep(500);

                // Imprime bloco do Cancelamento
                RawPrinterHelper.SendStringToPrinter(Inicio.globalMfeImpressora, bloco_cancel);
                System.Threading.Thread.Sleep(1000);
                EscPosElgin printer2 = new EscPosElgin(64);
                byte[] buffer2 = new byte[0];
                //// Linha Final
                buffer2 = PrintExtensions.AddBytes(buffer2, printer2.Lf());
                // Both barcodes must be non-empty, and they are built with the first printer
                // object.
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
                // Only an exact "Sim" prints the cancellation QR code. The sale QR code above is
                // printed in any case.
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
                // Restarting here is the only thing that resumes polling after a print; if
                // printing throws first, or the user stopped it, polling stays stopped.
                if (!mfeIsStarted) return;
                mfeTimer = new Timer();
                mfeTimer.Interval = 2000;
                mfeTimer.AutoReset = true;
                mfeTimer.Elapsed += new ElapsedEventHandler(OnTimedEventMfe);
                mfeTimer.Start(); // Ligo o time novamente
                mfeTimerState = true;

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
                // Same rule as the cancellation branch: a stop made during printing leaves polling
                // off.
                if (!mfeIsStarted) return;
                mfeTimer = new Timer();
                mfeTimer.Interval = 2000;
                mfeTimer.AutoReset = true;
                mfeTimer.Elapsed += new ElapsedEventHandler(OnTimedEventMfe);
                mfeTimer.Start(); // Ligo o time novamente
                mfeTimerState = true;
            }
        }

        public static void OnTimedEventMfe(Object source, ElapsedEventArgs e)
        {
            // TryEnter does not wait, so a tick that finds another still running returns at once.
            // The return sits before try, so the Monitor.Exit in finally runs only on the thread
            // that took the lock.
            if (!System.Threading.Monitor.TryEnter(tickEmCurso)) return;
            try
            {
                mfeTimerState = true;
                if (Inicio.globalMfeDebug)
                {
                    Console.WriteLine("CF-e tick");
                }

                string url = Inicio.globalMfeContribUrl + @"/cfe/aplcfe.php" + @"?login=" + Inicio.globalMfeContribLogin;

                using (WebClient client = new WebClient())
                {
                    // A failed download throws and is logged with mfeTimerState true. The timer
                    // keeps running, so the request is tried again on the next tick.
                    string conteudoArquivo = client.DownloadString(url);
                    // An empty response does nothing and leaves the timer running, so the endpoint
                    // is polled again 2 s later.
                    if (conteudoArquivo != "")
                    {
                        if (conteudoArquivo.StartsWith("IMPRIMIR"))
                        {
                            // Stopping comes before parsing. A response with too few '@' fields
                            // throws after the stop, and polling then stays off until the user
                            // restarts it; otherwise Imprimir restarts it.
                            mfeTimer.Stop(); // Paro o timer para nao reprocessar a mesma venda
                            mfeTimer.Dispose();
                            mfeTimerState = false;

                            // The field layout matches the folder version: with "S", at least 10
                            // fields (5 and 6 unused), otherwise at least 6.
                            string[] blocoComQrCode = conteudoArquivo.Split('@');
                            string tipoTrato = blocoComQrCode[0]; // Tratamento
                            string tipoComCancelamento = blocoComQrCode[1];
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
                            string[] campos = conteudoArquivo.Split('|');
                            string campotipoTrato = campos[0]; // Tratamento
                            if (campotipoTrato == "CANCELAR")
                            {

                                string campoNumeroFatura = campos[1]; // Numero Fatura
                                string campoPlacaVeic = campos[2]; // Placa Veiculo

                                string campoNumeroVenda = campos[3]; // Numero Venda
                                // Saved as "fatura|venda"; campoPlacaVeic is only passed to the
                                // SAT and MfeXml calls.
                                conteudoArquivo = campoNumeroFatura + "|" + campoNumeroVenda;

                                // SalvaEntrada runs before the timer is stopped. If it throws, the
                                // timer is still running and the endpoint is asked again on the
                                // next tick.
                                mfeXml.SalvaEntrada(conteudoArquivo, true);
                                mfeTimer.Stop(); // Paro o timer para nao reprocessar a mesma venda
                                mfeTimer.Dispose();
                                mfeTimerState = false;

                                // Only the SAT call gets the trimmed sale number;
                                // ProcessaRetornoCanc gets it as downloaded.
                                string retorno = mfeClient._CancelarUltimaVenda(Inicio.globalMfeCodigoAtivacao, campoPlacaVeic, campoNumeroVenda.Trim());

                                bool retornoArquivoCanc = mfeXml.ProcessaRetornoCanc(retorno, campoNumeroFatura, campoNumeroVenda, campoPlacaVeic);

                                // Polling resumes only when the result was processed successfully
                                // and the user has not stopped it. A false result or an exception
                                // leaves the timer stopped until the user presses start again.
                                if (retornoArquivoCanc && mfeIsStarted)
                                {
                                    mfeTimer = new Timer();
                                    mfeTimer.Interval = 2000;
                                    mfeTimer.AutoReset = true;
                                    mfeTimer.Elapsed += new ElapsedEventHandler(OnTimedEventMfe);
                                    mfeTimer.Start(); // Ligo o time novamente
                                    mfeTimerState = true;
                                }



                            }
                            else
                            {
                                string campoNumeroFatura = campos[0]; // Numero Fatura
                                string campoPlacaVeic = campos[1]; // Placa Veiculo 

                                // Unlike the folder version, there is no approved-XML check and no
                                // 06099 retry. Every SAT return goes to ProcessaRetorno, whose
                                // bool decides whether polling resumes.
                                mfeXml.SalvaEntrada(conteudoArquivo, false);
                                mfeTimer.Stop(); // Paro o timer para nao reprocessar a mesma venda
                                mfeTimer.Dispose();
                                mfeTimerState = false;

                                string retorno = mfeClient._EnviarDadosVenda(Inicio.globalMfeCodigoAtivacao, campoPlacaVeic);

                                bool retornoArquivo = mfeXml.ProcessaRetorno(retorno, campoNumeroFatura, campoPlacaVeic);

                                // When the rebuild is skipped, mfeIsStarted is still true. The
                                // next button press therefore runs StopInterval, and only the
                                // press after it restarts polling.
                                if (retornoArquivo && mfeIsStarted)
                                {
                                    mfeTimer = new Timer();
                                    mfeTimer.Interval = 2000;
                                    mfeTimer.AutoReset = true;
                                    mfeTimer.Elapsed += new ElapsedEventHandler(OnTimedEventMfe);
                                    mfeTimer.Start(); // Ligo o time novamente
                                    mfeTimerState = true;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // mfeTimerState tells the cases apart. True means the timer was still running, as
                // when the download fails. False means the failure came after the timer was
                // stopped, so polling is now off.
                logger.Write("Erro ao se conectar com o URL APLWEB - CF-e [TIMER] " + mfeTimerState + " - " + ex.Message, false);
            }
            finally
            {
                System.Threading.Monitor.Exit(tickEmCurso);
            }
        }


    }
}
