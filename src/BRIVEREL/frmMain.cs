/*
 * Hosts a Windows Forms front end that drives several machines over a serial Net2 link and takes
 * orders from TCP clients. TCP lines are parsed in OnLineReceived into per-machine IqsQueue
 * entries. The timAblauf timer serves one active machine at a time: it sends the Net2 command that
 * the machine's MpAblaufPhase calls for, then moves on to the next machine through
 * WechsleMaschine. Serial bytes collect in byarInBuffer; fnVerarbeiteInBuffer frames and
 * acknowledges them, and fnPaketVerarbeiten advances the phases. timStatus repaints the status
 * bar, the machine panel and the queue tree, and a licence check at startup chooses between full
 * and time-limited demo operation.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace BRIVEREL
{
    /// <summary>
    /// The form's fields are shared by the UI timers, by the SerialPort DataReceived handler (which
    /// SerialPort raises on a worker thread) and by the LineReceived callbacks of ServerThread
    /// objects. Code on those non-UI paths writes to the log through rtbSeriellLog.Invoke.
    /// </summary>
    public class frmMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// InitializeComponent sets this port to 38400 baud with even parity and wires DataReceived
        /// to spComPort_DataReceived. PortName is set in the constructor from the ComPort setting.
        /// </summary>
        private System.IO.Ports.SerialPort spComPort;
        private System.Windows.Forms.StatusStrip ssStatus;
        private System.Windows.Forms.ToolStripStatusLabel tsslInBuffer;
        /// <summary>
        /// Ticks every 50 ms. Its handler refreshes the labels, the machine panel and, when
        /// flagged, the queue tree.
        /// </summary>
        private System.Windows.Forms.Timer timStatus;
        private System.Windows.Forms.Button btnHide;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numericUpDownMaschine;
        private System.Windows.Forms.NumericUpDown numericUpDownGondel;
        private System.Windows.Forms.Button btnAddCommand;
        private System.Windows.Forms.Button buttonRestore;
        private System.Windows.Forms.RichTextBox richTextBoxMaschinen;
        private System.Windows.Forms.GroupBox groupBoxMaschinen;
        private System.Windows.Forms.GroupBox groupBoxTest;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TreeView treeViewQueue;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.RichTextBox rtbSeriellLog;
        /// <summary>
        /// The Net2 cycle timer. Its interval is left at the Windows Forms default, and it is
        /// enabled only after the COM port has opened.
        /// </summary>
        private System.Windows.Forms.Timer timAblauf;

        private System.Windows.Forms.ToolStripStatusLabel tsslQueue;
        private System.Windows.Forms.ToolStripStatusLabel tsslMachine;
        private System.Windows.Forms.ToolStripStatusLabel tsslSerial;
        private System.Windows.Forms.ToolStripStatusLabel tsslTcp;
        private System.Windows.Forms.CheckBox cbLogScHex;
        private System.Windows.Forms.CheckBox cbLogScAck;
        private System.Windows.Forms.CheckBox cbLogScPrimary;
        private System.Windows.Forms.CheckBox cbLogTcp;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ContextMenu contextMenuTrayIcon;
        private System.Windows.Forms.MenuItem menuItemShowWindow;
        private System.Windows.Forms.MenuItem menuItemHideWindow;
        private System.Windows.Forms.NotifyIcon notifyIconIqs;
        /// <summary>
        /// Set to 1800000 ms, which is 30 minutes. The constructor enables it only in demo mode,
        /// and its tick shuts the program down.
        /// </summary>
        private System.Windows.Forms.Timer timDemo;
        private System.Windows.Forms.Button buttonCopyLog;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.CheckBox checkBoxDauerfeuer; // Deklaration der einzelnen Objekte

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Log calls made from the serial event or TCP paths go through Invoke with this delegate,
        /// so that the RichTextBox is only touched on the UI thread. The delegate is created after
        /// the constructor's own first log calls, which already run on the UI thread.
        /// </summary>
        private frmMain.DelLogToRtb delLogSeriell; // SeriellLog In RTB-Delegate

        /// <summary>
        /// These three statics are read from the settings once, when the type is initialised. The
        /// per-machine arrays below are sized from intIqsNumberOfMachines.
        /// </summary>
        private static int intIqsNumberOfMachines = Properties.Settings.Default.IqsNumberOfMachines; // Anzahl der zulässigen Maschinen
        private static int intNet2AdressePc = Properties.Settings.Default.Net2AdressePc;  // Net2 Adresse von IQS selbst
        private static int intTcpListenerPort = Properties.Settings.Default.TcpListenerPort; // Tcp-Kommunikationsport
        /// <summary>
        /// Receive loop in spComPort_DataReceived stops filling at 1000 bytes, although the array
        /// holds 65535. fnDeleteBytes lowers this count by shifting the buffer left.
        /// </summary>
        private int intInBufferOffset = 0; // Anzahl der Bytes im COM-Empfangspuffer
        private byte[] byarInBuffer = new byte[65535]; // COM-Empfangspuffer

        /// <summary>
        /// Goes into every outgoing command. It moves on only when the awaited machine sends back
        /// an ACK with this number, so an unanswered command is resent with the same number.
        /// </summary>
        private byte bytPaketNummer = 0; // Net2 Paketnummerierung
        /// <summary>
        /// Every per-machine array has length N+1 so that a machine's Net2 address is used directly
        /// as the index. Index 0 is left unused; for example, N = 3 gives indexes 0..3 with
        /// machines at 1..3.
        /// </summary>
        private IqsQueue[] queue = new IqsQueue[intIqsNumberOfMachines + 1]; // Die einzelnen Maschinen-Queues
        /// <summary>
        /// Each entry starts at the enum's zero value, NoConnection. That is why fnAblaufConnect
        /// sends an ID request to every machine on its first turn.
        /// </summary>
        private EnumMaschinenPhase[] MpAblaufPhase = new EnumMaschinenPhase[intIqsNumberOfMachines + 1]; // Status-Variable für Übertragungstatus
        /// <summary>
        /// Stays null until a CMD_ID reply arrives. While it is null, timAblauf runs
        /// fnAblaufConnect; afterwards its first letter picks the flow: P, E or D run
        /// fnAktivAblaufPN, and L or T run fnAktivAblaufLI.
        /// </summary>
        private string[] MpVersion = new string[intIqsNumberOfMachines + 1];  // Die Version der jeweiligen Maschine
        /// <summary>
        /// false means the machine confirmed with payload byte 0 ("OK"), and true means any other
        /// value ("CE"). The mstat command reports this flag.
        /// </summary>
        private bool[] bolLastTransaction = new bool[intIqsNumberOfMachines + 1]; // Confirmationstyp der letzten Übertragung
        private bool UpdateQueueNeeded = true; // Queue-Display update
        /// <summary>
        /// Set by the flow functions or by the ACK timeout. timAblauf then moves AktiveMaschine on
        /// by one and clears this flag in the same tick.
        /// </summary>
        private bool WechsleMaschine = false; // Schalter für das Abfrageübergabe an die nachfolgende Maschine
        /// <summary>
        /// Set by the TCP confirm command. The flag is only used up once the machine reaches
        /// WaitConfirm or GetWaitConfirm, where a confirm packet is sent and the flag is cleared.
        /// </summary>
        private bool[] bolMaschineConfirm = new bool[intIqsNumberOfMachines + 1]; // Confirmschalter der Maschinen
        private int AktiveMaschine = 1; // Aktive Maschine
        /// <summary>
        /// 0 means no ACK is awaited, because machine addresses start at 1. Each send sets this to
        /// the target machine, and a matching ACK or the timeout resets it to 0.
        /// </summary>
        private int AckWaitMaschine = 0; // Um zu sehen, welches Gerät ein ACK gesendet hat.
        private DateTime ZeitLetztesEmpfangenesByte = DateTime.Now;  // Der TimeStamp des letzten empfangenen Bytes für den Timeoutmechanismus
        /// <summary>
        /// Two seconds of silence on the line lets timAblauf retry parsing the leftover bytes and,
        /// if nothing changes, throw them away.
        /// </summary>
        private TimeSpan TimeOutEmpfang = new TimeSpan(0, 0, 0, 2, 0);  // der Timeout-Wert für den letzten empfangenen Byte
        private DateTime ZeitMaschineTimeOut = DateTime.Now;  // Der TimeStamp des letzten Sendevorgangs für den Timeoutmechanismus
        /// <summary>
        /// Two seconds after a send, or after the last change of machine, an outstanding ACK counts
        /// as lost. A pending tstat is also answered with a timeout after this time.
        /// </summary>
        private TimeSpan TimeOutMaschine = new TimeSpan(0, 0, 0, 2, 0); // der Timeout-Wert für den letzten Sendevorgangs
        private Thread listenerThread; // Thread für den Tcp-Listener
        private TcpListener listener = null; // Tcp-Listener selbst
        private ArrayList clientThreads = new System.Collections.ArrayList(); // die parallel bestehenden Client-Threads des Tcp-Listeners

        /// <summary>
        /// Columns 1..7 hold the carrier number reported for each terminal of a lift machine,
        /// filled from CMD_Status. Column 0 is not written, and column 8 is not filled by the
        /// status parsing shown.
        /// </summary>
        private ushort[,] usLiftTraegerstatus = new ushort[intIqsNumberOfMachines + 1, 9]; // Z.B. für den Liftermodus
        private IqsNetzLizenz lizenz; // Deklaration der Lizenzinfo
        /// <summary>
        /// Set just before the demo timer disposes the form, so that FormClosing does not ask the
        /// user to confirm.
        /// </summary>
        private bool bolErzwungenerDispose = false; // Schalter zum Terminieren in der Demolaufzeit
        private bool bAppDispose = false; // Flag, um das Programm nach fehlgeschlagenem Initialisierungsversuch ordnungsgemäß zu beenden

        /// <summary>
        /// A tstat request is held in these fields until timAblauf reaches iTstatMaschine.
        /// bolTstatHolen marks the request as pending, and bolTstatGesendet records that the status
        /// request has gone out.
        /// </summary>
        private bool bolTstatHolen = false; // Holschalter für Trägersatz
        private bool bolTstatGesendet = false; // Sendeschalter für Trägersatz
        private int iTstatNetz = 0; // Zu schaltendes Netz
        private int iTstatMaschine = 0; // Zu schaltende Maschine
        private byte bTstatTerminal = 0;  // Zu schaltendes Terminal
        /// <summary>
        /// Only one tstat can be pending at a time, so a later tstat from any client replaces this
        /// sender and the stored target.
        /// </summary>
        private ServerThread TstatSender;

        /// <summary>
        /// Goes above 1 only when the receive handler is entered again while it is still running.
        /// That can happen when the Mono path in timAblauf calls it directly. Such overlaps are
        /// written to the log in red.
        /// </summary>
        private int iComReceiveCount = 0; // Anzahl gleichzeitig laufender Empfangsereignisse
        private long iDauerfeuer = 0; // Zähler für den Dauerfeuer-Testlauf
        /// <summary>
        /// Rebuilt by updateQueueTreeView from the same lines shown in the tree. The showqueue
        /// command sends it out line by line.
        /// </summary>
        private string[] ActualQueue; // Textdarstellung der Warteschlange

        /// <summary>
        /// Startup order matters here. The licence decides demo mode before anything opens. The
        /// port must open before timAblauf is enabled. The queues must exist before the machine
        /// panel and timStatus read them. A port failure only sets bAppDispose, and frmMain_Load
        /// then disposes the form.
        /// </summary>
        public frmMain()
        {
            InitializeComponent();

            // Unter Mono zeigt ein NumericUpDown mit TextAlign Right keine Zahl, daher dort linksbündig
            if (Type.GetType("Mono.Runtime") != null)
            {
                numericUpDownMaschine.TextAlign = HorizontalAlignment.Left;
                numericUpDownGondel.TextAlign = HorizontalAlignment.Left;
            }

            // The window title begins with the assembly version; the company from the licence is
            // appended further down.
            Text = "IQS" + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // die net-Datei lesen und in interner bzw. in für die Heim-ini formatierte Variable einlesen
            string netfilename = Application.StartupPath + "\\net" + Properties.Settings.Default.IqsNetworkNumber + ".lic";
            // The licence path is the startup folder plus "net", the IqsNetworkNumber setting and
            // ".lic". For example, network 1 gives "net1.lic".
            System.IO.FileInfo licfi = new System.IO.FileInfo(netfilename);
            if (licfi.Exists)
            {
                XmlTextReader reader2 = new XmlTextReader(netfilename);
                XmlSerializer serializer = new XmlSerializer(typeof(IqsNetzLizenz));
                // The XML is deserialised straight into IqsNetzLizenz. A null result ends the
                // constructor at once, so nothing after this point is set up in that case.
                lizenz = (IqsNetzLizenz)serializer.Deserialize(reader2);
                reader2.Close();
                if (lizenz == null)
                {
                    MessageBox.Show("Bad licence file, contact BRIVEREL!", "IQS2", MessageBoxButtons.OK);
                    return;
                }
            }
            else
            {
                // When no file exists, a default licence object goes through the same checks
                // below.
                lizenz = new IqsNetzLizenz();
            }

            // Checksumme berechnen

            string licensestring = lizenz.Firma + lizenz.Stadt + lizenz.Land + lizenz.Netznummer.ToString() + lizenz.AnzahlMaschinen.ToString();

            System.Text.UTF8Encoding encode = new System.Text.UTF8Encoding();
            byte[] bytEncodedstr = encode.GetBytes(licensestring);
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(bytEncodedstr);
            string str = "";
            for (int i = 0; i < result.Length; i++)
            {
                // Each MD5 byte becomes two lowercase hex digits, for example 10 becomes "0a".
                // Sixteen bytes therefore give exactly 32 characters, and the string comparison
                // with LizenzCode below is case-sensitive.
                str = str + Convert.ToString(result[i], 16).PadLeft(2, '0');
            }
            string checksum = str.PadLeft(32, '0');

            // Each failed check only overwrites Firma with "Demoversion". The demo decision
            // further down tests that value, so any one of the three checks is enough to start
            // demo mode.
            if (lizenz.LizenzCode == "")
            {
                MessageBox.Show("No licence file found in settings folder,\nIQS is running in demomode!", "IQS2", MessageBoxButtons.OK);
                lizenz.Firma = "Demoversion";
            }
            else if (lizenz.LizenzCode != checksum)
            {
                MessageBox.Show("Not valid licence file!\nIQS is running in demomode!", "IQS2", MessageBoxButtons.OK);
                lizenz.Firma = "Demoversion";
            }

            // A licence must cover at least as many machines as the IqsNumberOfMachines setting
            // configures. A licence for more machines is accepted.
            if (lizenz.AnzahlMaschinen < Properties.Settings.Default.IqsNumberOfMachines)
            {
                MessageBox.Show("To less <IqsNumberOfMachines> in licence file!\nIQS is running in demomode!", "IQS2", MessageBoxButtons.OK);
                lizenz.Firma = "Demoversion";
            }

            this.Text = Text + " - " + lizenz.Firma;

            // In demo mode, startup blocks for 30 seconds while a countdown window is shown.
            // DoEvents lets that window repaint between one-second sleeps. After that, timDemo
            // allows 30 minutes of running.
            if (lizenz.Firma == "Demoversion")
            {
                Demoinfo demoinfo = new Demoinfo();
                demoinfo.Show();
                for (int i = 30; i >= 1; i--)
                {
                    demoinfo.lblZeit.Text = "Wait " + i.ToString() + " seconds";
                    Application.DoEvents();
                    Thread.Sleep(1000);
                }
                demoinfo.Dispose();
                timDemo.Enabled = true;
            }

            fnLogToRtbSeriell("IQS Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " - " + lizenz.Firma, Color.Black);

            // Com-Port öffnen		
            spComPort.PortName = Properties.Settings.Default.ComPort;
            // If the port fails to open, timAblauf stays off and no Net2 traffic is sent. The
            // constructor still goes on to build the queues and the TCP listener, and the form is
            // disposed later in Load.
            try
            {
                // Und versuchen, den seriellen Port zu öffnen	
                spComPort.Open();
                fnLogToRtbSeriell("COM: Port '" + Properties.Settings.Default.ComPort + "' is now open", Color.Green);
                timAblauf.Enabled = true;
            }
            catch
            {
                // Es konnte kein COM-Port geöffnet werden, d.h. dieser ist nicht verfügbar, kein Administratorrechte vorhanden, in Benutzung, ...

                fnLogToRtbSeriell("COM: ! Failed to open Port '" + Properties.Settings.Default.ComPort + "' !", Color.Red);
                MessageBox.Show("ERROR! Failed to open Port " + Properties.Settings.Default.ComPort + "! Please check if the IQS or another Application already runs on this Port. Otherwise check if the Port is available. IQS will be closed.", "Error opening Port " + Properties.Settings.Default.ComPort);
                // The form cannot be disposed from inside its own constructor, so only this flag
                // is set here.
                bAppDispose = true; // Dispose wird innerhalb von Form_Load() aufgerufen (s.u.)
            }

            // SeriellLog In RTB	
            delLogSeriell = new DelLogToRtb(fnLogToRtbSeriell);

            // Die Warteschlangen für die Maschinenaufträge werden erstellt

            for (int i = 1; i <= Properties.Settings.Default.IqsNumberOfMachines; i++)
            {
                // Queues exist only for indexes 1..N; queue[0] stays null.
                queue[i] = new IqsQueue();
            }

            // Maschinenarray bauen

            richTextBoxMaschinen.Clear();

            // Each machine gets a fixed 55-character slot with the phase at column 29.
            // updateMaschinen later replaces slot i at offset (i-1)*55, so machine 3, for example,
            // starts at 110.
            for (int i = 1; i <= Properties.Settings.Default.IqsNumberOfMachines; i++)
            {
                string strMaschine = "";
                strMaschine = strMaschine + "m:" + i.ToString();
                strMaschine = strMaschine.PadRight(29, ' ') + "p:" + MpAblaufPhase[i]; // Maschine:n p:Phase
                strMaschine = strMaschine.PadRight(55, ' ');
                richTextBoxMaschinen.AppendText(strMaschine);
            }

            // Start Tcp-Listener
            TcpListenerStart();

            // Started last, because its tick reads queue[AktiveMaschine] and every other queue.
            timStatus.Enabled = true;
        }

        /// <summary>
        /// The TCP listener and its client threads are stopped before the components are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            TcpListenerStop();

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.spComPort = new System.IO.Ports.SerialPort(this.components);
            this.ssStatus = new System.Windows.Forms.StatusStrip();
            this.tsslSerial = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslInBuffer = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslTcp = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslQueue = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslMachine = new System.Windows.Forms.ToolStripStatusLabel();
            this.timStatus = new System.Windows.Forms.Timer(this.components);
            this.btnHide = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.numericUpDownMaschine = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownGondel = new System.Windows.Forms.NumericUpDown();
            this.btnAddCommand = new System.Windows.Forms.Button();
            this.buttonRestore = new System.Windows.Forms.Button();
            this.richTextBoxMaschinen = new System.Windows.Forms.RichTextBox();
            this.groupBoxMaschinen = new System.Windows.Forms.GroupBox();
            this.groupBoxTest = new System.Windows.Forms.GroupBox();
            this.checkBoxDauerfeuer = new System.Windows.Forms.CheckBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.treeViewQueue = new System.Windows.Forms.TreeView();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.buttonCopyLog = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.cbLogScHex = new System.Windows.Forms.CheckBox();
            this.cbLogScAck = new System.Windows.Forms.CheckBox();
            this.cbLogScPrimary = new System.Windows.Forms.CheckBox();
            this.cbLogTcp = new System.Windows.Forms.CheckBox();
            this.rtbSeriellLog = new System.Windows.Forms.RichTextBox();
            this.timAblauf = new System.Windows.Forms.Timer(this.components);
            this.contextMenuTrayIcon = new System.Windows.Forms.ContextMenu();
            this.menuItemShowWindow = new System.Windows.Forms.MenuItem();
            this.menuItemHideWindow = new System.Windows.Forms.MenuItem();
            this.notifyIconIqs = new System.Windows.Forms.NotifyIcon(this.components);
            this.timDemo = new System.Windows.Forms.Timer(this.components);
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.ssStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaschine)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGondel)).BeginInit();
            this.groupBoxMaschinen.SuspendLayout();
            this.groupBoxTest.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.SuspendLayout();
            // 
            // spComPort
            // 
            this.spComPort.BaudRate = 38400;
            this.spComPort.Parity = System.IO.Ports.Parity.Even;
            this.spComPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.spComPort_DataReceived);
            // 
            // ssStatus
            // 
            this.ssStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsslSerial,
            this.tsslInBuffer,
            this.tsslTcp,
            this.tsslQueue,
            this.tsslMachine});
            this.ssStatus.Location = new System.Drawing.Point(0, 466);
            this.ssStatus.Name = "ssStatus";
            this.ssStatus.Size = new System.Drawing.Size(601, 22);
            this.ssStatus.TabIndex = 1;
            this.ssStatus.Text = "Status";
            // 
            // tsslSerial
            // 
            this.tsslSerial.AutoSize = false;
            this.tsslSerial.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.tsslSerial.Name = "tsslSerial";
            this.tsslSerial.Size = new System.Drawing.Size(90, 17);
            this.tsslSerial.Text = "Serial";
            // 
            // tsslInBuffer
            // 
            this.tsslInBuffer.AutoSize = false;
            this.tsslInBuffer.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.tsslInBuffer.Name = "tsslInBuffer";
            this.tsslInBuffer.Size = new System.Drawing.Size(90, 17);
            this.tsslInBuffer.Text = "Buffer";
            // 
            // tsslTcp
            // 
            this.tsslTcp.AutoSize = false;
            this.tsslTcp.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.tsslTcp.Name = "tsslTcp";
            this.tsslTcp.Size = new System.Drawing.Size(90, 17);
            this.tsslTcp.Text = "Tcp";
            // 
            // tsslQueue
            // 
            this.tsslQueue.AutoSize = false;
            this.tsslQueue.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.tsslQueue.Name = "tsslQueue";
            this.tsslQueue.Size = new System.Drawing.Size(90, 17);
            this.tsslQueue.Text = "Queue";
            // 
            // tsslMachine
            // 
            this.tsslMachine.AutoSize = false;
            this.tsslMachine.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.tsslMachine.Name = "tsslMachine";
            this.tsslMachine.Size = new System.Drawing.Size(90, 17);
            this.tsslMachine.Text = "Machine";

            // 
            // timStatus
            // 
            this.timStatus.Interval = 50;
            this.timStatus.Tick += new System.EventHandler(this.timStatus_Tick);
            // 
            // btnHide
            // 
            this.btnHide.Location = new System.Drawing.Point(371, 10);
            this.btnHide.Name = "btnHide";
            this.btnHide.Size = new System.Drawing.Size(92, 23);
            this.btnHide.TabIndex = 27;
            this.btnHide.Text = "Hide to Tray";
            this.btnHide.Click += new System.EventHandler(this.btnHide_Click);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(54, 23);
            this.label2.TabIndex = 21;
            this.label2.Text = "Machine";
            this.label2.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 42);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(54, 23);
            this.label1.TabIndex = 20;
            this.label1.Text = "Carrier";
            this.label1.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // numericUpDownMaschine
            // 
            this.numericUpDownMaschine.Location = new System.Drawing.Point(60, 20);
            this.numericUpDownMaschine.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownMaschine.Name = "numericUpDownMaschine";
            this.numericUpDownMaschine.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownMaschine.TabIndex = 4;
            this.numericUpDownMaschine.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownMaschine.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // numericUpDownGondel
            // 
            this.numericUpDownGondel.Location = new System.Drawing.Point(60, 46);
            this.numericUpDownGondel.Maximum = new decimal(new int[] {
            16999,
            0,
            0,
            0});
            this.numericUpDownGondel.Name = "numericUpDownGondel";
            this.numericUpDownGondel.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownGondel.TabIndex = 5;
            this.numericUpDownGondel.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownGondel.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // btnAddCommand
            // 
            this.btnAddCommand.Location = new System.Drawing.Point(15, 82);
            this.btnAddCommand.Name = "btnAddCommand";
            this.btnAddCommand.Size = new System.Drawing.Size(92, 23);
            this.btnAddCommand.TabIndex = 6;
            this.btnAddCommand.Text = "Manual Add";
            this.btnAddCommand.Click += new System.EventHandler(this.btnAddCommand_Click);
            // 
            // buttonRestore
            // 
            this.buttonRestore.Location = new System.Drawing.Point(15, 111);
            this.buttonRestore.Name = "buttonRestore";
            this.buttonRestore.Size = new System.Drawing.Size(92, 23);
            this.buttonRestore.TabIndex = 7;
            this.buttonRestore.Text = "Manual Restore";
            this.buttonRestore.Click += new System.EventHandler(this.buttonRestore_Click);
            // 
            // richTextBoxMaschinen
            // 
            this.richTextBoxMaschinen.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBoxMaschinen.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.richTextBoxMaschinen.DetectUrls = false;
            this.richTextBoxMaschinen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxMaschinen.Enabled = false;
            this.richTextBoxMaschinen.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextBoxMaschinen.Location = new System.Drawing.Point(3, 16);
            this.richTextBoxMaschinen.Name = "richTextBoxMaschinen";
            this.richTextBoxMaschinen.ReadOnly = true;
            this.richTextBoxMaschinen.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.richTextBoxMaschinen.Size = new System.Drawing.Size(339, 139);
            this.richTextBoxMaschinen.TabIndex = 0;
            this.richTextBoxMaschinen.Text = "1\n2\n3\n4\n5\n6\n7\n8\n9\n10";
            // 
            // groupBoxMaschinen
            // 
            this.groupBoxMaschinen.Controls.Add(this.richTextBoxMaschinen);
            this.groupBoxMaschinen.Location = new System.Drawing.Point(4, 3);
            this.groupBoxMaschinen.Name = "groupBoxMaschinen";
            this.groupBoxMaschinen.Size = new System.Drawing.Size(345, 158);
            this.groupBoxMaschinen.TabIndex = 30;
            this.groupBoxMaschinen.TabStop = false;
            this.groupBoxMaschinen.Text = "Machines";
            // 
            // groupBoxTest
            // 
            this.groupBoxTest.Controls.Add(this.numericUpDownMaschine);
            this.groupBoxTest.Controls.Add(this.numericUpDownGondel);
            this.groupBoxTest.Controls.Add(this.label2);
            this.groupBoxTest.Controls.Add(this.label1);
            this.groupBoxTest.Controls.Add(this.btnAddCommand);
            this.groupBoxTest.Controls.Add(this.buttonRestore);
            this.groupBoxTest.Location = new System.Drawing.Point(356, 44);
            this.groupBoxTest.Name = "groupBoxTest";
            this.groupBoxTest.Size = new System.Drawing.Size(120, 146);
            this.groupBoxTest.TabIndex = 29;
            this.groupBoxTest.TabStop = false;
            this.groupBoxTest.Text = "Manual Add";
            // 
            // checkBoxDauerfeuer
            // 
            this.checkBoxDauerfeuer.AutoSize = true;
            this.checkBoxDauerfeuer.Location = new System.Drawing.Point(505, 130);
            this.checkBoxDauerfeuer.Name = "checkBoxDauerfeuer";
            this.checkBoxDauerfeuer.Size = new System.Drawing.Size(79, 17);
            this.checkBoxDauerfeuer.TabIndex = 34;
            this.checkBoxDauerfeuer.Text = "Dauerfeuer";
            this.checkBoxDauerfeuer.UseVisualStyleBackColor = true;
            this.checkBoxDauerfeuer.Visible = false;

            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Location = new System.Drawing.Point(0, 176);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(601, 287);
            this.tabControl1.TabIndex = 31;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.treeViewQueue);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(593, 261);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Queue";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // treeViewQueue
            // 
            this.treeViewQueue.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewQueue.Location = new System.Drawing.Point(0, 0);
            this.treeViewQueue.Name = "treeViewQueue";
            this.treeViewQueue.Size = new System.Drawing.Size(593, 261);
            this.treeViewQueue.TabIndex = 0;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.buttonCopyLog);
            this.tabPage2.Controls.Add(this.label3);
            this.tabPage2.Controls.Add(this.cbLogScHex);
            this.tabPage2.Controls.Add(this.cbLogScAck);
            this.tabPage2.Controls.Add(this.cbLogScPrimary);
            this.tabPage2.Controls.Add(this.cbLogTcp);
            this.tabPage2.Controls.Add(this.rtbSeriellLog);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new System.Drawing.Size(593, 261);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Log";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // buttonCopyLog
            // 
            this.buttonCopyLog.Location = new System.Drawing.Point(370, 5);
            this.buttonCopyLog.Name = "buttonCopyLog";
            this.buttonCopyLog.Size = new System.Drawing.Size(89, 23);
            this.buttonCopyLog.TabIndex = 9;
            this.buttonCopyLog.Text = "Copy log";
            this.buttonCopyLog.UseVisualStyleBackColor = true;
            this.buttonCopyLog.Click += new System.EventHandler(this.buttonCopyLog_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(8, 10);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(82, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Showed details:";
            // 
            // cbLogScHex
            // 
            this.cbLogScHex.AutoSize = true;
            this.cbLogScHex.Checked = global::BRIVEREL.Properties.Settings.Default.LogScHex;
            this.cbLogScHex.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::BRIVEREL.Properties.Settings.Default, "LogScHex", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cbLogScHex.Location = new System.Drawing.Point(302, 9);
            this.cbLogScHex.Name = "cbLogScHex";
            this.cbLogScHex.Size = new System.Drawing.Size(62, 17);
            this.cbLogScHex.TabIndex = 7;
            this.cbLogScHex.Text = "SC Hex";
            this.cbLogScHex.UseVisualStyleBackColor = true;
            // 
            // cbLogScAck
            // 
            this.cbLogScAck.AutoSize = true;
            this.cbLogScAck.Checked = global::BRIVEREL.Properties.Settings.Default.LogScAck;
            this.cbLogScAck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbLogScAck.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::BRIVEREL.Properties.Settings.Default, "LogScAck", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cbLogScAck.Location = new System.Drawing.Point(232, 9);
            this.cbLogScAck.Name = "cbLogScAck";
            this.cbLogScAck.Size = new System.Drawing.Size(64, 17);
            this.cbLogScAck.TabIndex = 6;
            this.cbLogScAck.Text = "SC ACK";
            this.cbLogScAck.UseVisualStyleBackColor = true;
            // 
            // cbLogScPrimary
            // 
            this.cbLogScPrimary.AutoSize = true;
            this.cbLogScPrimary.Checked = global::BRIVEREL.Properties.Settings.Default.LogScPrimary;
            this.cbLogScPrimary.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbLogScPrimary.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::BRIVEREL.Properties.Settings.Default, "LogScPrimary", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cbLogScPrimary.Location = new System.Drawing.Point(150, 9);
            this.cbLogScPrimary.Name = "cbLogScPrimary";
            this.cbLogScPrimary.Size = new System.Drawing.Size(76, 17);
            this.cbLogScPrimary.TabIndex = 5;
            this.cbLogScPrimary.Text = "SC primary";
            this.cbLogScPrimary.UseVisualStyleBackColor = true;
            // 
            // cbLogTcp
            // 
            this.cbLogTcp.AutoSize = true;
            this.cbLogTcp.Checked = global::BRIVEREL.Properties.Settings.Default.LogTcp;
            this.cbLogTcp.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::BRIVEREL.Properties.Settings.Default, "LogTcp", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.cbLogTcp.Location = new System.Drawing.Point(97, 9);
            this.cbLogTcp.Name = "cbLogTcp";
            this.cbLogTcp.Size = new System.Drawing.Size(47, 17);
            this.cbLogTcp.TabIndex = 4;
            this.cbLogTcp.Text = "TCP";
            this.cbLogTcp.UseVisualStyleBackColor = true;
            // 
            // rtbSeriellLog
            // 
            this.rtbSeriellLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbSeriellLog.DetectUrls = false;
            this.rtbSeriellLog.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rtbSeriellLog.HideSelection = false;
            this.rtbSeriellLog.Location = new System.Drawing.Point(4, 32);
            this.rtbSeriellLog.Name = "rtbSeriellLog";
            this.rtbSeriellLog.ReadOnly = true;
            this.rtbSeriellLog.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.ForcedBoth;
            this.rtbSeriellLog.ShowSelectionMargin = true;
            this.rtbSeriellLog.Size = new System.Drawing.Size(586, 228);
            this.rtbSeriellLog.TabIndex = 3;
            this.rtbSeriellLog.Text = "";
            // 
            // timAblauf
            // 
            this.timAblauf.Tick += new System.EventHandler(this.timAblauf_Tick);
            // 
            // contextMenuTrayIcon
            // 
            this.contextMenuTrayIcon.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemShowWindow,
            this.menuItemHideWindow});
            // 
            // menuItemShowWindow
            // 
            this.menuItemShowWindow.Enabled = false;
            this.menuItemShowWindow.Index = 0;
            this.menuItemShowWindow.Text = "Show Status Window";
            this.menuItemShowWindow.Click += new System.EventHandler(this.menuItemShowWindow_Click);
            // 
            // menuItemHideWindow
            // 
            this.menuItemHideWindow.Index = 1;
            this.menuItemHideWindow.Text = "Hide Status Window";
            this.menuItemHideWindow.Click += new System.EventHandler(this.menuItemHideWindow_Click);
            // 
            // notifyIconIqs
            // 
            this.notifyIconIqs.ContextMenu = this.contextMenuTrayIcon;
            this.notifyIconIqs.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIconIqs.Icon")));
            this.notifyIconIqs.Text = "Iqs";
            this.notifyIconIqs.Visible = true;
            // 
            // timDemo
            // 
            this.timDemo.Interval = 1800000;
            this.timDemo.Tick += new System.EventHandler(this.timDemo_Tick);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(505, 10);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 32;
            this.button1.Text = "status";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(505, 39);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 33;
            this.button2.Text = "stop";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Visible = false;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(601, 488);
            this.Controls.Add(this.checkBoxDauerfeuer);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.btnHide);
            this.Controls.Add(this.groupBoxMaschinen);
            this.Controls.Add(this.groupBoxTest);
            this.Controls.Add(this.ssStatus);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(488, 370);
            this.Name = "frmMain";
            this.Text = "per code erstellt";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.ssStatus.ResumeLayout(false);
            this.ssStatus.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaschine)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGondel)).EndInit();
            this.groupBoxMaschinen.ResumeLayout(false);
            this.groupBoxTest.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Copies waiting bytes one at a time into byarInBuffer, stopping at 1000, and stamps the
        /// time of the last byte for the timeout in timAblauf. It then parses packets off the front
        /// of the buffer until a pass removes nothing. For example, with two whole packets waiting,
        /// pass one drops the first, pass two drops the second and the loop ends at 0; a partial
        /// packet leaves the count unchanged and waits for more bytes.
        /// </summary>
        private void spComPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            iComReceiveCount++;
            DebugLog.DebugDiagnostics("iComReceiveCount= " + iComReceiveCount, "spComPort_DataReceived", 2, 2);

            if (iComReceiveCount > 1)
            {
                rtbSeriellLog.Invoke(this.delLogSeriell, "!!!! iComReceiveCount = " + iComReceiveCount, Color.Red);
            }

            // Reaching 1000 stops reading even when bytes are still waiting in the port; they are
            // read by a later call.
            while (spComPort.BytesToRead > 0 && intInBufferOffset < 1000)
            {
                byte[] byarData = new byte[1];
                spComPort.Read(byarData, 0, 1);
                byarInBuffer[intInBufferOffset] = byarData[0];
                intInBufferOffset++;
                ZeitLetztesEmpfangenesByte = DateTime.Now;
            }

            if (intInBufferOffset == 1000)
            {
                rtbSeriellLog.Invoke(this.delLogSeriell, "RX < Software-Buffer full ! (" + intInBufferOffset.ToString() + ")", Color.Red);
            }

            // solange noch ein Paket im Puffer gefunden werden kann oder sich der Puffer nicht mehr verkleinert
            int intVorher = 0;
            // intVorher starts at 0, so the first pass always runs when the buffer is not empty.
            // The loop ends as soon as a pass leaves intInBufferOffset unchanged, as with the
            // ToShort frame.
            while (intInBufferOffset != intVorher && intInBufferOffset > 0)
            {
                intVorher = intInBufferOffset;
                fnVerarbeiteInBuffer();
                DebugLog.DebugDiagnostics("Nach Verarbeitung : Software-Buffer = " + intInBufferOffset.ToString() + " / Vorher = " + intVorher, "spComPort_DataReceived", 2, 2);
            }

            iComReceiveCount--;
        }
        /// <summary>
        /// Parses a single frame at the start of byarInBuffer and removes what it used. For a good
        /// frame it logs the packet, sends an ACK, processes the packet and deletes the whole
        /// frame. For a CRC failure it deletes the frame length. For a missing SOH or EOT it drops
        /// one byte so that the next pass looks for a frame one byte later. A frame that is too
        /// short is left alone until more bytes arrive.
        /// </summary>
        private void fnVerarbeiteInBuffer()
        {
            DebugLog.DebugDiagnostics("Start fnVerarbeiteInBuffer, intInBufferOffset = " + intInBufferOffset, "fnVerarbeiteInBuffer", 2, 2);

            if (intInBufferOffset > 0)
            {
                Net2.EmpfangePaket empfangeAbsPaket = new Net2.EmpfangePaket();
                empfangeAbsPaket.ParseBytes(byarInBuffer, intInBufferOffset);

                switch (empfangeAbsPaket.PaketFrameStatus)
                {
                    case Net2.EnumPaketFrame.OK:
                        // && binds tighter than ||, so this logs non-ACK packets when "SC primary"
                        // is ticked and ACK packets when "SC ACK" is ticked.
                        if (cbLogScPrimary.Checked && empfangeAbsPaket.PaketTyp != Net2.EnumPakettyp.NET2_CMD_ACK || cbLogScAck.Checked && empfangeAbsPaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_ACK)
                        {
                            rtbSeriellLog.Invoke(this.delLogSeriell, empfangeAbsPaket.ShortLogPaket(), Color.Blue);
                        }
                        if (cbLogScHex.Checked)
                        {
                            rtbSeriellLog.Invoke(this.delLogSeriell, empfangeAbsPaket.HexLogPaket(byarInBuffer, empfangeAbsPaket.NutzDatenLaenge + Net2.PaketFrameByteCount), Color.DarkGray);
                        }

                        DebugLog.DebugDiagnostics("RX < PaketFrame.OK : " + empfangeAbsPaket.ShortLogPaket() + " // " + empfangeAbsPaket.HexLogPaket(byarInBuffer, empfangeAbsPaket.NutzDatenLaenge + Net2.PaketFrameByteCount), "fnVerarbeiteInBuffer", 2, 2);

                        // ACK packets are never acknowledged, and only packets sent to the PC
                        // address or to the broadcast address 255 get an ACK.
                        if (empfangeAbsPaket.PaketTyp != Net2.EnumPakettyp.NET2_CMD_ACK && (empfangeAbsPaket.EmpfaengerAdr == Properties.Settings.Default.Net2AdressePc || empfangeAbsPaket.EmpfaengerAdr == 255))
                        {
                            // Bestätigung 0x06-ACK ans Gerät zurückschicken (bei anderen als 0x06-CMD_ACK-Paketen, nur an den Sender und nur wenn die Pcadresse vorhanden ist oder
                            // wenn es für alle ist.

                            System.Threading.Thread.Sleep(20);

                            Net2.SendePaket sendePaket = new Net2.SendePaket();
                            // The ACK echoes the received packet number and goes back to the
                            // packet's sender. The PC's own counter bytPaketNummer is not used
                            // here.
                            sendePaket.Generiere0x06ACK(empfangeAbsPaket.PaketNummer);
                            sendePaket.EmpfaengerAdr = empfangeAbsPaket.SenderAdr;
                            sendePaket.SendPaket(spComPort);

                            if (cbLogScAck.Checked)
                            {
                                rtbSeriellLog.Invoke(this.delLogSeriell, sendePaket.ShortLogPaket(), Color.DarkBlue);
                            }
                            if (cbLogScHex.Checked)
                            {
                                rtbSeriellLog.Invoke(this.delLogSeriell, sendePaket.HexLogPaket(), Color.DarkGray);
                            }
                        }

                        // The packet is handled before its bytes are deleted, although
                        // fnPaketVerarbeiten works on the parsed object and does not read the
                        // buffer.
                        fnPaketVerarbeiten(empfangeAbsPaket);
                        fnDeleteBytes(empfangeAbsPaket.NutzDatenLaenge + Net2.PaketFrameByteCount);
                        break;
                    case Net2.EnumPaketFrame.CrcFail:
                        rtbSeriellLog.Invoke(this.delLogSeriell, "RX < Paket CRC FAIL (" + empfangeAbsPaket.HexLogPaket(byarInBuffer, intInBufferOffset) + ")" + empfangeAbsPaket.HexLogPaket(byarInBuffer, empfangeAbsPaket.NutzDatenLaenge + Net2.PaketFrameByteCount), Color.Red);
                        DebugLog.DebugDiagnostics("RX < PaketFrame.CrcFail : " + empfangeAbsPaket.ShortLogPaket(), "fnVerarbeiteInBuffer", 2, 2);
                        fnDeleteBytes(empfangeAbsPaket.NutzDatenLaenge + Net2.PaketFrameByteCount);
                        break;
                    case Net2.EnumPaketFrame.NoEOT:
                        rtbSeriellLog.Invoke(this.delLogSeriell, "RX < Frame NO EOT (" + empfangeAbsPaket.HexLogPaket(byarInBuffer, intInBufferOffset) + ")", Color.Red);
                        DebugLog.DebugDiagnostics("RX < PaketFrame.NoEOT : " + empfangeAbsPaket.ShortLogPaket(), "fnVerarbeiteInBuffer", 2, 2);
                        // Dropping one byte and returning lets the caller's loop rescan from the
                        // next byte, which moves the buffer forward until a frame start lines up.
                        fnDeleteBytes(1);
                        break;
                    case Net2.EnumPaketFrame.NoSOH:
                        rtbSeriellLog.Invoke(this.delLogSeriell, "RX < Frame NO SOH (" + empfangeAbsPaket.HexLogPaket(byarInBuffer, intInBufferOffset) + ")", Color.Red);
                        DebugLog.DebugDiagnostics("RX < PaketFrame.NoSOH : " + empfangeAbsPaket.ShortLogPaket(), "fnVerarbeiteInBuffer", 2, 2);
                        fnDeleteBytes(1);
                        break;
                    // Nothing is deleted here. The caller's loop stops, and the timeout cleanup in
                    // timAblauf throws the bytes away if nothing more arrives within two seconds.
                    case Net2.EnumPaketFrame.ToShort:
                        DebugLog.DebugDiagnostics("RX < PaketFrame.ToShort : " + empfangeAbsPaket.ShortLogPaket(), "fnVerarbeiteInBuffer", 2, 2);
                        break;
                }
            }
        }

        /// <summary>
        /// Advances a machine's phase according to the packet type and its current phase. The
        /// checks below run one after another, so a single packet may match more than one block
        /// only where a target phase is also a later source; the phases used here avoid that.
        /// Packets from addresses above N are ignored.
        /// </summary>
        private void fnPaketVerarbeiten(Net2.EmpfangePaket empfangePaket)
        {
            if (empfangePaket.SenderAdr > intIqsNumberOfMachines)
                return; // Sender ist keine der verwalteten Maschinen

            // Any status packet answers a pending tstat and clears the request, even when decoding
            // fails. The version is looked up for AktiveMaschine, which matches iTstatMaschine
            // because timAblauf sends the tstat request only while that machine is active.
            if (empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_Status && bolTstatHolen)
            {
                if (TstatSender != null)
                {
                    try
                    {
                        string TstatReplay = "";
                        if (MpVersion[AktiveMaschine].Substring(0, 1) == "P")
                        {
                            // Reads a 16-bit little-endian value for terminal t. For "P" machines
                            // it starts at payload offset 5+2t, so terminal 2 reads bytes 9 and
                            // 10, computed as low byte plus 256 times the high byte.
                            TstatReplay = "215|Terminal " + bTstatTerminal + "|" + (empfangePaket.NutzDaten[5 + bTstatTerminal * 2] + empfangePaket.NutzDaten[6 + bTstatTerminal * 2] * 256);
                            ReplayToSender(TstatReplay, TstatSender);
                        }
                        else if (MpVersion[AktiveMaschine].Substring(0, 1) == "E" || MpVersion[AktiveMaschine].Substring(0, 1) == "D")
                        {
                            // E, D and T machines store terminal t at offset 2(t-1), so terminal 1
                            // reads bytes 0 and 1. Terminal 0, which tstat allows, gives index -2
                            // and ends in the catch.
                            TstatReplay = "215|Terminal " + bTstatTerminal + "|" + (empfangePaket.NutzDaten[(bTstatTerminal - 1) * 2] + empfangePaket.NutzDaten[1 + (bTstatTerminal - 1) * 2] * 256);
                            ReplayToSender(TstatReplay, TstatSender);
                        }

                        if (MpVersion[AktiveMaschine].Substring(0, 1) == "L")
                        {
                            // L machines start at offset 45+2t, so terminal 1 reads bytes 47 and
                            // 48. That is the same place where the status parsing below stores
                            // column 1.
                            TstatReplay = "215|Terminal " + bTstatTerminal + "|" + (empfangePaket.NutzDaten[45 + bTstatTerminal * 2] + empfangePaket.NutzDaten[46 + bTstatTerminal * 2] * 256);
                            ReplayToSender(TstatReplay, TstatSender);
                        }

                        if (MpVersion[AktiveMaschine].Substring(0, 1) == "T")
                        {
                            TstatReplay = "215|Terminal " + bTstatTerminal + "|" + (empfangePaket.NutzDaten[(bTstatTerminal - 1) * 2] + empfangePaket.NutzDaten[1 + (bTstatTerminal - 1) * 2] * 256);
                            ReplayToSender(TstatReplay, TstatSender);
                        }
                    }
                    catch
                    {
                        rtbSeriellLog.Invoke(this.delLogSeriell, "ERROR: CMD_Status parse failed", Color.Red);
                    }
                }

                bolTstatHolen = false;
            }

            // Status des Netzes anpassen
            #region Net2.EnumPakettyp.NET2_CMD_ACK
            if (empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_ACK && empfangePaket.PaketNummer == bytPaketNummer)
            {
                if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.WaitConnection)
                {
                    MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.WaitVersion;
                }

                if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.WaitACK)
                {
                    MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.WaitOK;
                }

                if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.StatusWaitACK)
                {
                    MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.StatusWaitData;
                }

                if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.ResWaitACK)
                {
                    MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.ResWaitOK;
                }

                if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.GetWaitACK)
                {
                    MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.GetWaitOK;
                }

                // The counter moves on only for the machine that was actually waited on, and 255
                // wraps to 0. Clearing AckWaitMaschine stops the timeout in timAblauf from firing
                // for this command.
                if (AckWaitMaschine == empfangePaket.SenderAdr)
                {
                    bytPaketNummer++;
                    bytPaketNummer = (byte)(bytPaketNummer % 256);
                    AckWaitMaschine = 0;
                }
            }
            #endregion

            #region Net2.EnumPakettyp.NET2_CMD_ID
            // Any ID reply stores the version and sets the machine to Idle, whatever phase it was
            // in.
            if (empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_ID)
            {
                // Speichere die Version der Maschine

                try
                {
                    MpVersion[empfangePaket.SenderAdr] = "";
                    // Payload byte 5 holds the version length, and the characters start at byte 6.
                    // For example, a length of 3 copies bytes 6, 7 and 8.
                    for (int i = 6; i < 6 + empfangePaket.NutzDaten[5]; i++)
                    {
                        MpVersion[empfangePaket.SenderAdr] += (Char)empfangePaket.NutzDaten[i];
                    }
                }
                catch
                {
                    // The stored text starts with '!', which matches none of the version letters
                    // timAblauf chooses a flow by.
                    MpVersion[empfangePaket.SenderAdr] = "!ERROR: CMD_ID parse failed";
                    rtbSeriellLog.Invoke(this.delLogSeriell, "ERROR: CMD_ID parse failed", Color.Red);
                }

                MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.Idle;
            }
            #endregion

            #region Net2.EnumPakettyp.NET2_CMD_Status
            // Stores seven 16-bit little-endian carrier numbers into columns 1..7, then chooses
            // the next step. A Normal entry whose terminal is empty (0) or already holds the
            // wanted carrier goes straight to the get step; anything else must first store the
            // carrier that is there.
            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.StatusWaitData &&
                        empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_Status)
            {
                try
                {
                    if (MpVersion[AktiveMaschine].Substring(0, 1) == "L")
                    {
                        for (int i = 0; i < 7; i++)
                        {
                            // L machines store column i+1 from payload bytes 47+2i and 48+2i, so
                            // column 1 comes from bytes 47 and 48. T machines below start at
                            // offset 0.
                            usLiftTraegerstatus[empfangePaket.SenderAdr, i + 1] = (ushort)(empfangePaket.NutzDaten[47 + i * 2] + (empfangePaket.NutzDaten[48 + i * 2] << 8));
                            rtbSeriellLog.Invoke(this.delLogSeriell, "DEBUG: LiftTraegerstatus " + usLiftTraegerstatus[empfangePaket.SenderAdr, i + 1], Color.Black);
                        }
                    }

                    if (MpVersion[AktiveMaschine].Substring(0, 1) == "T")
                    {
                        for (int i = 0; i < 7; i++)
                        {
                            usLiftTraegerstatus[empfangePaket.SenderAdr, i + 1] = (ushort)(empfangePaket.NutzDaten[0 + i * 2] + (empfangePaket.NutzDaten[1 + i * 2] << 8));
                            rtbSeriellLog.Invoke(this.delLogSeriell, "DEBUG: LiftTraegerstatus " + usLiftTraegerstatus[empfangePaket.SenderAdr, i + 1], Color.Black);
                        }
                    }

                    // Restore entries never take the direct path, because this test requires the
                    // Normal type.
                    if ((usLiftTraegerstatus[empfangePaket.SenderAdr, queue[empfangePaket.SenderAdr].Terminal] == 0 ||
                            usLiftTraegerstatus[empfangePaket.SenderAdr, queue[empfangePaket.SenderAdr].Terminal] == queue[empfangePaket.SenderAdr].Gondel) && queue[AktiveMaschine].VorgangsArt == (byte)IqsQueue.EnumVorgangsArt.Normal)
                    {
                        // direkt-holing möglich
                        MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.GetCmdLiftPos;
                    }
                    else
                    {
                        // Restore erforderlich weil TS oder AS belegt
                        MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.ResCmdLiftPos;
                    }
                }
                catch
                {
                    rtbSeriellLog.Invoke(this.delLogSeriell, "ERROR: CMD_Status parse failed", Color.Red);
                }

            }
            #endregion

            #region Net2.EnumPakettyp.NET2_CMD_OK
            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.WaitOK &&
                empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_OK)
            {
                MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.WaitPosReached;
            }

            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.ResWaitOK &&
                                   empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_OK)
            {
                MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.ResWaitPosReach;
            }

            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.GetWaitOK &&
                                   empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_OK)
            {
                MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.GetWaitPosReach;
            }
            #endregion

            #region Net2.EnumPakettyp.NET2_CMD_CarPosDone
            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.WaitPosReached &&
                  empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_CarPosDone)
            {
                MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.WaitConfirm;
            }
            #endregion

            #region Net2.EnumPakettyp.NET2_CMD_LiftPosDone
            // A non-zero first payload byte after a restore move is logged by its PosDoneStatus
            // name. The machine then goes back to StatusRequest, so the terminal is checked again
            // before the next try.
            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.ResWaitPosReach &&
                                            empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_LiftPosDone)
            {
                try
                {
                    if (empfangePaket.NutzDaten[0] > 0)
                    {
                        rtbSeriellLog.Invoke(this.delLogSeriell, "PosDoneStatus: " + empfangePaket.NutzDaten[0] + " = " + (Net2.PosDoneStatus)empfangePaket.NutzDaten[0], Color.DarkOrange);
                        MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.StatusRequest;
                    }
                    else
                    {
                        MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.ResWaitConfirm;
                    }
                }
                catch
                {
                    rtbSeriellLog.Invoke(this.delLogSeriell, "ERROR: CMD_LiftPosDone parse failed", Color.Red);
                }
            }

            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.GetWaitPosReach &&
                empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_LiftPosDone)
            {
                MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.GetWaitConfirm;

            }
            #endregion

            #region Net2.EnumPakettyp.NET2_CMD_CarPosConfirmed
            // The confirmation ends the direct flow. Payload byte 0 equal to 0 is kept as "OK" and
            // any other value as "CE", which mstat reports later.
            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.WaitConfirm &&
                        empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_CarPosConfirmed)
            {

                try
                {
                    MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.PosDone;

                    if (empfangePaket.NutzDaten[0] == 0)
                    {
                        bolLastTransaction[empfangePaket.SenderAdr] = false;
                        rtbSeriellLog.Invoke(this.delLogSeriell, "Debug: LastTransaction: OK", Color.DarkGray);
                    }
                    else
                    {
                        bolLastTransaction[empfangePaket.SenderAdr] = true;
                        rtbSeriellLog.Invoke(this.delLogSeriell, "Debug: LastTransaction: CE", Color.DarkGray);
                    }
                }
                catch
                {
                    rtbSeriellLog.Invoke(this.delLogSeriell, "ERROR: CMD_CarPosConfirmed parse failed", Color.Red);
                }
            }
            #endregion

            #region Net2.EnumPakettyp.NET2_CMD_LiftPosConfirmed
            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.ResWaitConfirm &&
                        empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_LiftPosConfirmed)
            {
                // Once the restore is confirmed, the get step follows. For Restore entries that
                // step only removes the queue entry.
                MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.GetCmdLiftPos;

            }

            if (MpAblaufPhase[empfangePaket.SenderAdr] == EnumMaschinenPhase.GetWaitConfirm &&
                        empfangePaket.PaketTyp == Net2.EnumPakettyp.NET2_CMD_LiftPosConfirmed)
            {
                try
                {
                    MpAblaufPhase[empfangePaket.SenderAdr] = EnumMaschinenPhase.Done;

                    if (empfangePaket.NutzDaten[0] == 0)
                    {
                        bolLastTransaction[empfangePaket.SenderAdr] = false;
                        rtbSeriellLog.Invoke(this.delLogSeriell, "Debug: LastTransaction: OK", Color.DarkGray);
                    }
                    else
                    {
                        bolLastTransaction[empfangePaket.SenderAdr] = true;
                        rtbSeriellLog.Invoke(this.delLogSeriell, "Debug: LastTransaction: CE", Color.DarkGray);
                    }
                }
                catch
                {
                    rtbSeriellLog.Invoke(this.delLogSeriell, "ERROR: CMD_Status parse failed", Color.Red);
                }
            }
            #endregion
        }

        /// <summary>
        /// Listens on all interfaces on the TcpListenerPort setting, and runs the blocking accept
        /// loop on its own thread. A failure is only logged, and serial operation goes on without
        /// TCP.
        /// </summary>
        private void TcpListenerStart()
        {
            // build up the listen thread

            try
            {
                listener = new TcpListener(IPAddress.Any, intTcpListenerPort);
                listener.Start();
                listenerThread = new Thread(new ThreadStart(ListenerRun));
                listenerThread.Start();
                fnLogToRtbSeriell("TCP: The TCP-Listener is now running on Port " + intTcpListenerPort, Color.Green);
            }
            catch
            {
                fnLogToRtbSeriell("TCP: ! The TCP-Listener failed to start !", Color.Red);
            }
        }

        /// <summary>
        /// Aborts the accept thread, tells each client to stop and polls every 100 ms until it
        /// reports that it is no longer running, then closes the listener. Exceptions are
        /// swallowed, for example when the listener never started and listenerThread is still null.
        /// </summary>
        private void TcpListenerStop()
        {
            try
            {
                listenerThread.Abort();

                // stop all clients
                IEnumerator enumer = clientThreads.GetEnumerator();
                while (enumer.MoveNext())
                {
                    ServerThread client = (ServerThread)enumer.Current;
                    client.stop = true;
                    while (client.running)
                        Thread.Sleep(100);
                }

                listener.Stop();
            }
            catch
            { }
        }

        // used by TCP-listener to look for emerging connections
        public void ListenerRun()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ServerThread newClient = new ServerThread(client);
                newClient.LineReceived += new LineReceive(OnLineReceived);
                lock (clientThreads)
                    clientThreads.Add(newClient);
                // Logging
                rtbSeriellLog.Invoke(this.delLogSeriell, "TCP: New Client connected from " + client.Client.RemoteEndPoint, Color.DarkGreen);
            }
        }

        // used by TCP-listener to react on input messages
        private void OnLineReceived(ServerThread sender, string data)
        {
            // convert message to array
            string[] cmdarray = data.Split('|');


            if (cbLogTcp.Checked)
            {
                rtbSeriellLog.Invoke(this.delLogSeriell, "TCP: Listener received: '" + data + "'", Color.DarkGreen);
            }


            // switch for all commands
            switch (cmdarray[0])
            {
                // go = add command
                case "go":
                    #region go
                    // The go format is go|net|machine|terminal|carrier|width|depth|text|prio, with
                    // 9 fields. For example, "go|1|2|3|100|1|1|Box|1" queues carrier 100 for
                    // terminal 3 on machine 2 with prio 1. Note that field 3 is the terminal and
                    // field 4 the carrier.
                    if (cmdarray.Length == 9)
                    {
                        try
                        {
                            // convert all arguments
                            int argNet = Convert.ToInt32(cmdarray[1]);
                            int argMaschine = Convert.ToInt32(cmdarray[2]);
                            UInt16 argTraeger = Convert.ToUInt16(cmdarray[4]);
                            byte argTerminal = Convert.ToByte(cmdarray[3]);
                            byte argBreite = Convert.ToByte(cmdarray[5]);
                            byte argTiefe = Convert.ToByte(cmdarray[6]);
                            string argText = cmdarray[7];
                            byte argPrio = Convert.ToByte(cmdarray[8]);

                            // test values
                            if (argNet > 4)
                            {
                                Replay403("net", sender);
                                break;
                            }
                            if (argMaschine < 1 || argMaschine > intIqsNumberOfMachines)
                            {
                                Replay403("machine", sender);
                                break;
                            }
                            if (argTerminal > 4)
                            {
                                Replay403("terminal", sender);
                                break;
                            }
                            if (argPrio > 2)
                            {
                                Replay403("prio", sender);
                                break;
                            }

                            // try to enqueue
                            queue[argMaschine].add(argTraeger, argTerminal, argBreite, argTiefe, argText, argPrio, (byte)IqsQueue.EnumVorgangsArt.Normal); // Vorgangsart = 0 (Holen)
                            UpdateQueueNeeded = true;
                            Replay201(sender);
                            rtbSeriellLog.Invoke(this.delLogSeriell, "QUE: Entry placed (go)", Color.Black);
                        }
                        catch
                        {
                            Replay403("one of the arguments", sender);
                        }
                    }
                    else
                    {
                        Replay402(sender);
                    }
                    break;
                #endregion
                // restore = add liftermode command
                case "restore":
                    #region restore
                    // Same format and checks as go, but the entry is marked Restore. The lift flow
                    // then stores the carrier instead of fetching it.
                    if (cmdarray.Length == 9)
                    {
                        try
                        {
                            // convert all arguments
                            int argNet = Convert.ToInt32(cmdarray[1]);
                            int argMaschine = Convert.ToInt32(cmdarray[2]);
                            UInt16 argTraeger = Convert.ToUInt16(cmdarray[4]);
                            byte argTerminal = Convert.ToByte(cmdarray[3]);
                            byte argBreite = Convert.ToByte(cmdarray[5]);
                            byte argTiefe = Convert.ToByte(cmdarray[6]);
                            string argText = cmdarray[7];
                            byte argPrio = Convert.ToByte(cmdarray[8]);

                            // test values
                            if (argNet > 4)
                            {
                                Replay403("net", sender);
                                break;
                            }
                            if (argMaschine < 1 || argMaschine > intIqsNumberOfMachines)
                            {
                                Replay403("machine", sender);
                                break;
                            }
                            if (argTerminal > 4)
                            {
                                Replay403("terminal", sender);
                                break;
                            }
                            if (argPrio > 2)
                            {
                                Replay403("prio", sender);
                                break;
                            }

                            // try to enqueue
                            queue[argMaschine].add(argTraeger, argTerminal, argBreite, argTiefe, argText, argPrio, (byte)IqsQueue.EnumVorgangsArt.Restore); // Vorgangsart = 1 (Retour in lager)
                            UpdateQueueNeeded = true;
                            Replay201(sender);
                            rtbSeriellLog.Invoke(this.delLogSeriell, "QUE: Entry placedb (restore)", Color.Black);

                        }
                        catch
                        {
                            Replay403("one of the arguments", sender);
                        }
                    }
                    else
                    {
                        Replay402(sender);
                    }
                    break;
                #endregion
                // mstat prints the status of the given machine
                case "mstat":
                    #region mstat
                    // The format is mstat|net|machine. The net field is not parsed, and only the
                    // machine number is checked.
                    if (cmdarray.Length == 3)
                    {
                        try
                        {
                            // get argument
                            int argMaschine = Convert.ToInt32(cmdarray[2]);

                            if (argMaschine < 1 || argMaschine > intIqsNumberOfMachines)
                            {
                                Replay403("machine", sender);
                                break;
                            }

                            // construct replay
                            string strReplay = "210|Status of the Machine";
                            ReplayToSender(strReplay, sender);
                            // The phase is sent both as its number and as its name, for example
                            // "12|WaitACK".
                            strReplay = "211|Phaseinfo|" + (int)MpAblaufPhase[Convert.ToInt32(cmdarray[2])] + "|" + MpAblaufPhase[Convert.ToInt32(cmdarray[2])];
                            ReplayToSender(strReplay, sender);

                            strReplay = "212|Entrys in Queue|" + queue[Convert.ToInt32(cmdarray[2])].Anzahl;
                            ReplayToSender(strReplay, sender);

                            strReplay = "213|Last Transaction Confirmation|";
                            if (bolLastTransaction[argMaschine] == false)
                            {
                                strReplay += "OK";
                            }
                            else
                            {
                                strReplay += "CE";
                            }
                            ReplayToSender(strReplay, sender);
                        }
                        catch
                        {
                            Replay403("one of the arguments", sender);
                        }
                    }
                    else
                    {
                        Replay402(sender);
                    }
                    break;
                #endregion
                // tstat prints the actual status of the carrierset from the terminal
                case "tstat":
                    #region tstat
                    // The request is only stored here. timAblauf sends a status request once
                    // iTstatMaschine becomes the active machine. The "215" reply then comes from
                    // fnPaketVerarbeiten, or as "215|TimeOut" after two seconds.
                    if (cmdarray.Length == 4)
                    {
                        try
                        {

                            // get argument
                            iTstatNetz = Convert.ToInt32(cmdarray[1]);
                            iTstatMaschine = Convert.ToInt32(cmdarray[2]);
                            bTstatTerminal = Convert.ToByte(cmdarray[3]);

                            // test values
                            if (iTstatNetz > 4)
                            {
                                Replay403("net", sender);
                                break;
                            }
                            if (iTstatMaschine < 1 || iTstatMaschine > intIqsNumberOfMachines)
                            {
                                Replay403("machine", sender);
                                break;
                            }
                            if (bTstatTerminal > 4)
                            {
                                Replay403("terminal", sender);
                                break;
                            }

                            // set values for srv main loop
                            TstatSender = sender;
                            bolTstatHolen = true;
                            bolTstatGesendet = false;
                        }
                        catch
                        {
                            Replay403("one of the arguments", sender);
                        }
                    }
                    else
                    {
                        Replay402(sender);
                    }
                    break;
                #endregion
                // drop will delete all command for a given machine
                case "drop":
                    #region drop
                    // The format is drop|net|machine. The 240 reply is sent before the queue is
                    // emptied, and the tree refreshes on the next timStatus tick.
                    if (cmdarray.Length == 3)
                    {
                        // get argument
                        int argMaschine;
                        try
                        {
                            argMaschine = Convert.ToInt32(cmdarray[2]);
                        }
                        catch
                        {
                            Replay403("one of the arguments", sender);
                            break;
                        }

                        if (argMaschine < 1 || argMaschine > intIqsNumberOfMachines)
                        {
                            Replay403("machine", sender);
                            break;
                        }

                        // delete queue of given machine
                        ReplayToSender("240|Queue will be deleted", sender);
                        queue[argMaschine].delall();
                        UpdateQueueNeeded = true;
                    }
                    else
                    {
                        Replay402(sender);
                    }
                    break;
                #endregion
                //  prints all commands
                case "help":
                    #region help
                    ReplayToSender("250|List of commands:", sender);
                    ReplayToSender("250|-----------------", sender);
                    ReplayToSender("250|go|<net>|<machine>|<terminal>|<carrier>|<width>|<depth>|<usertext>|<prio> (add a command to the queue)", sender);
                    ReplayToSender("250|mstat|<net>|<machine> (get the status of a machine)", sender);
                    ReplayToSender("250|tstat|<net>|<machine>|<terminal> (get the actual number of a terminal)", sender);
                    ReplayToSender("250|drop|<net>|<machine> (drop the queue of a machine)", sender);
                    ReplayToSender("250|quit (cause the iqs to close the connection)", sender);
                    ReplayToSender("250|confirm|<net>|<maschine> (remote confirm)", sender);
                    ReplayToSender("250|showqueue (shows the whole queue", sender);
                    ReplayToSender("250|-----------------", sender);
                    ReplayToSender("250|For details about a command type 'help|<command>'", sender);
                    break;
                #endregion
                // the empty line shall not be mistaken for an incorrect command
                case "":
                    break;
                #region quit lets the IQS drop the current connection
                // The stop flag is left for the ServerThread to act on. timAblauf then removes the
                // client from clientThreads once it reports that it is no longer running.
                case "quit":
                    ReplayToSender("221|Closing Connection", sender);
                    sender.stop = true;
                    break;
                #endregion

                // confirm - Fernbestätigung
                case "confirm":
                    #region confirm
                    // Only sets a flag. The confirm packet is sent when the flow for that machine
                    // next finds it waiting for confirmation.
                    if (cmdarray.Length == 3)
                    {
                        // get argument
                        int argMaschine;
                        try
                        {
                            argMaschine = Convert.ToInt32(cmdarray[2]);
                        }
                        catch
                        {
                            Replay403("one of the arguments", sender);
                            break;
                        }

                        if (argMaschine < 1 || argMaschine > intIqsNumberOfMachines)
                        {
                            Replay403("machine", sender);
                            break;
                        }

                        ReplayToSender("231|Remote-Confirm will be done", sender);
                        bolMaschineConfirm[argMaschine] = true;
                    }
                    else
                    {
                        Replay402(sender);
                    }
                    break;
                #endregion

                // showqueue - Anzeigen der Warteschlange
                case "showqueue":
                    #region showqueue
                    // Sends the snapshot taken at the last tree refresh, one "216|" line per
                    // header or entry. If no snapshot exists yet, the exception is swallowed and
                    // nothing is sent.
                    try
                    {
                        foreach (string m in ActualQueue)
                        {
                            ReplayToSender("216|" + m, sender);
                        }
                    }
                    catch
                    {
                    }
                    break;
                #endregion

                default:
                    ReplayToSender("501|Unkown command, type 'help' for a list of commands", sender);
                    break;
            }
        }

        private void ReplayToSender(String strMessage, ServerThread sender)
        {
            sender.SendData(strMessage);
        }

        #region Replay functions
        // this functions create the return values
        private void Replay201(ServerThread sender)
        {
            ReplayToSender("201|OK, added to queue", sender);
        }

        private void Replay401(ServerThread sender)
        {
            ReplayToSender("401|Argument error", sender);
        }

        private void Replay402(ServerThread sender)
        {
            ReplayToSender("402|Number of arguments error", sender);
        }

        private void Replay403(string argumentname, ServerThread sender)
        {
            ReplayToSender("403|Argument error in <" + argumentname + ">", sender);
        }
        #endregion



        // Mit diesem Timer läuft die Net2-Kommunikation (vgl. PC-Programm)
        private void timAblauf_Tick(object sender, System.EventArgs e)
        {
            // Unter Mono wird SerialPort.DataReceived nie ausgelöst, daher den Empfang hier abholen
            if (Type.GetType("Mono.Runtime") != null && spComPort.BytesToRead > 0)
            {
                // The handler ignores its event arguments, so passing null here is enough.
                spComPort_DataReceived(spComPort, null);
            }

            // Zunächst prüfen, ob eine Tragsatzabfrage läuft. Wenn ja, diese abwickeln und gut ist

            if (bolTstatHolen && AktiveMaschine == iTstatMaschine)
            {
                if (!bolTstatGesendet)
                {
                    fnAbfrageTragsatz();
                }
                else
                {
                    // This timeout also covers an ACK that arrived without any status data
                    // following it.
                    if (DateTime.Now - ZeitMaschineTimeOut > TimeOutMaschine) // auch wenn das ACK kam, die Statusdaten aber nicht
                    {
                        fnLogToRtbSeriell("COM: ! TimeOut ! Waiting for ACK from " + AckWaitMaschine, Color.Red);
                        ReplayToSender("215|TimeOut", TstatSender);
                        bolTstatHolen = false;
                    }
                }
            }
            else // Normaler Betrieb, d.h. falls es eine Tstatabfrage gibt, werden diese Code-Teile nicht abgearbeitet
            {
                // Timeoutbereinigung für Empfangspuffer

                System.TimeSpan spanZeit = DateTime.Now - ZeitLetztesEmpfangenesByte;
                // The leftover bytes get one more parse. If that removes nothing, all of them are
                // logged and deleted. If it makes progress, the timestamp is renewed so the rest
                // gets another two seconds.
                if (spanZeit > TimeOutEmpfang && intInBufferOffset != 0)
                {
                    // Vorher :
                    int intVorher = intInBufferOffset;

                    fnVerarbeiteInBuffer();
                    if (intVorher == intInBufferOffset)
                    {
                        Net2.EmpfangePaket empfangeAbsPaket = new Net2.EmpfangePaket();
                        fnLogToRtbSeriell("RX < ! Es wurde wegen TimeOut der Empfangspuffer gelöscht ! (" + empfangeAbsPaket.HexLogPaket(byarInBuffer, intInBufferOffset) + ")", Color.Red);
                        fnDeleteBytes(intInBufferOffset);
                    }
                    else
                    {
                        // Erfolgreich, also Zeitstempel updaten
                        ZeitLetztesEmpfangenesByte = DateTime.Now;
                    }
                }

                // Die Ablauftakt-Steuerung & Kommunikation

                if (null == MpVersion[AktiveMaschine])
                {
                    fnAblaufConnect();
                }
                else
                {
                    if (MpVersion[AktiveMaschine].Substring(0, 1) == "P")
                    {
                        fnAktivAblaufPN();
                    }
                    else if (MpVersion[AktiveMaschine].Substring(0, 1) == "E" || MpVersion[AktiveMaschine].Substring(0, 1) == "D")
                    {
                        fnAktivAblaufPN();
                    }
                    else if (MpVersion[AktiveMaschine].Substring(0, 1) == "L" || MpVersion[AktiveMaschine].Substring(0, 1) == "T")
                    {
                        fnAktivAblaufLI();
                    }
                }

                // TimeOut aktiv, Abbruchskommando unterbringen

                if ((DateTime.Now - ZeitMaschineTimeOut > TimeOutMaschine) && (AckWaitMaschine != 0))
                {
                    fnLogToRtbSeriell("COM: ! TimeOut ! Waiting for ACK from " + AckWaitMaschine, Color.Red);
                    WechsleMaschine = true;
                    AckWaitMaschine = 0;

                    if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.WaitConnection)
                        MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.NoConnection;

                    if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.WaitACK)
                        MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.SendPosCommand;

                    if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.StatusWaitACK)
                        MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.StatusRequest;

                    if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.ResWaitACK)
                        MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.ResCmdLiftPos;

                    if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.GetWaitACK)
                        MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.GetCmdLiftPos;
                }

                // Restarting the timeout clock gives the next machine a full two seconds. The
                // count wraps from N back to 1, so with N = 3 machine 3 is followed by machine 1.
                if (WechsleMaschine)
                {
                    ZeitMaschineTimeOut = DateTime.Now;
                    AktiveMaschine++;
                    if (AktiveMaschine > intIqsNumberOfMachines)
                    {
                        AktiveMaschine = 1;
                    }
                    WechsleMaschine = false;
                }


                // Status-Bereinigung für Tcp-Threads
                lock (clientThreads)
                {
                    IEnumerator enumer = clientThreads.GetEnumerator();
                    while (enumer.MoveNext())
                    {
                        ServerThread client = (ServerThread)enumer.Current;
                        if (!client.running)
                        {
                            clientThreads.Remove(client);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread every 50 ms. It shows the port state, the buffer fill, the active
        /// queue against the total, and the active machine's phase number. It rewrites the machine
        /// panel each time, but rebuilds the queue tree only when UpdateQueueNeeded is set.
        /// </summary>
        private void timStatus_Tick(object sender, System.EventArgs e)
        {
            if (spComPort.IsOpen)
            {
                tsslSerial.Text = "Online";
            }
            else
            {
                tsslSerial.Text = "!OFFLINE!";
            }

            // The "###" format prints nothing for 0, so an empty buffer shows as "InBuffer:" and
            // 12 shows as "InBuffer:12".
            tsslInBuffer.Text = "InBuffer:" + intInBufferOffset.ToString("###");

            string strQueue = "Queue: " + queue[AktiveMaschine].Anzahl;

            int intGesamt = 0;
            for (int i = 1; i <= intIqsNumberOfMachines; i++)
            {
                intGesamt += queue[i].Anzahl;
            }

            strQueue += " / " + intGesamt.ToString();

            tsslQueue.Text = strQueue;

            // The phase is shown as a number, for example 12 for WaitACK.
            tsslMachine.Text = "M:" + AktiveMaschine.ToString() + " P:" + (byte)MpAblaufPhase[AktiveMaschine];
            tsslTcp.Text = clientThreads.Count.ToString() + " TCPclients";

            updateMaschinen();

            if (UpdateQueueNeeded)
            {
                updateQueueTreeView();
                UpdateQueueNeeded = false;
            }


            // A hidden test loop. Whenever machine 1's queue is empty and the box is ticked,
            // another numbered test entry is added for the machine and carrier picked in the
            // up-down controls.
            if (queue[1].Anzahl == 0 && checkBoxDauerfeuer.Checked)
            {
                queue[(int)numericUpDownMaschine.Value].add((UInt16)numericUpDownGondel.Value, 1, 1, 1, "Manueller Testlauf ! " + iDauerfeuer, (byte)IqsQueue.EnumPrio.FIFO, (byte)IqsQueue.EnumVorgangsArt.Normal); // Vorgangsart = 0 (Holen)

                UpdateQueueNeeded = true;

                iDauerfeuer++;


            }
        }

        #region Maschinenfunktionen für den normalen Fertigungsbetrieb
        // für die Net2-Payload gibt es verschiedene "PhaseX"-Funktionen
        private void fnAblaufConnect()
        {
            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.NoConnection)
            {
                // Zunächst einmal eine Antwort der Maschinen holen
                Net2.SendePaket sendePaket = new Net2.SendePaket();
                sendePaket.SenderAdr = (byte)intNet2AdressePc;
                sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
                sendePaket.PaketNummer = bytPaketNummer;
                sendePaket.Generiere0x5eReqID();
                sendePaket.SendPaket(spComPort);

                if (cbLogScPrimary.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
                }
                if (cbLogScHex.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
                }

                ZeitMaschineTimeOut = DateTime.Now;
                AckWaitMaschine = AktiveMaschine;
                MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.WaitConnection;
            }
        }

        /// <summary>
        /// Sends a status request to the machine named in the tstat, which the caller makes sure is
        /// the active one. The phase is not changed, so the reply is handled by the tstat branch in
        /// fnPaketVerarbeiten.
        /// </summary>
        private void fnAbfrageTragsatz() // Request status
        {
            // Status-Request-Paket senden

            Net2.SendePaket sendePaket = new Net2.SendePaket();
            sendePaket.SenderAdr = (byte)intNet2AdressePc;
            sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
            sendePaket.PaketNummer = bytPaketNummer;
            sendePaket.Generiere0x57ReqStatus();
            sendePaket.SendPaket(spComPort);

            if (cbLogScPrimary.Checked)
            {
                fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
            }
            if (cbLogScHex.Checked)
            {
                fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
            }

            ZeitMaschineTimeOut = DateTime.Now;
            AckWaitMaschine = iTstatMaschine;
            bolTstatGesendet = true;
        }

        /// <summary>
        /// Direct flow for P, E and D machines. Idle with entries moves to SendPosCommand, which
        /// sends CarPos and waits for the ACK; then come OK, CarPosDone, confirmation and
        /// CarPosConfirmed, leading to PosDone, which removes the entry. Because the checks run in
        /// order, one tick can go from Idle all the way to sending. Long waits such as position
        /// reached or an unconfirmed move hand the turn to the next machine.
        /// </summary>
        private void fnAktivAblaufPN()
        {

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.Idle)
            {
                if (queue[AktiveMaschine].Anzahl > 0)
                {
                    MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.SendPosCommand;
                }
                else
                {
                    WechsleMaschine = true;
                }
            }

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.SendPosCommand)
            {
                // Senden eines direkten Transportbefehls mit dem vorhandenen Trägersatz am Terminal

                Net2.SendePaket sendePaket = new Net2.SendePaket();
                sendePaket.SenderAdr = (byte)intNet2AdressePc;
                sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
                sendePaket.PaketNummer = bytPaketNummer;
                // The carrier, width, depth, terminal and text for the command are taken from the
                // machine's queue.
                sendePaket.Generiere0x67CarPos(queue[AktiveMaschine].Gondel, queue[AktiveMaschine].Breite, queue[AktiveMaschine].Tiefe, queue[AktiveMaschine].Terminal, queue[AktiveMaschine].Text);
                sendePaket.SendPaket(spComPort);

                if (cbLogScPrimary.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
                }
                if (cbLogScHex.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
                }

                ZeitMaschineTimeOut = DateTime.Now;
                AckWaitMaschine = AktiveMaschine;
                MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.WaitACK;
            }

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.WaitPosReached)
            {
                WechsleMaschine = true;
            }

            // Without a remote confirm the turn passes to the next machine. With one, the confirm
            // packet is sent, the flag is cleared and the phase stays WaitConfirm until
            // CarPosConfirmed arrives.
            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.WaitConfirm)
            {
                if (bolMaschineConfirm[AktiveMaschine] == false)
                {
                    WechsleMaschine = true;
                }
                else
                {
                    // Bestätigungsbefehl für einen Weg senden : Senden eines direkten Transportbefehls mit dem vorhandenen Trägersatz am Terminal
                    Net2.SendePaket sendePaket = new Net2.SendePaket();
                    sendePaket.SenderAdr = (byte)intNet2AdressePc;
                    sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
                    sendePaket.PaketNummer = bytPaketNummer;
                    sendePaket.Generiere0x47CarPosConfirm();
                    sendePaket.SendPaket(spComPort);

                    if (cbLogScPrimary.Checked)
                    {
                        fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
                    }
                    if (cbLogScHex.Checked)
                    {
                        fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
                    }

                    ZeitMaschineTimeOut = DateTime.Now;
                    AckWaitMaschine = AktiveMaschine;
                    bolMaschineConfirm[AktiveMaschine] = false;
                }
            }
            // Removing the entry and returning to Idle lets the next tick start on the following
            // queue entry.
            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.PosDone)
            {
                // Element aus Warteschlage löschen

                queue[AktiveMaschine].del();
                UpdateQueueNeeded = true;
                fnLogToRtbSeriell("QUE: Queueentry removed from machine " + AktiveMaschine, Color.Black);

                MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.Idle;
            }
        }

        // Liftermodus
        private void fnAktivAblaufLI()
        {
            // Counts down from 65535 by the terminal number, so terminal 2 gives 65533.
            UInt16 targetSaftey = (UInt16)(65535 - queue[AktiveMaschine].Terminal); // Sicherheitsabfrage für maximale TS Anzahl nach position 4 oder 8.

            // With LiftAsPerTerm equal to 1, each terminal uses a value equal to its own number.
            // Otherwise terminals are paired through integer division: terminals 1 and 2 give 1, 3
            // and 4 give 2, and terminal 0 gives 1 + 0 = 1, because -1/2 truncates to 0.
            byte targetAS = 0;
            if (Properties.Settings.Default.LiftAsPerTerm == 1)
            {
                targetAS = queue[AktiveMaschine].Terminal; // +0
            }
            else
            {
                targetAS = (byte)(1 + ((queue[AktiveMaschine].Terminal - 1) / 2)); // +1
            }

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.Idle)
            {
                if (queue[AktiveMaschine].Anzahl > 0)
                {
                    MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.StatusRequest;
                }
                else
                {
                    WechsleMaschine = true;
                }
            }

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.StatusRequest)
            {
                // Status-Request-Paket senden

                Net2.SendePaket sendePaket = new Net2.SendePaket();
                sendePaket.SenderAdr = (byte)intNet2AdressePc;
                sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
                sendePaket.PaketNummer = bytPaketNummer;
                sendePaket.Generiere0x57ReqStatus();
                sendePaket.SendPaket(spComPort);

                if (cbLogScPrimary.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
                }
                if (cbLogScHex.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
                }

                ZeitMaschineTimeOut = DateTime.Now;
                AckWaitMaschine = AktiveMaschine;
                MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.StatusWaitACK;
            }

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.ResCmdLiftPos)
            {
                // TS im AS ablegen

                System.Threading.Thread.Sleep(50);

                Net2.SendePaket sendePaket = new Net2.SendePaket();
                sendePaket.SenderAdr = (byte)intNet2AdressePc;
                sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
                sendePaket.PaketNummer = bytPaketNummer;
                // A Normal entry clears the terminal with carrier 0 and the text "Restore AS<n>".
                // A Restore entry stores its own carrier with a reference text padded on the left
                // to 20 characters. For example, carrier 12 at value 2 gives "Restore TS12 AS2",
                // which has 16 characters and gets 4 leading spaces.
                if (queue[AktiveMaschine].VorgangsArt == (byte)IqsQueue.EnumVorgangsArt.Normal) // Eingelagert holen, Restore nach AS
                {
                    sendePaket.Generiere0x6eLiftPos(targetSaftey, 0 /*Gondel */, 1 /*breite */, 1 /* tiefe */, targetAS /* as */, "Restore AS" + targetAS, false, false);
                }
                else // tatsächlichen Trägersatz ablegen
                {
                    string strRefNum = "Restore TS" + queue[AktiveMaschine].Gondel + " AS" + targetAS;
                    strRefNum = strRefNum.PadLeft(20); // Ausrichtung Rechtsbündig
                    sendePaket.Generiere0x6eLiftPos(targetSaftey, queue[AktiveMaschine].Gondel /*Gondel */, 1 /*breite */, 1 /* tiefe */, targetAS /* as */, strRefNum, false, false);
                }
                sendePaket.SendPaket(spComPort);

                if (cbLogScPrimary.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
                }
                if (cbLogScHex.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
                }

                ZeitMaschineTimeOut = DateTime.Now;
                AckWaitMaschine = AktiveMaschine;
                MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.ResWaitACK;
            }

            // While the lift is moving, the turn passes to the next machine. ResWaitConfirm has no
            // step here; it waits for LiftPosConfirmed from the machine.
            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.ResWaitPosReach)
            {
                WechsleMaschine = true;
            }

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.GetCmdLiftPos)
            {
                // TS vom AS holen

                if (queue[AktiveMaschine].Gondel == 0 || queue[AktiveMaschine].VorgangsArt == (byte)IqsQueue.EnumVorgangsArt.Restore) // reservieren oder ausgelagert holen (nach Restore)
                {
                    // Element aus Warteschlage löschen
                    queue[AktiveMaschine].del();
                    UpdateQueueNeeded = true;
                    fnLogToRtbSeriell("QUE: Queueentry removed from machine " + AktiveMaschine, Color.Black);
                    MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.Idle;
                }
                else // Tatsächlichen Trägersatz holen
                {
                    System.Threading.Thread.Sleep(50);

                    // Für Vpositionierungsinfo (true bedeutet, das Index als Konstante an die Vpos-Infofunktion übergeben werden soll)
                    bool boolIndexAsConstant = usLiftTraegerstatus[AktiveMaschine, queue[AktiveMaschine].Terminal] == queue[AktiveMaschine].Gondel;

                    Net2.SendePaket sendePaket = new Net2.SendePaket();
                    sendePaket.SenderAdr = (byte)intNet2AdressePc;
                    sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
                    sendePaket.PaketNummer = bytPaketNummer;
                    // The carrier goes in the first position and targetSaftey in the second, the
                    // reverse of the restore call above, and the first of the two flags is true
                    // here.
                    sendePaket.Generiere0x6eLiftPos(queue[AktiveMaschine].Gondel /* index */, targetSaftey, 1 /*breite */, 1 /* tiefe */, targetAS, queue[AktiveMaschine].Text, true, boolIndexAsConstant);
                    sendePaket.SendPaket(spComPort);

                    if (cbLogScPrimary.Checked)
                    {
                        fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
                    }
                    if (cbLogScHex.Checked)
                    {
                        fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
                    }

                    ZeitMaschineTimeOut = DateTime.Now;
                    AckWaitMaschine = AktiveMaschine;
                    MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.GetWaitACK;
                }
            }

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.GetWaitPosReach)
            {
                WechsleMaschine = true;
            }

            // Without a remote confirm the turn passes to the next machine. With one, the
            // LiftPosConfirm packet is sent, and Done follows once LiftPosConfirmed arrives.
            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.GetWaitConfirm)
            {


                if (bolMaschineConfirm[AktiveMaschine] == false)
                {
                    WechsleMaschine = true;
                }
                else
                {
                    // Bestätigungsbefehl für einen Weg senden : Senden eines direkten Transportbefehls mit dem vorhandenen Trägersatz am Terminal
                    Net2.SendePaket sendePaket = new Net2.SendePaket();
                    sendePaket.SenderAdr = (byte)intNet2AdressePc;
                    sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
                    sendePaket.PaketNummer = bytPaketNummer;
                    sendePaket.Generiere0x49LiftPosConfirm();
                    sendePaket.SendPaket(spComPort);

                    if (cbLogScPrimary.Checked)
                    {
                        fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
                    }
                    if (cbLogScHex.Checked)
                    {
                        fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
                    }

                    ZeitMaschineTimeOut = DateTime.Now;
                    AckWaitMaschine = AktiveMaschine;
                    bolMaschineConfirm[AktiveMaschine] = false;
                }
            }

            if (MpAblaufPhase[AktiveMaschine] == EnumMaschinenPhase.Done)
            {
                // Element aus Warteschlage löschen
                queue[AktiveMaschine].del();
                UpdateQueueNeeded = true;
                fnLogToRtbSeriell("QUE: Queueentry removed from machine " + AktiveMaschine, Color.Black);
                MpAblaufPhase[AktiveMaschine] = EnumMaschinenPhase.Idle;
            }
        }
        #endregion

        #region Hilfsfunktionen , LogToRTB, DeleteBytes, DisplayQueue und -Maschinen aktualisieren
        /// <summary>
        /// Removes the first BytesToDel bytes by shifting the rest to the front and zeroing the
        /// freed tail. For example, with offset 10 and 4 deleted, bytes 4..9 move to 0..5, bytes
        /// 6..9 are zeroed and the offset becomes 6. Asking for more than is buffered gives
        /// negative indexes, which end in the caught exception, and the negative offset is logged
        /// and reset to 0.
        /// </summary>
        private void fnDeleteBytes(int BytesToDel)
        {
            for (int i = 0; i < (intInBufferOffset - BytesToDel); i++)
            {
                byarInBuffer[i] = byarInBuffer[i + BytesToDel];
            }

            for (int i = intInBufferOffset - BytesToDel; i < intInBufferOffset; i++)
            {
                try
                {
                    byarInBuffer[i] = 0;
                }
                catch
                {
                    DebugLog.DebugDiagnostics("!!! fnDeleteBytes : intInBufferOffset = " + intInBufferOffset, "fnDeleteBytes", 2, 2);

                }
            }

            intInBufferOffset -= BytesToDel;
            if (intInBufferOffset < 0)
            {
                rtbSeriellLog.Invoke(this.delLogSeriell, "Software-Buffer < 0 ! Bytes: " + intInBufferOffset, Color.Red);
                DebugLog.DebugDiagnostics("!!! fnDeleteBytes : Software-Buffer < 0 ! (Bytes: " + intInBufferOffset, "fnDeleteBytes", 2, 2);
                intInBufferOffset = 0;
            }
        }

        /// <summary>
        /// Must run on the UI thread; other threads reach it through delLogSeriell and Invoke. Past
        /// 500000 characters it cuts 200000 characters starting 39 after the first "QUE: Queueentry
        /// removed", and any exception from that cut is ignored. Each line is appended at the end
        /// in the given color with an HH:mm:ss.fff timestamp.
        /// </summary>
        private void fnLogToRtbSeriell(string strLog, Color color)
        {
            lock (rtbSeriellLog)
            {
                try
                {
                    // Text löschen, wenn zu groß
                    if (rtbSeriellLog.TextLength > 500000)
                    {
                        int pos = rtbSeriellLog.Text.IndexOf("QUE: Queueentry removed") + 39;
                        rtbSeriellLog.Text = rtbSeriellLog.Text.Remove(pos, 200000);
                    }
                }
                catch
                {

                }

                rtbSeriellLog.Select(rtbSeriellLog.Text.Length, 0);

                string zeitstempel = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] ";

                rtbSeriellLog.SelectionColor = color;
                rtbSeriellLog.AppendText(zeitstempel + strLog + "\r\n");

            }
        }

        // Maschinenarray - nicht console sondern rtb

        private void updateMaschinen()
        {

            for (int i = 1; i <= Properties.Settings.Default.IqsNumberOfMachines; i++)
            {
                string strMaschine = "";
                strMaschine = strMaschine + "m:" + i.ToString();
                strMaschine = strMaschine.PadRight(5, ' ') + "v:" + MpVersion[i]; // Maschine:n Version:pn,01,10
                strMaschine = strMaschine.PadRight(17, ' ') + "q:" + queue[i].Anzahl; // q:#
                strMaschine = strMaschine.PadRight(23, ' ') + "c:" + queue[i].Gondel; // c:##
                strMaschine = strMaschine.PadRight(29, ' ') + "p:" + MpAblaufPhase[i]; // Maschine:n p:Phase
                strMaschine = strMaschine.PadRight(55, ' ');

                richTextBoxMaschinen.SelectionLength = 0; // Mono übergeht sonst eine gleich lange Auswahl, und ab 3 Maschinen wächst der Text bei jedem Takt
                richTextBoxMaschinen.SelectionStart = (i - 1) * 55;
                richTextBoxMaschinen.SelectionLength = 55;
                richTextBoxMaschinen.SelectedText = strMaschine;

                richTextBoxMaschinen.SelectionStart = (i - 1) * 55;
                richTextBoxMaschinen.SelectionLength = 55;
                richTextBoxMaschinen.SelectionColor = Color.DarkGray;
                if (MpAblaufPhase[i] < EnumMaschinenPhase.Idle)
                {
                    richTextBoxMaschinen.SelectionColor = Color.Red;
                }
                if (MpAblaufPhase[i] > EnumMaschinenPhase.Idle)
                {
                    richTextBoxMaschinen.SelectionColor = Color.Black;
                }
                if (i == AktiveMaschine)
                {
                    richTextBoxMaschinen.SelectionColor = Color.Blue;
                }

            }
            richTextBoxMaschinen.Update();
        }

        /// <summary>
        /// Rebuilds the tree from scratch, with one header per machine showing counts by priority
        /// (for example "Machine Queue 2  (h:1 f:0 l:0  all:1)") and one child per entry. The same
        /// lines form the ActualQueue snapshot that showqueue sends.
        /// </summary>
        private void updateQueueTreeView()
        {
            treeViewQueue.BeginUpdate();
            treeViewQueue.Nodes.Clear();
            ArrayList alleZeilen = new ArrayList(); // Kopf und Einträge aller Maschinen

            for (int i = 1; i <= Properties.Settings.Default.IqsNumberOfMachines; i++)
            {
                // machine node
                string actmachinestr = "Machine Queue " + i;
                actmachinestr += "  (h:" + queue[i].AnzahlHigh;
                actmachinestr += " f:" + queue[i].AnzahlFifo;
                actmachinestr += " l:" + queue[i].AnzahlLow + "  all:" + queue[i].Anzahl + ")";

                TreeNode machinenode = treeViewQueue.Nodes.Add(actmachinestr);
                alleZeilen.Add(actmachinestr);

                // queue nodes
                foreach (string s in queue[i].QueueString)
                {
                    machinenode.Nodes.Add(s);
                    alleZeilen.Add(s);
                }

                treeViewQueue.ExpandAll();

            }
            ActualQueue = (string[])alleZeilen.ToArray(typeof(string));
            treeViewQueue.EndUpdate();
        }
        #endregion

        #region Diverse Button-Events (OK/Hide/Trayicon Menü)
        /// <summary>
        /// Queues a Normal FIFO test entry for the chosen machine and carrier, with terminal, width
        /// and depth set to 1.
        /// </summary>
        private void btnAddCommand_Click(object sender, System.EventArgs e)

        {
            queue[(int)numericUpDownMaschine.Value].add((UInt16)numericUpDownGondel.Value, 1, 1, 1, "Manueller Testlauf !", (byte)IqsQueue.EnumPrio.FIFO, (byte)IqsQueue.EnumVorgangsArt.Normal); // Vorgangsart = 0 (Holen)
            UpdateQueueNeeded = true;

        }

        private void btnHide_Click(object sender, System.EventArgs e)
        {
            windowHide();
        }

        /// <summary>
        /// Only one of the two tray menu items is enabled at a time, matching whether the window is
        /// visible.
        /// </summary>
        private void windowHide()
        {
            this.Hide();
            this.menuItemShowWindow.Enabled = true;
            this.menuItemHideWindow.Enabled = false;
        }

        private void windowShow()
        {
            this.Show();
            this.menuItemShowWindow.Enabled = false;
            this.menuItemHideWindow.Enabled = true;
        }

        private void menuItemShowWindow_Click(object sender, System.EventArgs e)
        {
            windowShow();
        }

        private void menuItemHideWindow_Click(object sender, System.EventArgs e)
        {
            windowHide();
        }
        #endregion
        // ### Demofunktion ###
        private void timDemo_Tick(object sender, System.EventArgs e)
        {
            timAblauf.Enabled = false;
            MessageBox.Show("IQS will now shutdown, cause it is in demomode!");
            bolErzwungenerDispose = true;
            this.Dispose();
        }


        // ### Log speichern
        private void buttonCopyLog_Click(object sender, System.EventArgs e)
        {
            // Selecting the whole text by range and then clearing the selection puts the full log
            // on the clipboard.
            rtbSeriellLog.Select(0, rtbSeriellLog.TextLength); // SelectAll wählt unter Mono nichts aus
            rtbSeriellLog.Copy();
            rtbSeriellLog.DeselectAll();

        }
        /// <summary>
        /// Runs from the Load event, because the constructor cannot dispose its own form.
        /// bAppDispose also tells FormClosing to skip the quit question.
        /// </summary>
        private void AfterLogin()
        {
            if (bAppDispose)
            {
                this.Dispose();
            }
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            AfterLogin();
        }

        /// <summary>
        /// Cancelling the question keeps the program running; forced or failed-start shutdowns
        /// close without asking.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Die Rückfrage vor dem Schließen stellen: in Dispose ist das Fenster schon zu
            if (!bolErzwungenerDispose && !bAppDispose)
            {
                if (MessageBox.Show("If IQS is not running, no more commands to machines can be send.\n\nRealy quit IQS ?", "Shutdown IQS", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                {
                    // nichts passiert
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Like Manual Add, but the entry is marked Restore, so a lift machine stores that carrier
        /// instead of fetching it.
        /// </summary>
        private void buttonRestore_Click(object sender, EventArgs e)
        {
            queue[(int)numericUpDownMaschine.Value].add((UInt16)numericUpDownGondel.Value, 1, 1, 1, "Manueller Testlauf !", (byte)IqsQueue.EnumPrio.FIFO, (byte)IqsQueue.EnumVorgangsArt.Restore); // Vorgangsart = 1 (Restore)
            UpdateQueueNeeded = true;
        }


        // ### Debugfunktionen ###
        private void button1_Click(object sender, EventArgs e)
        {
            {
                Net2.SendePaket sendePaket = new Net2.SendePaket();
                sendePaket.SenderAdr = (byte)intNet2AdressePc;
                sendePaket.EmpfaengerAdr = (byte)AktiveMaschine;
                sendePaket.PaketNummer = bytPaketNummer;
                sendePaket.Generiere0x57ReqStatus();
                sendePaket.SendPaket(spComPort);

                if (cbLogScPrimary.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.ShortLogPaket(), Color.DarkBlue);
                }
                if (cbLogScHex.Checked)
                {
                    fnLogToRtbSeriell(sendePaket.HexLogPaket(), Color.DarkGray);
                }
            }
        }

        /// <summary>
        /// Hidden debug button: stops the Net2 cycle only. Serial receiving and ACK replies still
        /// run through the port event.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            timAblauf.Enabled = false;

        }

        /// <summary>
        /// Pads the source name to 30 characters and writes the line when the message level is at
        /// least the set level; every call in this form passes 2 and 2, so every call is written.
        /// Debug.WriteLine produces output only in builds that define DEBUG.
        /// </summary>
        public class DebugLog
        {
            public static void DebugDiagnostics(string Debugstring, string Debugquelle, int VerboseLevelMeldung, int VerboseLevelGesetzt)
            {
                while (Debugquelle.Length < 30)
                {
                    Debugquelle += " ";
                }

                string zeitstempel = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] ";


                if (VerboseLevelMeldung >= VerboseLevelGesetzt)
                {
                    Debug.WriteLine(zeitstempel + Debugquelle + ": " + Debugstring);
                }
            }
        }

        private delegate void DelLogToRtb(string strLog, Color color);

        /// <summary>
        /// Numbers are grouped by flow: 0-3 for connecting and idle, 11-16 for the direct flow,
        /// 21-23 for the status query, 31-35 for the restore step and 41-46 for the get step.
        /// updateMaschinen compares phases with Idle by value, so keep everything before Idle below
        /// 3 and every active phase above it.
        /// </summary>
        public enum EnumMaschinenPhase : int // Status-Variable für Übertragungstatus
        {
            NoConnection = 0, // = 0x00
            WaitConnection = 1, // = 0x01
            WaitVersion = 2, // = 0x02
            Idle = 3, // = 0x03 Keine Queue-Verarbeitung
            SendPosCommand = 11, // = 0x0B
            WaitACK = 12, // = 0x0C
            WaitOK = 13, // = 0x0D
            WaitPosReached = 14, // = 0x0E
            WaitConfirm = 15, // = 0x0F
            PosDone = 16, // = 0x10
            StatusRequest = 21, // = 0x15
            StatusWaitACK = 22, // = 0x16
            StatusWaitData = 23, // = 0x17
            ResCmdLiftPos = 31, // = 0x1F
            ResWaitACK = 32, // = 0x20
            ResWaitOK = 33, // = 0x21
            ResWaitPosReach = 34, // = 0x22
            ResWaitConfirm = 35, // = 0x23
            GetCmdLiftPos = 41,// = 0x29
            GetWaitACK = 42,// = 0x2A
            GetWaitOK = 43,// = 0x2B
            GetWaitPosReach = 44,// = 0x2C
            GetWaitConfirm = 45,// = 0x2D
            Done = 46 // = 0x2E
        }
    }
}
