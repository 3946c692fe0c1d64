/*
 * Holds the SAT and MFE settings tabs of the Inicio form. Each save handler writes one group of
 * fields to SAT.ini or MFE.ini next to the executable, under a section named after the device. It
 * then copies the same values into global fields, which the device-action handlers read. Each
 * action click builds a new Mfe or BemaSAT64 object and passes it either live text-box values or
 * those saved globals, so an edit that has not been saved reaches some actions but not others.
 * Paired helpers switch whole groups of controls on or off together. An update check reads a
 * remote XML file and offers to open an https download when it lists a newer version than the
 * running assembly.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.IO.Ports;
using System.Reflection;

namespace SelriRex
{
    public partial class Inicio : Form
    {
        /// <summary>
        /// Stores the checkbox state as the text of bool.ToString() ("True" or "False") under key
        /// Debug in section SAT, and keeps globalSatDebug in step so it matches the file without a
        /// reload.
        /// </summary>
        private void enableDebugSAT_CheckStateChanged(object sender, EventArgs e)
        {
            // Every save handler in this file replaces the shared iniFile field with a new IniFile
            // for the file it needs, so afterwards iniFile points at whichever file was written
            // last.
            iniFile = new IniFile(PATH_EXE + "\\SAT.ini");
            iniFile.Write("Debug", satDebug.Checked.ToString(), "SAT");
            globalSatDebug = satDebug.Checked;
        }

        /// <summary>
        /// A true flag enables every listed SAT control and a false flag disables them, whatever
        /// the method name suggests. Both branches list the same controls, so a control added to
        /// one branch must also be added to the other or it will be left in the wrong state.
        /// </summary>
        public void disableCamposSAT(bool flag)
        {
            if (flag)
            {
                //Configurações do SAT
                satDebug.Enabled = true;
                satCodigoAtivacao.Enabled = true;
                satCnpjSh.Enabled = true;
                satAssinaturaSh.Enabled = true;
                satMarca.Enabled = true;
                satVersaoDll.Enabled = true;

                //Configurações do Contribuinte
                satContribCnpj.Enabled = true;
                satContribRazao.Enabled = true;
                satContribUrl.Enabled = true;
                satContribLogin.Enabled = true;

                //Configurações de Impressão
                satImpressora.Enabled = true;
                satImpressoraCom.Enabled = true;

                //Serviços
                satSaveButton.Enabled = true;
                satConsultaSAT.Enabled = true;
                satStatusOperacional.Enabled = true;
                satAssociarAssinatura.Enabled = true;
                satTesteFimafim.Enabled = true;
                satExtrairLogs.Enabled = true;
                satInicializar.Enabled = true;
                // ForeColor is set to White in both branches, so the text colour of the start
                // button never shows whether it is enabled.
                satInicializar.ForeColor = Color.White;

                //Salvando as configurações
                satContribSaveButton.Enabled = true;
                satImpressaoSaveButton.Enabled = true;
            }
            else
            {
                //Configurações do SAT
                satDebug.Enabled = false;
                satCodigoAtivacao.Enabled = false;
                satCnpjSh.Enabled = false;
                satAssinaturaSh.Enabled = false;
                satMarca.Enabled = false;
                satVersaoDll.Enabled = false;

                //Configurações do Contribuinte
                satContribCnpj.Enabled = false;
                satContribRazao.Enabled = false;
                satContribUrl.Enabled = false;
                satContribLogin.Enabled = false;

                //Configurações de Impressão
                satImpressora.Enabled = false;
                satImpressoraCom.Enabled = false;

                //Serviços
                satSaveButton.Enabled = false;
                satConsultaSAT.Enabled = false;
                satStatusOperacional.Enabled = false;
                satAssociarAssinatura.Enabled = false;
                satTesteFimafim.Enabled = false;
                satExtrairLogs.Enabled = false;
                satInicializar.Enabled = false;
                satInicializar.ForeColor = Color.White;

                //Salvando as configurações
                satContribSaveButton.Enabled = false;
                satImpressaoSaveButton.Enabled = false;
            }
        }


        /// <summary>
        /// Works like disableCamposSAT, with true enabling and false disabling, but also covers the
        /// QR-code option and the whole Integrador group. The DLL path box is not in either list;
        /// it is filled through mfeSearchDll.
        /// </summary>
        public void disableCamposMFE(bool flag)
        {
            if (flag)
            {
                //Configurações do MFE
                mfeDebug.Enabled = true;
                mfeCodigoAtivacao.Enabled = true;
                mfeCnpjSh.Enabled = true;
                mfeAssinaturaSh.Enabled = true;
                mfeDiretorioLeitura.Enabled = true;
                mfeSearchDll.Enabled = true;

                //Configurações do Contribuinte
                mfeContribCnpj.Enabled = true;
                mfeContribRazao.Enabled = true;
                mfeContribUrl.Enabled = true;
                mfeContribLogin.Enabled = true;

                //Configurações de Impressão
                mfeImpressora.Enabled = true;
                mfeImpressoraCom.Enabled = true;
                mfeImprimeQrcode.Enabled = true;

                //Serviços
                mfeSaveButton.Enabled = true;
                mfeConsultaSAT.Enabled = true;
                mfeStatusOperacional.Enabled = true;
                mfeAssociarAssinatura.Enabled = true;
                mfeTesteFimafim.Enabled = true;
                mfeExtrairLogs.Enabled = true;
                mfeInicializar.Enabled = true;
                mfeInicializar.ForeColor = Color.White;

                //Salvando as configurações
                mfeContribSaveButton.Enabled = true;
                mfeImpressaoSaveButton.Enabled = true;

                //Integrador
                mfeCaminhoIntegrador.Enabled = true;
                mfeCaminhoIntegradorO.Enabled = true;
                mfeCaminhoIntegradorExe.Enabled = true;
                mfeIntegradorSaveButton.Enabled = true;
                mfeIntegradorSearch.Enabled = true;
                mfeIntegradorSearchO.Enabled = true;
                mfeIntegradorSearchExe.Enabled = true;
            }
            else
            {
                //Configurações do MFE
                mfeDebug.Enabled = false;
                mfeCodigoAtivacao.Enabled = false;
                mfeCnpjSh.Enabled = false;
                mfeAssinaturaSh.Enabled = false;
                mfeDiretorioLeitura.Enabled = false;
                mfeSearchDll.Enabled = false;

                //Configurações do Contribuinte
                mfeContribCnpj.Enabled = false;
                mfeContribRazao.Enabled = false;
                mfeContribUrl.Enabled = false;
                mfeContribLogin.Enabled = false;

                //Configurações de Impressão
                mfeImpressora.Enabled = false;
                mfeImpressoraCom.Enabled = false;
                mfeImprimeQrcode.Enabled = false;

                //Serviços
                mfeSaveButton.Enabled = false;
                mfeConsultaSAT.Enabled = false;
                mfeStatusOperacional.Enabled = false;
                mfeAssociarAssinatura.Enabled = false;
                mfeTesteFimafim.Enabled = false;
                mfeExtrairLogs.Enabled = false;
                mfeInicializar.Enabled = false;
                mfeInicializar.ForeColor = Color.White;

                //Salvando as configurações
                mfeContribSaveButton.Enabled = false;
                mfeImpressaoSaveButton.Enabled = false;

                //Integrador
                mfeCaminhoIntegrador.Enabled = false;
                mfeCaminhoIntegradorO.Enabled = false;
                mfeCaminhoIntegradorExe.Enabled = false;
                mfeIntegradorSaveButton.Enabled = false;
                mfeIntegradorSearch.Enabled = false;
                mfeIntegradorSearchO.Enabled = false;
                mfeIntegradorSearchExe.Enabled = false;
            }
        }


        private void mfeSearchDll_MouseClick(object sender, MouseEventArgs e)
        {
            // The filter is set on every click because openFileDialogDll is shared with
            // mfeTesteFimafim, which switches it to XML files.
            openFileDialogDll.Filter = "DLL|*.dll";
            if (openFileDialogDll.ShowDialog() == DialogResult.OK)
            {
                // The chosen file's full path goes only into the text box; it reaches MFE.ini and
                // globalMfeCaminhoDll only when mfeSaveButton is clicked.
                mfeCaminhoDll.Text = openFileDialogDll.FileName;
                string path = Path.GetDirectoryName(openFileDialogDll.FileName);
                string[] pathList = Environment.GetEnvironmentVariable("Path").Split(';');
                if (pathList.Contains(path))
                {
                }
                else
                {
                }
            }
        }
        /// <summary>
        /// This handler and the two folder pickers after it fill their text boxes only; nothing is
        /// stored until mfeIntegradorSaveButton is clicked.
        /// </summary>
        private void mfeIntegradorSearchExe_MouseClick(object sender, MouseEventArgs e)
        {
            openFileIntegradorExe.Filter = "EXE|*.exe";
            if (openFileIntegradorExe.ShowDialog() == DialogResult.OK)
            {
                mfeCaminhoIntegradorExe.Text = openFileIntegradorExe.FileName;
            }
        }

        private void mfeIntegradorSearch_MouseClick(object sender, MouseEventArgs e)
        {
            if (folderBrowserIntegrador.ShowDialog() == DialogResult.OK)
            {
                mfeCaminhoIntegrador.Text = folderBrowserIntegrador.SelectedPath;
            }
        }

        private void mfeIntegradorSearchO_MouseClick(object sender, MouseEventArgs e)
        {
            if (folderBrowserIntegradorO.ShowDialog() == DialogResult.OK)
            {
                mfeCaminhoIntegradorO.Text = folderBrowserIntegradorO.SelectedPath;
            }
        }

        /// <summary>
        /// Runs only while globalMfeEnabled is true. A new Mfe is created on each click, so no
        /// device object or state carries over from one click to the next.
        /// </summary>
        private void mfeConsultaSAT_Click(object sender, EventArgs e)
        {
            if (globalMfeEnabled)
            {
                Mfe mfe = new Mfe();
                mfe._ConsultarSAT();
            }
        }

        private void mfeConsultarNumeroSessao_Click(object sender, EventArgs e)
        {
            if (globalMfeEnabled)
            {
                Mfe mfe = new Mfe();
                // Takes the activation code straight from the text box, not from
                // globalMfeCodigoAtivacao, so a typed but unsaved code is used here.
                mfe._ConsultarNumeroSessao(mfeCodigoAtivacao.Text, mfeConsultaSessaoCampo.Text);
            }
        }

        private void mfeAtivarSAT_Click(object sender, EventArgs e)
        {
            if (globalMfeEnabled)
            {
                Mfe mfe = new Mfe();
                // The activation code and contributor CNPJ come from the live text boxes rather
                // than the saved globals; the two literal arguments are passed exactly as written.
                mfe._AtivarSAT("1", mfeCodigoAtivacao.Text, mfeContribCnpj.Text, "23");
            }
        }

        private void mfeStatusOperacional_Click(object sender, EventArgs e)
        {
            if (globalMfeEnabled)
            {
                Mfe mfe = new Mfe();
                // Uses the saved global code, so a value typed into mfeCodigoAtivacao has no
                // effect here until mfeSaveButton stores it.
                mfe._ConsultarStatusOperacionalMFE(globalMfeCodigoAtivacao);
            }
        }

        private void mfeInicializar_Click(object sender, EventArgs e)
        {
            if (globalMfeEnabled)
            {
                // One click toggles three controllers. mfeFiles and mfeTimer are both handed the
                // start button, while vfpeTimer is called without it.
                mfeFiles.StartStopIntervalControl(mfeInicializar);
                mfeTimer.StartStopIntervalControl(mfeInicializar);
                vfpeTimer.StartStopIntervalControl();
            }
        }

        /// <summary>
        /// Unlike the other MFE actions, this one runs without checking globalMfeEnabled and reads
        /// only saved globals.
        /// </summary>
        private void mfeAssociarAssinatura_Click(object sender, EventArgs e)
        {
            Mfe mfe = new Mfe();
            // The signature text is the software-house CNPJ followed by the contributor CNPJ,
            // joined with no separator. For example, "11111111000111" + "22222222000122" gives one
            // 28-character string. Neither length is checked here.
            string assinaturaAc = globalMfeCnpjSh + globalMfeContribCnpj;
            mfe._AssociarAssinatura(globalMfeCodigoAtivacao, assinaturaAc, globalMfeAssinaturaSh);
        }

        private void mfeTesteFimafim_Click(object sender, EventArgs e)
        {
            if (globalMfeEnabled)
            {
                // Switching the shared dialog to XML is harmless for DLL selection, because
                // mfeSearchDll sets its own filter again before showing the dialog.
                openFileDialogDll.Filter = "XML|*.xml";
                if (openFileDialogDll.ShowDialog() == DialogResult.OK)
                {
                    string filePath = openFileDialogDll.FileName;
                    Mfe mfe = new Mfe();
                    XmlDocument doc = new XmlDocument();
                    // Load throws XmlException on a file that is not well-formed XML, and this
                    // handler has no try/catch around it.
                    doc.Load(filePath);


                    // Writes the loaded document back out as a string so it can be passed as text.
                    // Because PreserveWhitespace is false by default, whitespace between elements
                    // is dropped during Load and does not appear in the string.
                    StringWriter sw = new StringWriter();
                    XmlTextWriter xw = new XmlTextWriter(sw);
                    doc.WriteTo(xw);

                    string xml = sw.ToString();

                    mfe._TesteFimAFim(globalMfeCodigoAtivacao, xml);
                }
            }

        }

        private void mfeExtrairLogs_Click(object sender, EventArgs e)
        {
            if (globalMfeEnabled)
            {
                Mfe mfe = new Mfe();
                // Passes the saved global activation code, not the text box, like the status query
                // above.
                mfe._ExtrairLogs(globalMfeCodigoAtivacao);
            }
        }

        private void mfeSaveButton_Click(object sender, EventArgs e)
        {
            iniFile = new IniFile(PATH_EXE + "\\MFE.ini");
            iniFile.Write("CodigoAtivacao", mfeCodigoAtivacao.Text, "MFE");
            iniFile.Write("CnpjSh", mfeCnpjSh.Text, "MFE");
            // Writes the five MFE device fields to section MFE. If any Write call throws, the
            // globals below are left as they were and no success message appears.
            iniFile.Write("AssinaturaSh", mfeAssinaturaSh.Text ?? "", "MFE");
            iniFile.Write("CaminhoDll", mfeCaminhoDll.Text, "MFE");
            iniFile.Write("DiretorioLeitura", mfeDiretorioLeitura.Text, "MFE");

            // The globals change only after every write has returned, so the other handlers see
            // the new values only after a successful save.
            globalMfeCodigoAtivacao = mfeCodigoAtivacao.Text;
            globalMfeCnpjSh = mfeCnpjSh.Text;
            globalMfeAssinaturaSh = mfeAssinaturaSh.Text;
            globalMfeCaminhoDll = mfeCaminhoDll.Text;
            globalMfeDiretorioLeitura = mfeDiretorioLeitura.Text;

            string message = "Configurações do MFE salvas com sucesso!";
            string titulo = "Aviso";
            MessageBox.Show(message, titulo);
        }

        private void mfeContribSaveButton_Click(object sender, EventArgs e)
        {
            iniFile = new IniFile(PATH_EXE + "\\MFE.ini");
            // Stores the contributor fields in the same MFE section as the device fields, so each
            // key name must stay unique within that section.
            iniFile.Write("ContribCnpj", mfeContribCnpj.Text, "MFE");
            iniFile.Write("ContribRazao", mfeContribRazao.Text, "MFE");
            iniFile.Write("ContribUrl", mfeContribUrl.Text, "MFE");
            iniFile.Write("ContribLogin", mfeContribLogin.Text, "MFE");

            globalMfeContribCnpj = mfeContribCnpj.Text;
            globalMfeContribRazao = mfeContribRazao.Text;
            globalMfeContribUrl = mfeContribUrl.Text;
            globalMfeContribLogin = mfeContribLogin.Text;

            string message = "Configurações do Contribuinte salvas com sucesso!";
            string titulo = "Aviso";
            MessageBox.Show(message, titulo);
        }

        private void mfeImpressaoSaveButton_Click(object sender, EventArgs e)
        {
            iniFile = new IniFile(PATH_EXE + "\\MFE.ini");
            // The printer, COM port and QR-code option are saved as their displayed text, whatever
            // kind of control holds them.
            iniFile.Write("Impressora", mfeImpressora.Text, "MFE");
            iniFile.Write("ImpressoraCom", mfeImpressoraCom.Text, "MFE");
            iniFile.Write("ImprimeQrcode", mfeImprimeQrcode.Text, "MFE");

            globalMfeImpressora = mfeImpressora.Text;
            globalMfeImpressoraCom = mfeImpressoraCom.Text;
            globalMfeImprimeQrcode = mfeImprimeQrcode.Text;

            string message = "Configurações de Impressão salvas com sucesso!";
            string titulo = "Aviso";
            MessageBox.Show(message, titulo);
        }

        private void mfeIntegradorSaveButton_Click(object sender, EventArgs e)
        {
            iniFile = new IniFile(PATH_EXE + "\\MFE.ini");
            // The two folder paths and the executable path are stored as typed. An empty value is
            // written as it stands and later reaches Process.Start in mfeIntegradorIniciar_Click.
            iniFile.Write("CaminhoIntegrador", mfeCaminhoIntegrador.Text, "MFE");
            iniFile.Write("CaminhoIntegradorO", mfeCaminhoIntegradorO.Text, "MFE");
            iniFile.Write("CaminhoIntegradorExe", mfeCaminhoIntegradorExe.Text, "MFE");

            globalMfeCaminhoIntegrador = mfeCaminhoIntegrador.Text;
            globalMfeCaminhoIntegradorO = mfeCaminhoIntegradorO.Text;
            globalMfeCaminhoIntegradorExe = mfeCaminhoIntegradorExe.Text;

            string message = "Configurações de Integrador salvas com sucesso!";
            string titulo = "Aviso";
            MessageBox.Show(message, titulo);
        }

        public void mfeDisableButtons()
        {
            // Acts only while globalMfeEnabled is true. It disables the mfeEnabled control itself
            // and the action buttons, but leaves the save buttons and configuration fields as they
            // are.
            if (globalMfeEnabled)
            {
                mfeEnabled.Enabled = false;
                mfeConsultaSAT.Enabled = false;
                mfeStatusOperacional.Enabled = false;
                mfeTesteFimafim.Enabled = false;
                mfeExtrairLogs.Enabled = false;
                mfeInicializar.Enabled = false;
            }
        }

        private void mfeIntegradorIniciar_Click(object sender, EventArgs e)
        {
            try
            {
                // Starts whatever path was last saved. An empty, missing or unlaunchable path
                // throws, and the catch shows the exception message instead of letting it escape.
                Process.Start(globalMfeCaminhoIntegradorExe);
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message, "Aviso");
            }
        }

        private void satSaveButton_Click(object sender, EventArgs e)
        {
            // Same pattern as the MFE save, using SAT.ini and section SAT. The brand and DLL
            // version values are saved as their displayed text.
            iniFile = new IniFile(PATH_EXE + "\\SAT.ini");
            iniFile.Write("CodigoAtivacao", satCodigoAtivacao.Text, "SAT");
            iniFile.Write("CnpjSh", satCnpjSh.Text, "SAT");
            iniFile.Write("AssinaturaSh", satAssinaturaSh.Text ?? "", "SAT");
            iniFile.Write("Marca", satMarca.Text ?? "", "SAT");
            iniFile.Write("VersaoDll", satVersaoDll.Text ?? "", "SAT");

            globalSatCodigoAtivacao = satCodigoAtivacao.Text;
            globalSatCnpjSh = satCnpjSh.Text;
            globalSatAssinaturaSh = satAssinaturaSh.Text;
            globalSatMarca = satMarca.Text;
            globalSatVersaoDll = satVersaoDll.Text;

            string message = "Configurações do SAT salvas com sucesso!";
            string titulo = "Aviso";
            MessageBox.Show(message, titulo);
        }

        private void satContribSaveButton_Click(object sender, EventArgs e)
        {
            iniFile = new IniFile(PATH_EXE + "\\SAT.ini");
            // Writes the four contributor fields first and only then updates the matching globals.
            iniFile.Write("ContribCnpj", satContribCnpj.Text, "SAT");
            iniFile.Write("ContribRazao", satContribRazao.Text, "SAT");
            iniFile.Write("ContribUrl", satContribUrl.Text, "SAT");
            iniFile.Write("ContribLogin", satContribLogin.Text, "SAT");

            globalSatContribCnpj = satContribCnpj.Text;
            globalSatContribRazao = satContribRazao.Text;
            globalSatContribUrl = satContribUrl.Text;
            globalSatContribLogin = satContribLogin.Text;

            string message = "Configurações do Contribuinte salvas com sucesso!";
            string titulo = "Aviso";
            MessageBox.Show(message, titulo);
        }

        private void satImpressaoSaveButton_Click(object sender, EventArgs e)
        {
            iniFile = new IniFile(PATH_EXE + "\\SAT.ini");
            // Only the printer and port are stored for SAT. There is no QR-code option here,
            // unlike the MFE printing group.
            iniFile.Write("Impressora", satImpressora.Text, "SAT");
            iniFile.Write("ImpressoraCom", satImpressoraCom.Text, "SAT");

            globalSatImpressora = satImpressora.Text;
            globalSatImpressoraCom = satImpressoraCom.Text;

            string message = "Configurações de Impressão salvas com sucesso!";
            string titulo = "Aviso";
            MessageBox.Show(message, titulo);
        }

        private void satVersaoDll_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void satConsultaSAT_Click(object sender, EventArgs e)
        {
            // Runs only while globalSatEnabled is true and creates a new BemaSAT64 on each click,
            // mirroring the MFE query handler.
            if (globalSatEnabled)
            {
                BemaSAT64 bemaSAT64 = new BemaSAT64();
                bemaSAT64._ConsultarSAT();
            }
        }

        private void mfeImprimeQrcode_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void verificaAtualizacao()
        {
            string softwareUrl = "";
            Version appversion = null;
            string about = "";
            // The update manifest is read from this fixed address; there is no local file or
            // setting to override it.
            string url = "https://updates.example/update.xml";

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(url);
                // Prohibit makes the reader throw if the manifest contains a DTD. That exception
                // lands in the catch below, which ends the check.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.MoveToContent();
                string elementName = "";

                // Only the root element's name is checked. After that, every descendant is read,
                // so a version, url or about element at any depth is picked up, and the last one
                // seen wins.
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "appinfo")
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Remembers the most recent start-tag name so that the text node that
                            // follows can be matched to it. Text under any other name is ignored.
                            elementName = reader.Name;
                        }
                        else
                        {
                            if (reader.NodeType == XmlNodeType.Text && reader.HasValue)
                            {
                                switch (elementName)
                                {
                                    case "version":
                                        // A manifest value of "1.2.0" becomes Version 1.2.0 with
                                        // Revision -1. A string that is not a valid version throws
                                        // here, which also ends the check through the catch.
                                        appversion = new Version(reader.Value);
                                        break;
                                    case "url":
                                        softwareUrl = reader.Value;
                                        break;
                                    case "about":
                                        about = reader.Value;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // The update check is optional: a failure ends the check, not the program.
                MessageBox.Show(exp.Message);
                return;
            }
            finally
            {
                // Runs even when the catch returns early, so the reader is closed on every path
                // out of the try block.
                if (reader != null) reader.Close();
            }

            Version applicationversion = Assembly.GetExecutingAssembly().GetName().Version;
            // If the root was not appinfo or the manifest had no version, appversion is null.
            // Version.CompareTo returns a positive value for null, so no update is offered.
            if (applicationversion.CompareTo(appversion) < 0)
            {
                // The question text is appended right after the about text with no line break, so
                // it appears on the same line as the last line of the news.
                string softwareInfo = string.Format("Nova versão disponível\nSua versão: {0}\nVersão mais recente: {1}\nNovidades: {2}", applicationversion, appversion, about);
                // With YesNo buttons only Yes gets past this test, and any other result leaves the
                // method without doing anything.
                if (DialogResult.No != MessageBox.Show(softwareInfo + "Gostaria de atualizar agora?", "Atualização disponível", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                {
                    try
                    {
                        Uri downloadUri;
                        // Only an absolute https URL is opened. Any other value, including an
                        // empty url element, is skipped silently, and any exception from
                        // Process.Start is swallowed by the empty catch.
                        if (Uri.TryCreate(softwareUrl, UriKind.Absolute, out downloadUri)
                            && downloadUri.Scheme == Uri.UriSchemeHttps)
                        {
                            Process.Start(downloadUri.AbsoluteUri);
                        }
                    }
                    catch {  }
                }
                else
                {

                }
            }
            else
            {

            }
        }

        /// <summary>
        /// Disposes the designer's components container before the base Form runs its own cleanup.
        /// A false disposing flag skips the container and goes straight to the base call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
