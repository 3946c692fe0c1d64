/*
 * Main window of the tool. On load it fills printer and serial-port lists, shows today's log, and
 * restores the ImpEtiq, MFE and SAT settings from three ini files into both the controls and
 * public global fields. For ImpEtiq, a System.Timers.Timer tick scans a read folder for files of
 * one extension. Each file is either moved to a shared folder, or archived per printer and day and
 * sent as raw text to the printer. Save buttons and check boxes write values back to the ini files
 * and refresh the globals, which the tick reads again on every pass. A FileSystemWatcher appends
 * new log lines to the list box, and minimizing hides the window behind a tray icon.
 */
#region Imports
using System;


using System.Drawing;

using System.IO;

using System.Linq;

using System.Reflection;



using System.Windows.Forms;

using System.Timers;

using System.Diagnostics;

using System.Resources;

using System.Globalization;

using System.Threading;

using System.Drawing.Printing;
#endregion
namespace SelriRex {
	public partial class Inicio : Form {
		/// <summary>
		/// Name of the log file the form shows and clears, set in Inicio_Load to the executing
		/// assembly's name plus ".log". It is also used as the watcher's filter.
		/// </summary>
		private string logPathFile;

		#region Variables
		/// <summary>
		/// Drives the ImpEtiq polling. No SynchronizingObject is set here, so its Elapsed handler
		/// runs on a thread-pool thread, and ticks can overlap when one pass takes longer than the
		/// interval.
		/// </summary>
		public System.Timers.Timer timer = new System.Timers.Timer();

		/// <summary>
		/// True while ImpEtiq polling runs. StartStopIntervalControl flips it and uses it to choose
		/// between start and stop, and to skip the read-folder check when stopping.
		/// </summary>
		public bool isStarted = false;
		/// <summary>
		/// The global fields hold the last loaded or saved ImpEtiq settings; OnTimedEvent reads
		/// these, not the text boxes, on every tick. An empty string means the setting was never
		/// given.
		/// </summary>
		public string globalDiretorio = "";

		public string globalDiretorioDestino = "";

		public string globalImpressora = "";

		public string globalExtensao = "";

		/// <summary>
		/// Interval in milliseconds, kept as text. It is parsed with int.Parse when polling starts,
		/// so non-numeric text throws there.
		/// </summary>
		public string globalIntervalo = "";

		/// <summary>
		/// Compared with "Sim" on each printed file; any other value, including empty, skips the
		/// drawer command.
		/// </summary>
		public string globalGaveta = "";

		public bool globalAutoStart = false;

		public bool globalAutoStartWindows = false;
		/// <summary>
		/// Base of the log file name.
		/// </summary>
		string EXE = Assembly.GetExecutingAssembly().GetName().Name;
		/// <summary>
		/// Folder of the entry assembly; all three ini files are read from and written to this
		/// folder.
		/// </summary>
		string PATH_EXE = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
		/// <summary>
		/// Log root; each day's log sits in a subfolder named yyyyMMdd under it.
		/// </summary>
		string PATH_LOGS = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\Logs";
		/// <summary>
		/// Reassigned to the ImpEtiq, MFE or SAT ini file right before each use, so whatever it
		/// held earlier never matters.
		/// </summary>
		IniFile iniFile = null;
		private Log logger = new Log();
		private Auxiliares aux = new Auxiliares();
		private Mfe mfeClient = new Mfe();
		private MfeTimer mfeTimer = new MfeTimer();
		private VfpeTimer vfpeTimer = new VfpeTimer();
		private MfeFiles mfeFiles = new MfeFiles();
		private System.ComponentModel.IContainer components = null;
		private SaveFileDialog saveFileDialog1;
		private MenuStrip menuStrip1;
		private ToolStripMenuItem arquivoToolStripMenuItem;
		private ToolStripMenuItem impEtiqToolStripMenuItem;
		private TextBox frmDiretorio;
		private Label label1;
		private Label label2;
		private TextBox frmDiretorioDestino;
		private TextBox frmExtensao;
		private Label label3;
		private Label label4;
		private Label label5;
		private TextBox frmIntervalo;
		private ComboBox frmImpressora;
		private PictureBox pictureBox1;
		private LinkLabel linkSite;
		private LinkLabel linkLabel1;
		private NotifyIcon notifyIcon;
		private TabControl tabControl;
		private TabPage tabPage1;
		private TabPage tabPage2;
		private PictureBox pictureBox2;
		private LinkLabel linkSite2;
		private LinkLabel linkLabel2;
		private ListBox logBox;
		private FileSystemWatcher logWatcher;
		private TabPage tabPage4;
		private TabControl tabsSATMFE;
		private TabPage tabMFE;
		private TableLayoutPanel actionsImpEtiq;
		private Button clearLogButton;
		private Button startButton;
		private Button saveButton;
		private TableLayoutPanel tableLayoutPanel2;
		private CheckBox autoStart;
		private CheckBox autoStartWindows;
		private TableLayoutPanel tableLayoutPanel1;
		private TableLayoutPanel tableLayoutPanel3;
		private CheckBox mfeEnabled;
		private Label label6;
		private Label label7;
		private Label label8;
		private TextBox mfeCodigoAtivacao;
		private TextBox mfeAssinaturaSh;
		private TextBox mfeCaminhoDll;
		private TableLayoutPanel tableLayoutPanel4;
		private Button mfeSearchDll;
		private OpenFileDialog openFileDialogDll;
		private TabPage tabDados;
		private Label label9;
		private TableLayoutPanel tableLayoutPanel5;
		private Button mfeInicializar;
		private Button mfeStatusOperacional;
		private Button mfeConsultaSAT;
		private Button mfeSaveButton;
		private TextBox mfeCnpjSh;
		private TableLayoutPanel tableLayoutPanel6;
		private TableLayoutPanel tableLayoutPanel7;
		private Label label11;
		private Label label13;
		private Label label14;
		private TextBox mfeContribUrl;
		private TextBox mfeContribRazao;
		private TextBox mfeContribCnpj;
		private Button mfeTesteFimafim;
		private Button mfeAssociarAssinatura;
		private TextBox mfeContribLogin;
		private Label label15;
		private Button mfeContribSaveButton;
		private Button mfeExtrairLogs;
		private TabPage tabImpressao;
		private TableLayoutPanel tableLayoutPanel8;
		private ComboBox mfeImpressora;
		private Label label12;
		private Button mfeImpressaoSaveButton;
		private OpenFileDialog openFileDialogTeste;
		private TabPage tabIntegrador;
		private TableLayoutPanel tableLayoutPanel9;
		private Label label16;
		private Button mfeIntegradorSaveButton;
		private TableLayoutPanel tableLayoutPanel10;
		private Button mfeIntegradorSearch;
		private TextBox mfeCaminhoIntegrador;
		private FolderBrowserDialog folderBrowserIntegrador;
		private TableLayoutPanel tableLayoutPanel11;
		private Button mfeIntegradorSearchO;
		private TextBox mfeCaminhoIntegradorO;
		private Label label17;
		private FolderBrowserDialog folderBrowserIntegradorO;
		private ToolStripMenuItem salvarToolStripMenuItem;
		private TableLayoutPanel tableLayoutPanel12;
		private Button mfeIntegradorSearchExe;
		private TextBox mfeCaminhoIntegradorExe;
		private Label label10;
		private OpenFileDialog openFileIntegradorExe;
		private TableLayoutPanel tableLayoutPanel13;
		public Button mfeIntegradorIniciar;
		private CheckBox mfeDebug;
		private TableLayoutPanel tableLayoutPanel14;
		private ComboBox mfeImpressoraCom;
		private Label label18;
		private TabPage tabPage3;
		private TabControl tabControl1;
		private TabPage tabPage5;
		private TabPage tabPage6;
		private TabPage tabPage7;
		private TableLayoutPanel tableLayoutPanel15;
		private Button satImpressaoSaveButton;
		private ComboBox satImpressoraCom;
		private ComboBox satImpressora;
		private Label label20;
		private Label label19;
		private TableLayoutPanel tableLayoutPanel16;
		private Button satContribSaveButton;
		private TextBox satContribLogin;
		private Label label24;
		private TextBox satContribUrl;
		private Label label23;
		private TextBox satContribRazao;
		private Label label22;
		private TextBox satContribCnpj;
		private Label label21;
		private TableLayoutPanel tableLayoutPanel17;
		private TableLayoutPanel tableLayoutPanel18;
		private CheckBox satDebug;
		private CheckBox satEnabled;
		private TableLayoutPanel tableLayoutPanel19;
		private Button satExtrairLogs;
		private Button satAssociarAssinatura;
		private Button satTesteFimafim;
		private Button satInicializar;
		private Button satStatusOperacional;
		private Button satConsultaSAT;
		private Button satSaveButton;
		private TextBox satAssinaturaSh;
		private Label label27;
		private TextBox satCnpjSh;
		private Label label26;
		private TextBox satCodigoAtivacao;
		private Label label25;
		private Label label28;
		private TableLayoutPanel tableLayoutPanel20;
		private ComboBox satMarca;
		private ComboBox satVersaoDll;
		private Label label29;
		private Button mfeAtivarSAT;
		private ComboBox mfeImprimeQrcode;
		private Label label30;
		private TabPage tabTools;
		private TableLayoutPanel tableLayoutPanel21;
		private TableLayoutPanel tableLayoutPanel22;
		private Button mfeConsultaSessaoBtn;
		private TextBox mfeConsultaSessaoCampo;
		private Label label31;
		private TextBox mfeDiretorioLeitura;
		private Label label32;
		private Label label33;
		private ComboBox frmGaveta;
		#endregion

		public Inicio() {
			InitializeComponent();
		}

		/// <summary>
		/// On close, this sets the MFE status to 0 and calls the integrator tick handler of
		/// vfpeTimer once, directly, with null sender and arguments. It then writes the closing
		/// line to the log.
		/// </summary>
		private void Inicio_FormClosed(object sender, FormClosedEventArgs e) {
			mfeClient.changeStatusMFE(0);
			vfpeTimer.OnTimedEventIntegrador(null, null);
			logger.Write("SelriRex encerrado");
		}

		/// <summary>
		/// Order matters here: the ImpEtiq globals are filled before AutoStart is read, because
		/// StartStopIntervalControl validates those globals and would refuse to start while they
		/// are still empty.
		/// </summary>
		private void Inicio_Load(object sender, EventArgs e) {
			string methodName = "iniciaSelrirex";
			// Formatted with the en-US culture, so the day-folder name uses Gregorian digits
			// whatever the machine's culture is.
			string data = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
			logger.Write("SelriRex inicializado");
			logger.WriteSession("000000", "START", methodName);
			logPathFile = EXE + ".log";
			// The watcher is pointed at the dated folder of the day the form loaded. It is not
			// moved when the date changes. The platform's separators, since a watcher given backslashes
			// raises no event under Mono.
			logWatcher.Path = (PATH_LOGS + "\\" + data).Replace('\\', Path.DirectorySeparatorChar);
			logWatcher.Filter = logPathFile;
			// The printer and port lists go into the combo boxes of all three areas before the
			// saved values are written into their Text.
			aux.GetImpressoras();
			aux.GetPorts();

			if (aux.impressorasLoaded) {
				foreach (string impressora in aux.impressoras) {
					frmImpressora.Items.Add(impressora);
					mfeImpressora.Items.Add(impressora);
					satImpressora.Items.Add(impressora);
				}
			}

			if (aux.portsLoaded) {
				foreach (string port in aux.ports) {
					mfeImpressoraCom.Items.Add(port);
					satImpressoraCom.Items.Add(port);
				}
			}

			// The list box starts with the whole of today's log file; lines added later arrive
			// through LogWatcher_Changed.
			logBox.Items.Clear();

			// A missing file for today is created with a single header line, so the StreamReader
			// below does not throw FileNotFoundException.
			if (!File.Exists(PATH_LOGS + "\\" + data + "\\SelriRex.log")) {
				using (StreamWriter sw = File.CreateText(PATH_LOGS + "\\" + data + "\\SelriRex.log")) {
					string arqLog = "[Log]: " + DateTime.Now.ToShortDateString()

					+ " " + DateTime.Now.ToLongTimeString()

					+ " - Arquivo de log criado com sucesso";

					sw.WriteLine(arqLog);
					sw.Close();
				}
			}

			// Each line of the file becomes one list box item, in file order.
			using (StreamReader sr = new StreamReader(PATH_LOGS + "\\" + data + "\\SelriRex.log")) {
				string text;
				while ((text = sr.ReadLine()) != null) {
					logBox.Items.Add(text);
				}
			}

			#region ImpEtiq
			// Each setting overwrites its control and global only when the ini value is non-empty.
			// Otherwise both keep their initial values.
			iniFile = new IniFile(PATH_EXE + @"\ImpEtiq.ini");
			string retornoDiretorio = iniFile.Read("Diretorio", "ImpEtiq");

			string retornoDiretorioDestino = iniFile.Read("DiretorioDestino", "ImpEtiq");

			string retornoImpressora = iniFile.Read("Impressora", "ImpEtiq");

			string retornoExtensao = iniFile.Read("Extensao", "ImpEtiq");

			string retornoIntervalo = iniFile.Read("Intervalo", "ImpEtiq");

			string retornoGaveta = iniFile.Read("Gaveta", "ImpEtiq");

			if (retornoDiretorio != "") {
				frmDiretorio.Text = retornoDiretorio;
				globalDiretorio = retornoDiretorio;
			}

			if (retornoDiretorioDestino != "") {
				frmDiretorioDestino.Text = retornoDiretorioDestino;
				globalDiretorioDestino = retornoDiretorioDestino;
			}

			if (retornoImpressora != "") {
				frmImpressora.Text = retornoImpressora;
				globalImpressora = retornoImpressora;
			}

			if (retornoExtensao != "") {
				frmExtensao.Text = retornoExtensao;
				globalExtensao = retornoExtensao;
			}

			if (retornoIntervalo != "") {
				frmIntervalo.Text = retornoIntervalo;
				globalIntervalo = retornoIntervalo;
			}

			if (retornoGaveta != "") {
				frmGaveta.Text = retornoGaveta;
				globalGaveta = retornoGaveta;
			}

			#region AutoStart
			string retornoAutoStart = iniFile.Read("AutoStart", "ImpEtiq");
			if (retornoAutoStart != "") {
				// bool.Parse accepts "True" or "False" in any letter case, which is what
				// bool.ToString writes in the check handlers. Any other text throws
				// FormatException and stops the rest of the load.
				bool boolVal = bool.Parse(retornoAutoStart);
				autoStart.Checked = boolVal;
				globalAutoStart = boolVal;
				if (boolVal) {
					// A saved true starts polling right away, with a null sender. If a validation
					// check fails, its message box appears and polling stays off.
					StartStopIntervalControl(null, EventArgs.Empty);
				}
			}
			else {
				// A missing or empty AutoStart key counts as false.
				bool boolVal = false;
				autoStart.Checked = boolVal;
				globalAutoStart = boolVal;
			}
			#endregion
			#region AutoStartWindows
			string retornoAutoStartWindows = iniFile.Read("AutoStartWindows", "ImpEtiq");
			if (retornoAutoStartWindows != "") {
				bool boolVal = bool.Parse(retornoAutoStartWindows);
				autoStartWindows.Checked = boolVal;
				globalAutoStartWindows = boolVal;
			}
			else {
				bool boolVal = false;
				autoStartWindows.Checked = boolVal;
				globalAutoStartWindows = boolVal;
			}
			#endregion
			#endregion

			#region MFE
			// The MFE file is read with the same rule: a non-empty value fills both the control
			// and the matching global.
			iniFile = new IniFile(PATH_EXE + @"\MFE.ini");
			string retornoMfeCodigoAtivacao = iniFile.Read("CodigoAtivacao", "MFE");

			string retornoMfeCnpjSh = iniFile.Read("CnpjSh", "MFE");

			string retornoMfeAssinaturaSh = iniFile.Read("AssinaturaSh", "MFE");

			string retornoMfeCaminhoDll = iniFile.Read("CaminhoDll", "MFE");

			string retornoMfeDiretorioLeitura = iniFile.Read("DiretorioLeitura", "MFE");

			string retornoMfeEnabled = iniFile.Read("Enabled", "MFE");

			string retornoMfeDebug = iniFile.Read("Debug", "MFE");

			if (retornoMfeCodigoAtivacao != "") {
				mfeCodigoAtivacao.Text = retornoMfeCodigoAtivacao;
				globalMfeCodigoAtivacao = retornoMfeCodigoAtivacao;
			}

			if (retornoMfeCnpjSh != "") {
				mfeCnpjSh.Text = retornoMfeCnpjSh;
				globalMfeCnpjSh = retornoMfeCnpjSh;
			}

			if (retornoMfeAssinaturaSh != "") {
				mfeAssinaturaSh.Text = retornoMfeAssinaturaSh;
				globalMfeAssinaturaSh = retornoMfeAssinaturaSh;
			}

			if (retornoMfeCaminhoDll != "") {
				mfeCaminhoDll.Text = retornoMfeCaminhoDll;
				globalMfeCaminhoDll = retornoMfeCaminhoDll;
			}

			if (retornoMfeDiretorioLeitura != "") {
				mfeDiretorioLeitura.Text = retornoMfeDiretorioLeitura;
				globalMfeDiretorioLeitura = retornoMfeDiretorioLeitura;
			}

			// Enabled and Debug use bool.Parse like AutoStart, and an empty value means false.
			if (retornoMfeEnabled != "") {
				bool boolVal = bool.Parse(retornoMfeEnabled);
				mfeEnabled.Checked = boolVal;
				globalMfeEnabled = boolVal;
			}
			else {
				bool boolVal = false;
				mfeEnabled.Checked = boolVal;
				globalMfeEnabled = boolVal;
			}

			if (retornoMfeDebug != "") {
				bool boolVal = bool.Parse(retornoMfeDebug);
				mfeDebug.Checked = boolVal;
				globalMfeDebug = boolVal;
			}
			else {
				bool boolVal = false;
				mfeDebug.Checked = boolVal;
				globalMfeDebug = boolVal;
			}

			string retornoMfeContribCnpj = iniFile.Read("ContribCnpj", "MFE");

			string retornoMfeContribIe = iniFile.Read("ContribIe", "MFE");

			string retornoMfeContribRazao = iniFile.Read("ContribRazao", "MFE");

			string retornoMfeContribUrl = iniFile.Read("ContribUrl", "MFE");

			string retornoMfeContribLogin = iniFile.Read("ContribLogin", "MFE");

			string retornoMfeImpressora = iniFile.Read("Impressora", "MFE");

			string retornoMfeImpressoraCom = iniFile.Read("ImpressoraCom", "MFE");

			string retornoMfeImprimeQrcode = iniFile.Read("ImprimeQrcode", "MFE");

			string retornoMfeCaminhoIntegrador = iniFile.Read("CaminhoIntegrador", "MFE");

			string retornoMfeCaminhoIntegradorO = iniFile.Read("CaminhoIntegradorO", "MFE");

			string retornoMfeCaminhoIntegradorExe = iniFile.Read("CaminhoIntegradorExe", "MFE");

			if (retornoMfeContribCnpj != "") {
				mfeContribCnpj.Text = retornoMfeContribCnpj;
				globalMfeContribCnpj = retornoMfeContribCnpj;
			}

			if (retornoMfeContribRazao != "") {
				mfeContribRazao.Text = retornoMfeContribRazao;
				globalMfeContribRazao = retornoMfeContribRazao;
			}

			if (retornoMfeContribUrl != "") {
				mfeContribUrl.Text = retornoMfeContribUrl;
				globalMfeContribUrl = retornoMfeContribUrl;
			}

			if (retornoMfeContribLogin != "") {
				mfeContribLogin.Text = retornoMfeContribLogin;
				globalMfeContribLogin = retornoMfeContribLogin;
			}

			if (retornoMfeImpressora != "") {
				mfeImpressora.Text = retornoMfeImpressora;
				globalMfeImpressora = retornoMfeImpressora;
			}

			if (retornoMfeImpressoraCom != "") {
				mfeImpressoraCom.Text = retornoMfeImpressoraCom;
				globalMfeImpressoraCom = retornoMfeImpressoraCom;
			}

			if (retornoMfeImprimeQrcode != "") {
				mfeImprimeQrcode.Text = retornoMfeImprimeQrcode;
				globalMfeImprimeQrcode = retornoMfeImprimeQrcode;
			}

			if (retornoMfeCaminhoIntegrador != "") {
				mfeCaminhoIntegrador.Text = retornoMfeCaminhoIntegrador;
				globalMfeCaminhoIntegrador = retornoMfeCaminhoIntegrador;
			}

			if (retornoMfeCaminhoIntegradorO != "") {
				mfeCaminhoIntegradorO.Text = retornoMfeCaminhoIntegradorO;
				globalMfeCaminhoIntegradorO = retornoMfeCaminhoIntegradorO;
			}

			if (retornoMfeCaminhoIntegradorExe != "") {
				mfeCaminhoIntegradorExe.Text = retornoMfeCaminhoIntegradorExe;
				globalMfeCaminhoIntegradorExe = retornoMfeCaminhoIntegradorExe;
			}
			// The MFE fields are first enabled or disabled to match the saved Enabled flag. The
			// MFE timers then start only when that flag is true, each given the button it relates
			// to.
			disableCamposMFE(globalMfeEnabled);
			if (globalMfeEnabled) {
				mfeFiles.StartStopIntervalControl(mfeInicializar);
				mfeTimer.StartStopIntervalControl(mfeInicializar);
				vfpeTimer.StartStopIntervalControl();
				vfpeTimer.StartIntervalIntegrador(mfeIntegradorIniciar);
			}
			#endregion

			#region SAT
			// SAT values are only copied into controls and globals; nothing SAT-related is started
			// here.
			iniFile = new IniFile(PATH_EXE + @"\SAT.ini");
			string retornoSatCodigoAtivacao = iniFile.Read("CodigoAtivacao", "SAT");

			string retornoSatCnpjSh = iniFile.Read("CnpjSh", "SAT");

			string retornoSatAssinaturaSh = iniFile.Read("AssinaturaSh", "SAT");

			string retornoSatMarca = iniFile.Read("Marca", "SAT");

			string retornoSatVersaoDll = iniFile.Read("VersaoDll", "SAT");

			string retornoSatEnabled = iniFile.Read("Enabled", "SAT");

			string retornoSatDebug = iniFile.Read("Debug", "SAT");

			if (retornoSatCodigoAtivacao != "") {
				satCodigoAtivacao.Text = retornoSatCodigoAtivacao;
				globalSatCodigoAtivacao = retornoSatCodigoAtivacao;
			}

			if (retornoSatCnpjSh != "") {
				satCnpjSh.Text = retornoSatCnpjSh;
				globalSatCnpjSh = retornoSatCnpjSh;
			}

			if (retornoSatAssinaturaSh != "") {
				satAssinaturaSh.Text = retornoSatAssinaturaSh;
				globalSatAssinaturaSh = retornoSatAssinaturaSh;
			}

			if (retornoSatMarca != "") {
				satMarca.Text = retornoSatMarca;
				globalSatMarca = retornoSatMarca;
			}

			if (retornoSatVersaoDll != "") {
				satVersaoDll.Text = retornoSatVersaoDll;
				globalSatVersaoDll = retornoSatVersaoDll;
			}

			if (retornoSatEnabled != "") {
				bool boolVal = bool.Parse(retornoSatEnabled);
				satEnabled.Checked = boolVal;
				globalSatEnabled = boolVal;
			}
			else {
				bool boolVal = false;
				satEnabled.Checked = boolVal;
				globalSatEnabled = boolVal;
			}

			if (retornoSatDebug != "") {
				bool boolVal = bool.Parse(retornoSatDebug);
				satDebug.Checked = boolVal;
				globalSatDebug = boolVal;
			}
			else {
				bool boolVal = false;
				satDebug.Checked = boolVal;
				globalSatDebug = boolVal;
			}

			// The contributor and printer settings for SAT follow the same non-empty rule.
			string retornoSatContribCnpj = iniFile.Read("ContribCnpj", "SAT");

			string retornoSatContribRazao = iniFile.Read("ContribRazao", "SAT");

			string retornoSatContribUrl = iniFile.Read("ContribUrl", "SAT");

			string retornoSatContribLogin = iniFile.Read("ContribLogin", "SAT");

			string retornoSatImpressora = iniFile.Read("Impressora", "SAT");

			string retornoSatImpressoraCom = iniFile.Read("ImpressoraCom", "SAT");


			if (retornoSatContribCnpj != "") {
				satContribCnpj.Text = retornoSatContribCnpj;
				globalSatContribCnpj = retornoSatContribCnpj;
			}

			if (retornoSatContribRazao != "") {
				satContribRazao.Text = retornoSatContribRazao;
				globalSatContribRazao = retornoSatContribRazao;
			}

			if (retornoSatContribUrl != "") {
				satContribUrl.Text = retornoSatContribUrl;
				globalSatContribUrl = retornoSatContribUrl;
			}

			if (retornoSatContribLogin != "") {
				satContribLogin.Text = retornoSatContribLogin;
				globalSatContribLogin = retornoSatContribLogin;
			}

			if (retornoSatImpressora != "") {
				satImpressora.Text = retornoSatImpressora;
				globalSatImpressora = retornoSatImpressora;
			}

			if (retornoSatImpressoraCom != "") {
				satImpressoraCom.Text = retornoSatImpressoraCom;
				globalSatImpressoraCom = retornoSatImpressoraCom;
			}
			#endregion
	
		}

		/// <summary>
		/// Minimizing hides the window and its taskbar entry, then shows the tray icon with a
		/// balloon tip given a 1000 ms timeout.
		/// </summary>
		private void Inicio_Resize(object sender, EventArgs e) {
			if (WindowState == FormWindowState.Minimized) {
				Hide();
				notifyIcon.Visible = true;
				notifyIcon.ShowBalloonTip(1000);
			}
		}

		/// <summary>
		/// Reverses Inicio_Resize: the window is shown and restored to normal size, and the tray
		/// icon is hidden again.
		/// </summary>
		private void NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e) {
			Show();
			WindowState = FormWindowState.Normal;
			notifyIcon.Visible = false;
		}

		/// <summary>
		/// Marks linkLabel1 as visited and opens the web address through Process.Start.
		/// </summary>
		private void LinkSite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			linkLabel1.LinkVisited = true;
			System.Diagnostics.Process.Start("http://www.vendor-site.example");
		}

		private void ClearLogClick(object sender, EventArgs e) {
			// This empties today's log file, the one the list box shows, and clears the list box.
			string data = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
			// Emptying the file can raise the watcher's Changed event. ReadLines(...).Last() then
			// throws because there are no lines, and the handler swallows that, so the list box
			// stays empty.
			File.WriteAllText(PATH_LOGS + "\\" + data + "\\" + logPathFile, string.Empty);
			logBox.Items.Clear();
		}

		/// <summary>
		/// Writes the six ImpEtiq fields to ImpEtiq.ini and copies them into the globals. Save is
		/// disabled while polling runs, and the timer interval is set only in StartInterval, so new
		/// values take effect after the next start.
		/// </summary>
		private void SalvarClick(object sender, EventArgs e) {
			iniFile = new IniFile(PATH_EXE + @"\ImpEtiq.ini");
			iniFile.Write("Diretorio", frmDiretorio.Text, "ImpEtiq");
			iniFile.Write("DiretorioDestino", frmDiretorioDestino.Text, "ImpEtiq");
			iniFile.Write("Impressora", frmImpressora.Text, "ImpEtiq");
			iniFile.Write("Extensao", frmExtensao.Text, "ImpEtiq");
			iniFile.Write("Intervalo", frmIntervalo.Text, "ImpEtiq");
			iniFile.Write("Gaveta", frmGaveta.Text, "ImpEtiq");
			globalDiretorio = frmDiretorio.Text;
			globalDiretorioDestino = frmDiretorioDestino.Text;
			globalImpressora = frmImpressora.Text;
			globalExtensao = frmExtensao.Text;
			globalIntervalo = frmIntervalo.Text;
			globalGaveta = frmGaveta.Text;

			string message = "Configurações salvas com sucesso! Lembre-se que após salvar as configurações, você deve iniciar o processo novamente";
			string title = "Aviso";

			MessageBox.Show(message, title);
		}

		/// <summary>
		/// Start/stop toggle, used by the start button and by AutoStart. Checks run in this order:
		/// read folder (start only), printer, extension, then interval of at least 1000 ms. For
		/// example, "500" is rejected, "2000" polls every 2 s, and "abc" makes int.Parse throw into
		/// the catch below.
		/// </summary>
		private void StartStopIntervalControl(object sender, EventArgs e) {
			try {
				string title = "Aviso";
				if (!isStarted && !Directory.Exists(globalDiretorio)) {
					string message = "O diretório de leitura não existe";
					MessageBox.Show(message, title);
					return;
				}
				else if (globalImpressora == "") {
					string message = "Para iniciar você deve informar uma impressora";
					MessageBox.Show(message, title);
					return;
				}
				else if (globalExtensao == "") {
					string message = "Para iniciar você deve informar uma extensão de arquivo para pesquisar";
					MessageBox.Show(message, title);
					return;
				}

				if (globalIntervalo != "") {
					int intervalo = int.Parse(globalIntervalo);
					if (intervalo < 1000) {
						string message = "O tempo de intervalo deve ser maior ou igual a 1000 (1 seg)";
						MessageBox.Show(message, title);
						return;
					}
				}
				else {
					string message = "Para iniciar você deve informar o tempo de intervalo em milisegundos";
					MessageBox.Show(message, title);
					return;
				}

				// This flips the running state. The checks above also run before a stop, all but the
				// read folder's, so a folder that went away does not keep the timer running.
				if (isStarted) {
					isStarted = false;
				}
				else {
					isStarted = true;
				}

				// On start, every ImpEtiq input and the menu item are disabled, so the globals the
				// tick reads cannot be edited or saved mid-run; on stop they are enabled again.
				if (isStarted) {
					startButton.Text = "Parar";
					impEtiqToolStripMenuItem.Enabled = false;
					saveButton.Enabled = false;
					frmDiretorio.Enabled = false;
					frmDiretorioDestino.Enabled = false;
					frmImpressora.Enabled = false;
					frmExtensao.Enabled = false;
					frmIntervalo.Enabled = false;
					frmGaveta.Enabled = false;
					autoStart.Enabled = false;
					autoStartWindows.Enabled = false;
					StartInterval();
				}
				else {
					startButton.Text = "Iniciar";
					impEtiqToolStripMenuItem.Enabled = true;
					saveButton.Enabled = true;
					frmDiretorio.Enabled = true;
					frmDiretorioDestino.Enabled = true;
					frmImpressora.Enabled = true;
					frmExtensao.Enabled = true;
					frmIntervalo.Enabled = true;
					frmGaveta.Enabled = true;
					autoStart.Enabled = true;
					autoStartWindows.Enabled = true;
					StopInterval();
				}
			}
			catch (Exception excp) {
				// Shows the full exception text. An exception thrown before the toggle leaves
				// isStarted unchanged.
				MessageBox.Show(excp.ToString());
			}
		}

		/// <summary>
		/// intervalo &gt; 0 always holds after the checks in StartStopIntervalControl. The handler
		/// is removed before it is added, so each stop and restart leaves a single subscription;
		/// otherwise every restart would add another, and each tick would run the pass several
		/// times.
		/// </summary>
		private void StartInterval() {
			int intervalo = int.Parse(globalIntervalo);
			if (intervalo > 0) {
				startButton.BackColor = Color.Red;
				logger.Write("ImpEtiq inicializado");

				timer.Interval = intervalo;
				timer.AutoReset = true;
				timer.Elapsed -= OnTimedEvent;
				timer.Elapsed += OnTimedEvent;
				timer.Start();
			}
		}

		/// <summary>
		/// Stops further Elapsed events; a pass that is already running finishes on its own thread.
		/// </summary>
		private void StopInterval() {
			startButton.BackColor = Color.Green;
			logger.Write("ImpEtiq parado");
			timer.Stop();
		}

		/// <summary>
		/// One polling pass: each file in the read folder matching "*." plus the extension (for
		/// example "prn" gives "*.prn") is moved to the shared folder, or archived and printed. The
		/// timestamp is taken once per pass, so all files of one pass share the same prefix.
		/// </summary>
		private void OnTimedEvent(Object source, ElapsedEventArgs e) {
			try {
				string[] arquivos = Directory.GetFiles(globalDiretorio, "*." + globalExtensao);
				var timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
				string data = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));

				foreach (string arquivo in arquivos) {
					// Rebuilt from the read folder and the bare file name, joined with a
					// backslash.
					string caminhoLeitura = globalDiretorio + "\\" + Path.GetFileName(arquivo);

					// The text "Compartilhamento de arquivos" in place of a printer name selects
					// plain moving, with no printing.
					if (globalImpressora == "Compartilhamento de arquivos") {
						string machineName = Environment.MachineName;

						// For example, destination D:\out, machine PC1 and file a.prn give
						// D:\out\PC1-a.prn. File.Move throws when that target already exists, so
						// the source then stays in the read folder.
						string caminhoDestino = globalDiretorioDestino + "\\" + machineName + "-" + Path.GetFileName(arquivo);

						// Success is logged only after the move; a failed move is logged as an error and
						// the file stays in the read folder.
						try {
							File.Move(caminhoLeitura, caminhoDestino);
							string message = "Arquivo " +
								Path.GetFileName(arquivo) + " enviado para " +
								globalDiretorioDestino + " com sucesso";
							logger.Write(message);
						}
						catch (Exception exc) {
							Console.WriteLine(exc.ToString());
							logger.Write("ERRO ao enviar arquivo " + Path.GetFileName(arquivo) + " para " + globalDiretorioDestino + ": " + exc.Message);
						}
					}
					else {
						// For example, destination D:\out, printer P1, timestamp T and file a.prn
						// give D:\out\P1\<yyyyMMdd>\T-a.prn.
						string caminhoDestino = globalDiretorioDestino + "\\" + globalImpressora + "\\" + data + "\\"
										+ timestamp + "-"
										+ Path.GetFileName(arquivo);

						try {
							// A missing per-printer day folder is created first, along with any
							// missing parent folders, because File.Move does not create folders.
							if (Directory.Exists(globalDiretorioDestino + "\\" + globalImpressora + "\\" + data)) {
								File.Move(caminhoLeitura, caminhoDestino);
							}
							else {
								Directory.CreateDirectory(globalDiretorioDestino + "\\" + globalImpressora + "\\" + data);
								File.Move(caminhoLeitura, caminhoDestino);
							}

							// The contents are read from the archived copy after the move. If
							// reading or printing fails, the file goes back to the read folder, to
							// be printed on a later tick. Locals, so an overlapping tick cannot
							// swap one file's contents for another's.
							string documentContents;
							try {
								using (FileStream fs = new FileStream(caminhoDestino, FileMode.Open)) {
									using (StreamReader sr = new StreamReader(fs)) {
										documentContents = sr.ReadToEnd();
									}
								}

								// Sends the whole text as one raw job. A false return is turned
								// into an exception so that the move-back in the catch runs.
								if (!RawPrinterHelper.SendStringToPrinter(globalImpressora, documentContents)) {
									throw new IOException("a impressora não aceitou o trabalho");
								}

								if (globalGaveta == "Sim") {
									// Sent as a second raw job, only after the file printed and
									// only when Gaveta is "Sim".
									string comandoGaveta = "\x1Bp" + "\0" + "\n" + "d";
									RawPrinterHelper.SendStringToPrinter(globalImpressora, comandoGaveta);
								}
								string message = "Arquivo " +
									Path.GetFileName(arquivo) + " enviado para " +
									globalImpressora + " com sucesso";
								logger.Write(message);
							}
							catch (Exception exc) {
								Console.WriteLine(exc.ToString());
								logger.Write("ERRO ao enviar arquivo " + Path.GetFileName(arquivo) + " para " + globalImpressora + ": " + exc.Message);
								// Puts the file back under its original name. If this move fails
								// as well, the outer catch only writes to the console and the file
								// stays archived.
								File.Move(caminhoDestino, caminhoLeitura);
							}
						}
						catch (Exception exc) {
							// A failure of the archive move itself reaches only the console, not
							// the log, and the file then remains in the read folder.
							Console.WriteLine(exc.ToString());
						}
					}
				}
			}
			catch (Exception exc) {
				// Errors outside the per-file handling, for example a read folder that no longer
				// exists, open a message box from the timer thread while the timer keeps running.
				MessageBox.Show(exc.ToString(), "Aviso");
			}



		}

		/// <summary>
		/// On each change event, only the last line of today's log is added and then selected, so
		/// the list scrolls to the end. Any exception, such as a locked or empty file, is ignored,
		/// and that line is not shown.
		/// </summary>
		private void LogWatcher_Changed(object sender, FileSystemEventArgs e) {
			string data = DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
			try {
				string lastLine = File.ReadLines(PATH_LOGS + "\\" + data + "\\" + logPathFile).Last();
				logBox.Items.Add(lastLine);
				logBox.SelectedIndex = logBox.Items.Count - 1;
			}
			catch (Exception) {

			}
		}

		/// <summary>
		/// Saves the flag at once, without the Save button; it is read again only by Inicio_Load.
		/// </summary>
		private void autoStart_CheckStateChanged(object sender, EventArgs e) {
			iniFile = new IniFile(PATH_EXE + @"\ImpEtiq.ini");
			iniFile.Write("AutoStart", autoStart.Checked.ToString(), "ImpEtiq");
			globalAutoStart = autoStart.Checked;
		}

		/// <summary>
		/// Registers or unregisters the application for start with Windows through Auxiliares, then
		/// stores the flag in the ini file and the global.
		/// </summary>
		private void autoStartWindows_CheckStateChanged(object sender, EventArgs e) {
			Auxiliares aux = new Auxiliares();
			iniFile = new IniFile(PATH_EXE + @"\ImpEtiq.ini");
			if (autoStartWindows.Checked) {
				aux.AddApplicationToStartup();
			}
			else {
				aux.RemoveApplicationFromStartup();
			}
			iniFile.Write("AutoStartWindows", autoStartWindows.Checked.ToString(), "ImpEtiq");
			globalAutoStartWindows = autoStartWindows.Checked;
		}

		private void tabControl_SelectedIndexChanged(object sender, EventArgs e) {
			string tabName = tabControl.SelectedTab.Name;
		}

		/// <summary>
		/// Stores the MFE Enabled flag and enables or disables the MFE fields to match. This
		/// handler does not start or stop the MFE timers.
		/// </summary>
		private void enableMFE_CheckStateChanged(object sender, EventArgs e) {
			iniFile = new IniFile(PATH_EXE + @"\MFE.ini");
			iniFile.Write("Enabled", mfeEnabled.Checked.ToString(), "MFE");
			globalMfeEnabled = mfeEnabled.Checked;
			disableCamposMFE(mfeEnabled.Checked);
		}

		/// <summary>
		/// Stores only the MFE Debug flag and its global; nothing else changes here.
		/// </summary>
		private void enableDebug_CheckStateChanged(object sender, EventArgs e) {
			iniFile = new IniFile(PATH_EXE + @"\MFE.ini");
			iniFile.Write("Debug", mfeDebug.Checked.ToString(), "MFE");
			globalMfeDebug = mfeDebug.Checked;
		}

		/// <summary>
		/// Does for SAT what enableMFE_CheckStateChanged does for MFE: stores the flag in SAT.ini,
		/// updates the global and toggles the SAT fields.
		/// </summary>
		private void enableSAT_CheckStateChanged(object sender, EventArgs e) {
			iniFile = new IniFile(PATH_EXE + @"\SAT.ini");
			iniFile.Write("Enabled", satEnabled.Checked.ToString(), "SAT");
			globalSatEnabled = satEnabled.Checked;
			disableCamposSAT(satEnabled.Checked);
		}
	}
}
