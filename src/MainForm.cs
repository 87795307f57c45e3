/*
 * Runs a receiver OSNR threshold (rOSNR) test on a pair of DUTs from one WinForms form. At startup
 * it loads the DUT list from duts.txt and the channel list from channels.csv under a base folder.
 * The MS9740B and the attenuator are driven over VISA message-based sessions, and the MT1040 over
 * two TCP sockets, one for each module. StartButton_Click configures everything on the UI thread,
 * then TestThread runs on a worker thread. It first steps the attenuation down in 1 dB steps until
 * errors appear, then up in 0.1 dB steps until a 30 s measurement is error free. Fields set before
 * the thread starts (sessions, sockets, currentDirectory, step sizes) are shared with it, and
 * stopRequest ends its loops.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using NationalInstruments.Visa;
using System.Threading;
using Ivi.Visa;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Rendalor.Examples.ZrTest
{
    public class MainForm : Form
    {
        /// <summary>
        /// Session to the MS9740B. It is opened by OpenOsaSession_Click or from visaOSA.Text in
        /// StartButton_Click, and is used by WriteMS9740B, QueryMS9740B and the manual OSA query
        /// and write buttons.
        /// </summary>
        private MessageBasedSession mbOsaSession;
        /// <summary>
        /// Session to the attenuator. WriteATT sends it the command strings that currentAtt builds.
        /// </summary>
        private MessageBasedSession mbAttSession;
        /// <summary>
        /// Both sockets connect to the same address on port 56001 and are replaced on every
        /// CreateMT1040Socket call. This one carries measurement, link and readout commands.
        /// </summary>
        private SimpleClientSocket mt1040SocketRx;
        /// <summary>
        /// Carries setup for the front module. In a loopback test it is not used to start traffic.
        /// </summary>
        private SimpleClientSocket mt1040SocketTx;
        /// <summary>
        /// Written by ButtonStop_Click on the UI thread and polled by the loops in TestThread and
        /// SingleMeasure. TestThread resets it to false at its start.
        /// </summary>
        private bool stopRequest = false;
        /// <summary>
        /// TX and RX item texts passed through ConvertFilename and joined with "_". It is used
        /// inside the per-step file names.
        /// </summary>
        private string dutPairNameShort;
        /// <summary>
        /// Trimmed TX and RX item texts joined with "_". It names the per-pair folder under Result.
        /// </summary>
        private string dutPairNameFull;

        /// <summary>
        /// Keys are the texts shown in comboBoxAtt. StartButton_Click looks up the selected text
        /// here to pick currentAtt.
        /// </summary>
        readonly Dictionary<string, AttSCPI> attMap = new Dictionary<string, AttSCPI>();
        readonly List<double> attList = new List<double>();

        ResourceManager resourceManager;
        AttSCPI currentAtt;
        /// <summary>
        /// Set to baseFolder\Result\&lt;dutPairNameFull&gt;\&lt;currentChannelText&gt;. Every
        /// result file and result.csv is written here.
        /// </summary>
        private string currentDirectory;
        /// <summary>
        /// Parsed from textBoxRoughAttStart. It is the first attenuation of the rough downward
        /// search.
        /// </summary>
        private double startRoughAtt;
        /// <summary>
        /// Fixed to 1 by StartButton_Click. It is subtracted on each rough step.
        /// </summary>
        private double stepRoughAtt;
        /// <summary>
        /// Fixed to 0.1 by StartButton_Click. It is added on each precise step.
        /// </summary>
        private double stepPreciseAtt;
        /// <summary>
        /// Signal width in nm. SingleMeasure places marker A half of it below the signal peak and
        /// marker B half of it above.
        /// </summary>
        private double signalSpan;
        /// <summary>
        /// Trimmed second field of the selected channel line. It prefixes file names and names the
        /// channel folder.
        /// </summary>
        private string currentChannelText;
        /// <summary>
        /// Fourth field of the channel line with "nm" removed. It is sent as the OSA centre
        /// wavelength and passed to currentAtt.Wavelength.
        /// </summary>
        private string wavelength;

        /// <summary>
        /// True when the same list index is chosen for TX and RX. Traffic generation and tuning
        /// trigger then go to the Rx socket only.
        /// </summary>
        bool singleModuleTest = false;
        /// <summary>
        /// "D" when the save combo shows Internal, otherwise "E". It is appended as the target to
        /// the SVXML and PRINT commands.
        /// </summary>
        private string ms9740SaveTo;

        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private TextBox textBoxMT1040address;
        private Button openMT1040Button;
        private Button openAttButton;
        private Button openOsaSession;
        private Button closeSessionButton;
        private GroupBox groupBox3;
        private ComboBox comboBoxRX;
        private Label LabelRx;
        private Label label1;
        private ComboBox comboBoxTX;
        private GroupBox groupBox4;
        private Button buttonStop;
        private Button startButton;
        private GroupBox groupBox5;
        private TextBox readTextBoxOsa;
        private Button writeButtonMT1040;
        private Button queryButtonMT1040;
        private TextBox writeTextBoxMT1040;
        private Button writeButtonATT;
        private Button queryButtonATT;
        private TextBox writeTextBoxATT;
        private TextBox readTextBoxMT1040;
        private TextBox readTextBoxAtt;
        private TextBox writeTextBoxOSA;
        private Button writeButtonOSA;
        private Button queryButtonOSA;
        private GroupBox groupBox7;
        private Label label10;
        private Label label9;
        private Label label13;
        private Label label12;
        private Label label11;
        private TextBox textBoxNoisePosition;
        private TextBox textBoxSignalWidth;
        private TextBox textBoxResult;
        private TextBox textBoxWaitAtt;
        private Label label15;
        private ComboBox comboBoxAtt;
        private Label label22;
        private TextBox textBoxROSNR;
        private GroupBox groupBox9;
        private TextBox textBoxRoughAttStart;
        private Label label2;
        private TextBox visaATT;
        private TextBox visaOSA;
        private Label label19;
        private ComboBox comboBoxChannel;
        private Label label16;
        private Label labelLink;
        private Label rxType;
        private Label txType;
        private ComboBox comboBoxMs9740Save;
        private Label label3;
        private System.ComponentModel.Container components;

        public MainForm()
        {
            InitializeComponent();
            // Index 1 selects "USB", the second of the two items added in InitializeComponent.
            comboBoxMs9740Save.SelectedIndex = 1;

            // baseFolder starts as "." and is replaced here by the rOSNR folder on the desktop.
            // duts.txt, channels.csv and Result all sit under it.
            if (baseFolder == ".")
            {
                baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\rOSNR";
            }


            // 読み込むCSVファイルのパスを指定する
            string filePath = baseFolder + "\\duts.txt";

            // 文字列の一覧をStreamReaderで読み込む
            // 日本語が含まれる場合
            StreamReader sr = new StreamReader(filePath,
            Encoding.GetEncoding("UTF-8"));

            // すべて読み込む
            string stBuffer = sr.ReadToEnd();

            // 使用したストリームを閉じる
            sr.Close();

            // CSVファイルの保存フォルダを変更する
            string csvDir = baseFolder + "\\Result";
            // Directory.CreateDirectory does nothing when the folder already exists.
            if (!File.Exists(csvDir))
            {
                Directory.CreateDirectory(csvDir);
            }

            resourceManager = new ResourceManager();

            // 改行で分割して配列に格納する
            string[] lines = stBuffer.Split('\n');
            // Splitting on '\n' leaves a trailing '\r' on lines from CRLF files. The Trim calls
            // remove it, so a line holding only "\r" counts as blank.
            foreach (string line in lines)
            {
                if (line.Trim() == "")
                {
                    continue;
                }
                // Each line must have at least two comma-separated fields; with fewer, dut[1]
                // throws. The first field is the name and the second the type shown in the Type
                // labels.
                string[] dut = line.Split(',');
                string name = dut[0].Trim();
                string type = dut[1].Trim();
                // The pattern is tested on the untrimmed field, so a space before the name also
                // fails. On failure, break drops this line and every later line.
                if (!Regex.IsMatch(dut[0], "^[0-9a-zA-Z]+$"))
                {
                    MessageBox.Show("Invalid Name in duts.txt. " + name);
                    break;
                }
                // A name of exactly 7 characters is still accepted. Only 8 or more stop the
                // loading.
                if (dut[0].Length > 7)
                {
                    MessageBox.Show("Too Long Name in duts.txt. Must be less than 7. " + name);
                    break;
                }
                // Both lists get one item per accepted line in the same order. StartButton_Click
                // compares their indexes to detect that one DUT was chosen for both sides.
                comboBoxTX.Items.Add(new Dut(name, type));
                comboBoxRX.Items.Add(new Dut(name, type));
            }

            attMap.Add("NM9610B", new MN9610B());
            attMap.Add("VOA1002", new VOA1002());
            attMap.Add("YourVOA", new YourVOA());

            foreach (KeyValuePair<string, AttSCPI> item in attMap)
            {
                comboBoxAtt.Items.Add(item.Key);
            }
            // Selects the second name added to the list.
            comboBoxAtt.SelectedIndex = 1;


            // 読み込むファイルのパスを指定する
            filePath = baseFolder + "\\channels.csv";

            // 文字列の一覧をStreamReaderで読み込む
            // 日本語が含まれる場合
            sr = new StreamReader(filePath,
            Encoding.GetEncoding("UTF-8"));

            // 末尾まで繰り返す
            while (sr.Peek() != -1)
            {
                // CSVファイルの一行を読み込む
                comboBoxChannel.Items.Add(sr.ReadLine());
            }
            sr.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Each session is disposed only if it was opened. The MT1040 sockets are not touched
            // here.
            if (disposing)
            {
                    if (mbOsaSession != null) mbOsaSession.Dispose();
                    if (mbAttSession != null) mbAttSession.Dispose();
                if (components != null) components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls. It sets the defaults the test reads: rough start 13,
        /// attenuator wait 1000 ms, signal width 0.8 nm, noise position 1, and the Internal/USB
        /// save choices.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            groupBox1 = new GroupBox();
            groupBox9 = new GroupBox();
            textBoxRoughAttStart = new TextBox();
            label2 = new Label();
            textBoxWaitAtt = new TextBox();
            label15 = new Label();
            groupBox2 = new GroupBox();
            visaATT = new TextBox();
            visaOSA = new TextBox();
            comboBoxAtt = new ComboBox();
            textBoxMT1040address = new TextBox();
            openMT1040Button = new Button();
            openAttButton = new Button();
            openOsaSession = new Button();
            closeSessionButton = new Button();
            groupBox3 = new GroupBox();
            rxType = new Label();
            txType = new Label();
            comboBoxRX = new ComboBox();
            LabelRx = new Label();
            label1 = new Label();
            comboBoxTX = new ComboBox();
            groupBox4 = new GroupBox();
            label19 = new Label();
            labelLink = new Label();
            comboBoxChannel = new ComboBox();
            label16 = new Label();
            buttonStop = new Button();
            startButton = new Button();
            groupBox5 = new GroupBox();
            label13 = new Label();
            label12 = new Label();
            label11 = new Label();
            readTextBoxOsa = new TextBox();
            writeButtonMT1040 = new Button();
            queryButtonMT1040 = new Button();
            writeTextBoxMT1040 = new TextBox();
            writeButtonATT = new Button();
            queryButtonATT = new Button();
            writeTextBoxATT = new TextBox();
            readTextBoxMT1040 = new TextBox();
            readTextBoxAtt = new TextBox();
            writeTextBoxOSA = new TextBox();
            writeButtonOSA = new Button();
            queryButtonOSA = new Button();
            groupBox7 = new GroupBox();
            comboBoxMs9740Save = new ComboBox();
            label3 = new Label();
            textBoxNoisePosition = new TextBox();
            textBoxSignalWidth = new TextBox();
            label10 = new Label();
            label9 = new Label();
            textBoxResult = new TextBox();
            label22 = new Label();
            textBoxROSNR = new TextBox();
            groupBox1.SuspendLayout();
            groupBox9.SuspendLayout();
            groupBox2.SuspendLayout();
            groupBox3.SuspendLayout();
            groupBox4.SuspendLayout();
            groupBox5.SuspendLayout();
            groupBox7.SuspendLayout();
            SuspendLayout();
            // groupBox1
            groupBox1.Controls.Add(groupBox9);
            groupBox1.Controls.Add(textBoxWaitAtt);
            groupBox1.Controls.Add(label15);
            groupBox1.Location = new Point(13, 378);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(480, 141);
            groupBox1.TabIndex = 37;
            groupBox1.TabStop = false;
            groupBox1.Text = "ATT";
            // groupBox9
            groupBox9.Controls.Add(textBoxRoughAttStart);
            groupBox9.Controls.Add(label2);
            groupBox9.Location = new Point(17, 21);
            groupBox9.Name = "groupBox9";
            groupBox9.Size = new Size(320, 52);
            groupBox9.TabIndex = 45;
            groupBox9.TabStop = false;
            groupBox9.Text = "rOSNR Rough Detection";
            groupBox9.Enter += new EventHandler(groupBox9_Enter);
            // textBoxRoughAttStart
            textBoxRoughAttStart.Location = new Point(50, 24);
            textBoxRoughAttStart.Name = "textBoxRoughAttStart";
            textBoxRoughAttStart.Size = new Size(56, 22);
            textBoxRoughAttStart.TabIndex = 1;
            textBoxRoughAttStart.Text = "13";
            // label2
            label2.AutoSize = true;
            label2.Location = new Point(6, 28);
            label2.Name = "label2";
            label2.Size = new Size(38, 15);
            label2.TabIndex = 0;
            label2.Text = "Start";
            // textBoxWaitAtt
            textBoxWaitAtt.Location = new Point(413, 29);
            textBoxWaitAtt.Name = "textBoxWaitAtt";
            textBoxWaitAtt.Size = new Size(45, 22);
            textBoxWaitAtt.TabIndex = 42;
            textBoxWaitAtt.Text = "1000";
            // label15
            label15.AutoSize = true;
            label15.Location = new Point(346, 32);
            label15.Name = "label15";
            label15.Size = new Size(61, 15);
            label15.TabIndex = 41;
            label15.Text = "Wait(ms)";
            // groupBox2
            groupBox2.Controls.Add(visaATT);
            groupBox2.Controls.Add(visaOSA);
            groupBox2.Controls.Add(comboBoxAtt);
            groupBox2.Controls.Add(textBoxMT1040address);
            groupBox2.Controls.Add(openMT1040Button);
            groupBox2.Controls.Add(openAttButton);
            groupBox2.Controls.Add(openOsaSession);
            groupBox2.Controls.Add(closeSessionButton);
            groupBox2.Location = new Point(12, 3);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(663, 104);
            groupBox2.TabIndex = 40;
            groupBox2.TabStop = false;
            groupBox2.Text = "Instruments";
            // visaATT
            visaATT.Location = new Point(238, 67);
            visaATT.Name = "visaATT";
            visaATT.Size = new Size(168, 22);
            visaATT.TabIndex = 47;
            visaATT.Text = "TCPIP0::192.168.1.6::inst0::INSTR";
            // visaOSA
            visaOSA.Location = new Point(23, 65);
            visaOSA.Name = "visaOSA";
            visaOSA.Size = new Size(194, 22);
            visaOSA.TabIndex = 46;
            visaOSA.Text = "TCPIP0::192.168.1.10::inst0::INSTR";
            // comboBoxAtt
            comboBoxAtt.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxAtt.FormattingEnabled = true;
            comboBoxAtt.Location = new Point(238, 9);
            comboBoxAtt.Name = "comboBoxAtt";
            comboBoxAtt.Size = new Size(170, 23);
            comboBoxAtt.TabIndex = 45;
            // textBoxMT1040address
            textBoxMT1040address.Location = new Point(433, 67);
            textBoxMT1040address.Name = "textBoxMT1040address";
            textBoxMT1040address.Size = new Size(188, 22);
            textBoxMT1040address.TabIndex = 43;
            textBoxMT1040address.Text = "192.168.1.2";
            // openMT1040Button
            openMT1040Button.Location = new Point(433, 34);
            openMT1040Button.Name = "openMT1040Button";
            openMT1040Button.Size = new Size(188, 25);
            openMT1040Button.TabIndex = 42;
            openMT1040Button.Text = "MT1040";
            openMT1040Button.UseVisualStyleBackColor = true;
            openMT1040Button.Click += new EventHandler(OpenMT1040Button_Click);
            // openAttButton
            openAttButton.Location = new Point(238, 34);
            openAttButton.Name = "openAttButton";
            openAttButton.Size = new Size(170, 25);
            openAttButton.TabIndex = 41;
            openAttButton.Text = "VOA";
            openAttButton.UseVisualStyleBackColor = true;
            openAttButton.Click += new EventHandler(OpenAttButton_Click);
            // openOsaSession
            openOsaSession.Location = new Point(23, 34);
            openOsaSession.Name = "openOsaSession";
            openOsaSession.Size = new Size(194, 25);
            openOsaSession.TabIndex = 40;
            openOsaSession.Text = "MS9740B";
            openOsaSession.Click += new EventHandler(OpenOsaSession_Click);
            // closeSessionButton
            closeSessionButton.Location = new Point(122, 7);
            closeSessionButton.Name = "closeSessionButton";
            closeSessionButton.Size = new Size(95, 25);
            closeSessionButton.TabIndex = 48;
            closeSessionButton.Text = "Close";
            closeSessionButton.Click += new EventHandler(CloseSession_Click);
            // groupBox3
            groupBox3.BackColor = Color.FromArgb(255, 255, 192);
            groupBox3.Controls.Add(rxType);
            groupBox3.Controls.Add(txType);
            groupBox3.Controls.Add(comboBoxRX);
            groupBox3.Controls.Add(LabelRx);
            groupBox3.Controls.Add(label1);
            groupBox3.Controls.Add(comboBoxTX);
            groupBox3.Font = new Font("MS UI Gothic", 10.2F, FontStyle.Bold, GraphicsUnit.Point, 128);
            groupBox3.Location = new Point(12, 114);
            groupBox3.Name = "groupBox3";
            groupBox3.Size = new Size(663, 107);
            groupBox3.TabIndex = 41;
            groupBox3.TabStop = false;
            groupBox3.Text = "DUT";
            // rxType
            rxType.AutoSize = true;
            rxType.Location = new Point(376, 73);
            rxType.Name = "rxType";
            rxType.Size = new Size(47, 17);
            rxType.TabIndex = 35;
            rxType.Text = "Type";
            // txType
            txType.AutoSize = true;
            txType.Location = new Point(57, 73);
            txType.Name = "txType";
            txType.Size = new Size(47, 17);
            txType.TabIndex = 34;
            txType.Text = "Type";
            // comboBoxRX
            comboBoxRX.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxRX.Font = new Font("MS UI Gothic", 16.2F, FontStyle.Regular, GraphicsUnit.Point, 128);
            comboBoxRX.FormattingEnabled = true;
            comboBoxRX.Location = new Point(375, 21);
            comboBoxRX.Name = "comboBoxRX";
            comboBoxRX.Size = new Size(272, 35);
            comboBoxRX.TabIndex = 33;
            comboBoxRX.SelectedIndexChanged += new EventHandler(ComboBoxRX_SelectedIndexChanged);
            // LabelRx
            LabelRx.AutoSize = true;
            LabelRx.Font = new Font("MS UI Gothic", 16.2F, FontStyle.Bold, GraphicsUnit.Point, 128);
            LabelRx.Location = new Point(330, 25);
            LabelRx.Name = "LabelRx";
            LabelRx.Size = new Size(49, 28);
            LabelRx.TabIndex = 32;
            LabelRx.Text = "RX";
            // label1
            label1.AutoSize = true;
            label1.Font = new Font("MS UI Gothic", 16.2F, FontStyle.Bold, GraphicsUnit.Point, 128);
            label1.Location = new Point(6, 25);
            label1.Name = "label1";
            label1.Size = new Size(48, 28);
            label1.TabIndex = 31;
            label1.Text = "TX";
            // comboBoxTX
            comboBoxTX.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxTX.Font = new Font("MS UI Gothic", 16.2F, FontStyle.Regular, GraphicsUnit.Point, 128);
            comboBoxTX.FormattingEnabled = true;
            comboBoxTX.Location = new Point(60, 21);
            comboBoxTX.Name = "comboBoxTX";
            comboBoxTX.Size = new Size(264, 35);
            comboBoxTX.TabIndex = 30;
            comboBoxTX.SelectedIndexChanged += new EventHandler(ComboBoxTX_SelectedIndexChanged);
            // groupBox4
            groupBox4.Controls.Add(label19);
            groupBox4.Controls.Add(labelLink);
            groupBox4.Controls.Add(comboBoxChannel);
            groupBox4.Controls.Add(label16);
            groupBox4.Controls.Add(buttonStop);
            groupBox4.Controls.Add(startButton);
            groupBox4.Location = new Point(13, 236);
            groupBox4.Name = "groupBox4";
            groupBox4.Size = new Size(662, 136);
            groupBox4.TabIndex = 42;
            groupBox4.TabStop = false;
            groupBox4.Text = "Test";
            // label19
            label19.AutoSize = true;
            label19.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            label19.Location = new Point(17, 24);
            label19.Name = "label19";
            label19.Size = new Size(76, 20);
            label19.TabIndex = 44;
            label19.Text = "Channel";
            // labelLink
            labelLink.AutoSize = true;
            labelLink.Location = new Point(544, 100);
            labelLink.Name = "labelLink";
            labelLink.Size = new Size(31, 15);
            labelLink.TabIndex = 51;
            labelLink.Text = "---";
            // comboBoxChannel
            comboBoxChannel.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxChannel.Font = new Font("MS UI Gothic", 13.8F, FontStyle.Regular, GraphicsUnit.Point, 128);
            comboBoxChannel.FormattingEnabled = true;
            comboBoxChannel.Location = new Point(99, 21);
            comboBoxChannel.Name = "comboBoxChannel";
            comboBoxChannel.Size = new Size(464, 31);
            comboBoxChannel.TabIndex = 43;
            // label16
            label16.AutoSize = true;
            label16.Location = new Point(482, 100);
            label16.Name = "label16";
            label16.Size = new Size(38, 15);
            label16.TabIndex = 50;
            label16.Text = "LINK";
            // buttonStop
            buttonStop.Location = new Point(169, 73);
            buttonStop.Name = "buttonStop";
            buttonStop.Size = new Size(105, 42);
            buttonStop.TabIndex = 37;
            buttonStop.Text = "Stop";
            buttonStop.UseVisualStyleBackColor = true;
            buttonStop.Click += new EventHandler(ButtonStop_Click);
            // startButton
            startButton.Font = new Font("MS UI Gothic", 13.8F, FontStyle.Bold, GraphicsUnit.Point, 128);
            startButton.Location = new Point(22, 73);
            startButton.Name = "startButton";
            startButton.Size = new Size(124, 42);
            startButton.TabIndex = 36;
            startButton.Text = "Start";
            startButton.UseVisualStyleBackColor = true;
            startButton.Click += new EventHandler(StartButton_Click);
            // groupBox5
            groupBox5.Controls.Add(label13);
            groupBox5.Controls.Add(label12);
            groupBox5.Controls.Add(label11);
            groupBox5.Controls.Add(readTextBoxOsa);
            groupBox5.Controls.Add(writeButtonMT1040);
            groupBox5.Controls.Add(queryButtonMT1040);
            groupBox5.Controls.Add(writeTextBoxMT1040);
            groupBox5.Controls.Add(writeButtonATT);
            groupBox5.Controls.Add(queryButtonATT);
            groupBox5.Controls.Add(writeTextBoxATT);
            groupBox5.Controls.Add(readTextBoxMT1040);
            groupBox5.Controls.Add(readTextBoxAtt);
            groupBox5.Controls.Add(writeTextBoxOSA);
            groupBox5.Controls.Add(writeButtonOSA);
            groupBox5.Controls.Add(queryButtonOSA);
            groupBox5.Location = new Point(13, 538);
            groupBox5.Name = "groupBox5";
            groupBox5.Size = new Size(1048, 227);
            groupBox5.TabIndex = 43;
            groupBox5.TabStop = false;
            groupBox5.Text = "Inst. Detail";
            // label13
            label13.AutoSize = true;
            label13.Location = new Point(372, 18);
            label13.Name = "label13";
            label13.Size = new Size(36, 15);
            label13.TabIndex = 43;
            label13.Text = "VOA";
            // label12
            label12.AutoSize = true;
            label12.Location = new Point(712, 22);
            label12.Name = "label12";
            label12.Size = new Size(69, 15);
            label12.TabIndex = 42;
            label12.Text = "MT1040B";
            // label11
            label11.AutoSize = true;
            label11.Location = new Point(12, 22);
            label11.Name = "label11";
            label11.Size = new Size(69, 15);
            label11.TabIndex = 41;
            label11.Text = "MS9740B";
            // readTextBoxOsa
            readTextBoxOsa.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            readTextBoxOsa.Location = new Point(11, 100);
            readTextBoxOsa.Multiline = true;
            readTextBoxOsa.Name = "readTextBoxOsa";
            readTextBoxOsa.ReadOnly = true;
            readTextBoxOsa.ScrollBars = ScrollBars.Vertical;
            readTextBoxOsa.Size = new Size(358, 93);
            readTextBoxOsa.TabIndex = 40;
            readTextBoxOsa.TabStop = false;
            // writeButtonMT1040
            writeButtonMT1040.Location = new Point(825, 68);
            writeButtonMT1040.Name = "writeButtonMT1040";
            writeButtonMT1040.Size = new Size(103, 26);
            writeButtonMT1040.TabIndex = 38;
            writeButtonMT1040.Text = "Write";
            writeButtonMT1040.Click += new EventHandler(WriteButtonMT1040_Click);
            // queryButtonMT1040
            queryButtonMT1040.Location = new Point(715, 68);
            queryButtonMT1040.Name = "queryButtonMT1040";
            queryButtonMT1040.Size = new Size(104, 26);
            queryButtonMT1040.TabIndex = 37;
            queryButtonMT1040.Text = "Query";
            queryButtonMT1040.Click += new EventHandler(QueryButtonMT1040_Click);
            // writeTextBoxMT1040
            writeTextBoxMT1040.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            writeTextBoxMT1040.Location = new Point(715, 40);
            writeTextBoxMT1040.Name = "writeTextBoxMT1040";
            writeTextBoxMT1040.Size = new Size(327, 22);
            writeTextBoxMT1040.TabIndex = 36;
            writeTextBoxMT1040.Text = "*IDN?\\n";
            // writeButtonATT
            writeButtonATT.Location = new Point(485, 68);
            writeButtonATT.Name = "writeButtonATT";
            writeButtonATT.Size = new Size(103, 26);
            writeButtonATT.TabIndex = 34;
            writeButtonATT.Text = "Write";
            writeButtonATT.Click += new EventHandler(WriteButtonATT_Click);
            // queryButtonATT
            queryButtonATT.Location = new Point(375, 68);
            queryButtonATT.Name = "queryButtonATT";
            queryButtonATT.Size = new Size(104, 26);
            queryButtonATT.TabIndex = 33;
            queryButtonATT.Text = "Query";
            queryButtonATT.Click += new EventHandler(QueryButtonATT_Click);
            // writeTextBoxATT
            writeTextBoxATT.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            writeTextBoxATT.Location = new Point(375, 40);
            writeTextBoxATT.Name = "writeTextBoxATT";
            writeTextBoxATT.Size = new Size(323, 22);
            writeTextBoxATT.TabIndex = 32;
            writeTextBoxATT.Text = "*IDN?\\n";
            // readTextBoxMT1040
            readTextBoxMT1040.Location = new Point(715, 102);
            readTextBoxMT1040.Multiline = true;
            readTextBoxMT1040.Name = "readTextBoxMT1040";
            readTextBoxMT1040.ReadOnly = true;
            readTextBoxMT1040.ScrollBars = ScrollBars.Vertical;
            readTextBoxMT1040.Size = new Size(327, 91);
            readTextBoxMT1040.TabIndex = 31;
            // readTextBoxAtt
            readTextBoxAtt.Location = new Point(375, 102);
            readTextBoxAtt.Multiline = true;
            readTextBoxAtt.Name = "readTextBoxAtt";
            readTextBoxAtt.ReadOnly = true;
            readTextBoxAtt.ScrollBars = ScrollBars.Vertical;
            readTextBoxAtt.Size = new Size(320, 91);
            readTextBoxAtt.TabIndex = 30;
            // writeTextBoxOSA
            writeTextBoxOSA.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            writeTextBoxOSA.Location = new Point(15, 40);
            writeTextBoxOSA.Name = "writeTextBoxOSA";
            writeTextBoxOSA.Size = new Size(351, 22);
            writeTextBoxOSA.TabIndex = 25;
            writeTextBoxOSA.Text = "*IDN?\\n";
            // writeButtonOSA
            writeButtonOSA.Location = new Point(135, 68);
            writeButtonOSA.Name = "writeButtonOSA";
            writeButtonOSA.Size = new Size(103, 26);
            writeButtonOSA.TabIndex = 27;
            writeButtonOSA.Text = "Write";
            writeButtonOSA.Click += new EventHandler(Write_Click);
            // queryButtonOSA
            queryButtonOSA.Location = new Point(25, 68);
            queryButtonOSA.Name = "queryButtonOSA";
            queryButtonOSA.Size = new Size(104, 26);
            queryButtonOSA.TabIndex = 26;
            queryButtonOSA.Text = "Query";
            queryButtonOSA.Click += new EventHandler(Query_Click);
            // groupBox7
            groupBox7.Controls.Add(comboBoxMs9740Save);
            groupBox7.Controls.Add(label3);
            groupBox7.Controls.Add(textBoxNoisePosition);
            groupBox7.Controls.Add(textBoxSignalWidth);
            groupBox7.Controls.Add(label10);
            groupBox7.Controls.Add(label9);
            groupBox7.Location = new Point(697, 82);
            groupBox7.Name = "groupBox7";
            groupBox7.Size = new Size(635, 64);
            groupBox7.TabIndex = 45;
            groupBox7.TabStop = false;
            groupBox7.Text = "MS9740B Default Value";
            // comboBoxMs9740Save
            comboBoxMs9740Save.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxMs9740Save.FormattingEnabled = true;
            comboBoxMs9740Save.Items.AddRange(new object[] { "Internal", "USB" });
            comboBoxMs9740Save.Location = new Point(508, 28);
            comboBoxMs9740Save.Name = "comboBoxMs9740Save";
            comboBoxMs9740Save.Size = new Size(90, 23);
            comboBoxMs9740Save.TabIndex = 15;
            // label3
            label3.AutoSize = true;
            label3.Location = new Point(439, 31);
            label3.Name = "label3";
            label3.Size = new Size(56, 15);
            label3.TabIndex = 14;
            label3.Text = "Save to";
            label3.TextAlign = ContentAlignment.TopCenter;
            // textBoxNoisePosition
            textBoxNoisePosition.Location = new Point(348, 28);
            textBoxNoisePosition.Name = "textBoxNoisePosition";
            textBoxNoisePosition.Size = new Size(56, 22);
            textBoxNoisePosition.TabIndex = 13;
            textBoxNoisePosition.Text = "1";
            // textBoxSignalWidth
            textBoxSignalWidth.Location = new Point(157, 25);
            textBoxSignalWidth.Name = "textBoxSignalWidth";
            textBoxSignalWidth.Size = new Size(41, 22);
            textBoxSignalWidth.TabIndex = 12;
            textBoxSignalWidth.Text = "0.8";
            // label10
            label10.AutoSize = true;
            label10.Location = new Point(214, 31);
            label10.Name = "label10";
            label10.Size = new Size(128, 15);
            label10.TabIndex = 3;
            label10.Text = "Noise Position(nm)";
            // label9
            label9.AutoSize = true;
            label9.Location = new Point(34, 28);
            label9.Name = "label9";
            label9.Size = new Size(117, 15);
            label9.TabIndex = 2;
            label9.Text = "Signal Width (nm)";
            // textBoxResult
            textBoxResult.Location = new Point(697, 161);
            textBoxResult.Multiline = true;
            textBoxResult.Name = "textBoxResult";
            textBoxResult.ScrollBars = ScrollBars.Vertical;
            textBoxResult.Size = new Size(676, 232);
            textBoxResult.TabIndex = 47;
            // label22
            label22.AutoSize = true;
            label22.Location = new Point(706, 402);
            label22.Name = "label22";
            label22.Size = new Size(51, 15);
            label22.TabIndex = 48;
            label22.Text = "rOSNR";
            // textBoxROSNR
            textBoxROSNR.Location = new Point(763, 399);
            textBoxROSNR.Name = "textBoxROSNR";
            textBoxROSNR.ReadOnly = true;
            textBoxROSNR.Size = new Size(459, 22);
            textBoxROSNR.TabIndex = 49;
            // MainForm
            AutoScaleBaseSize = new Size(7, 15);
            ClientSize = new Size(1397, 781);
            Controls.Add(textBoxROSNR);
            Controls.Add(label22);
            Controls.Add(textBoxResult);
            Controls.Add(groupBox7);
            Controls.Add(groupBox5);
            Controls.Add(groupBox4);
            Controls.Add(groupBox3);
            Controls.Add(groupBox2);
            Controls.Add(groupBox1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimumSize = new Size(413, 365);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ZR/ZR+ Test v1.01";
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            groupBox9.ResumeLayout(false);
            groupBox9.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            groupBox3.ResumeLayout(false);
            groupBox3.PerformLayout();
            groupBox4.ResumeLayout(false);
            groupBox4.PerformLayout();
            groupBox5.ResumeLayout(false);
            groupBox5.PerformLayout();
            groupBox7.ResumeLayout(false);
            groupBox7.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// "." is a marker value that the constructor replaces with the desktop folder.
        /// </summary>
        private static string baseFolder = ".";
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }

        #region Methods
        #region Sessions

        /// <summary>
        /// Opens OSA session.
        /// </summary>
        private void OpenOsaSession_Click(object sender, EventArgs e)
        {
            using (var sr = new SelectResource())
            {
                // CreateResource returns null when the dialog is cancelled or opening fails; the
                // session and address already there then stay.
                MessageBasedSession session = CreateResource(sr);
                if (session == null) return;
                mbOsaSession = session;
                // Allows OSA replies up to 10 s, which QueryMS9740B relies on while waiting for
                // sweeps with *OPC?.
                mbOsaSession.TimeoutMilliseconds = 10000;
                visaOSA.Text = sr.ResourceName;
            }
        }

        /// <summary>
        /// Opens ATT session.
        /// </summary>
        private void OpenAttButton_Click(object sender, EventArgs e)
        {
            using (var sr = new SelectResource())
            {
                MessageBasedSession session = CreateResource(sr);
                if (session == null) return;
                mbAttSession = session;
                visaATT.Text = sr.ResourceName;
            }
        }

        /// <summary>
        /// Shows the resource selection dialog. It returns the opened session, or null when the
        /// dialog is cancelled, when the resource is not message-based, or when opening fails. In
        /// the failure cases a message box explains the error first, and finally restores the
        /// cursor on every path.
        /// </summary>
        private MessageBasedSession CreateResource(SelectResource sr)
        {
            if (DialogResult.OK == sr.ShowDialog(this))
            {
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    return (MessageBasedSession)resourceManager.Open(sr.ResourceName);
                }
                catch (InvalidCastException)
                {
                    MessageBox.Show("Resource selected must be a message-based session");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }

            return null;
        }

        /// <summary>
        /// Closes OSA and ATT session.
        /// </summary>
        private void CloseSession_Click(object sender, EventArgs e)
        {
            // The fields keep the disposed sessions. StartButton_Click opens new ones from the
            // address boxes.
            mbOsaSession.Dispose();
            mbAttSession.Dispose();
        }

        #endregion

        #region Common
        /// <summary>
        /// Sends exactly the typed text after escape conversion, so no terminator is added unless
        /// "\n" is typed, as in the default "*IDN?\n". The reply is shown with its CR and LF turned
        /// back into visible escapes.
        /// </summary>
        private void Query_Click(object sender, EventArgs e)
        {
            readTextBoxOsa.Text = string.Empty;

            Cursor.Current = Cursors.WaitCursor;
            try
            {
                string command = ReplaceCommonEscapeSequences(writeTextBoxOSA.Text);
                mbOsaSession.RawIO.Write(command);
                readTextBoxOsa.Text = InsertCommonEscapeSequences(mbOsaSession.RawIO.ReadString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        private void Write_Click(object sender, EventArgs e)
        {
            try
            {
                string command = ReplaceCommonEscapeSequences(writeTextBoxOSA.Text);
                mbOsaSession.RawIO.Write(command);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Replaces common escape sequences with actual characters.
        /// </summary>
        private string ReplaceCommonEscapeSequences(string s)
        {
            // Turns typed escape text into control characters. For example, the box text *IDN?\n,
            // with a backslash and an n, becomes "*IDN?" followed by a real line feed.
            return s.Replace("\\n", "\n").Replace("\\r", "\r");
        }

        /// <summary>
        /// Inserts common escape sequences.
        /// </summary>
        private string InsertCommonEscapeSequences(string s)
        {
            // Inverse of ReplaceCommonEscapeSequences, so reply line endings show as \n and \r in
            // a single-line view.
            return s.Replace("\n", "\\n").Replace("\r", "\\r");
        }
        #endregion
        #endregion

        /// <summary>
        /// Connects, runs the module setup or reconnect, shows the identification reply, then
        /// closes both sockets again. StartButton_Click creates its own sockets later.
        /// </summary>
        private void OpenMT1040Button_Click(object sender, EventArgs e)
        {
            CreateMT1040Socket();
            mt1040SocketTx.Close();
            mt1040SocketRx.Close();
        }

        /// <summary>
        /// Opens two new sockets to the address box on port 56001. A reply of "-1" to INST:CAT? on
        /// the Tx socket is taken to mean nothing is running. The code then starts the application
        /// on module 1 port 1 for Tx and on module 2 port 1 for Rx, opens its GUI, waits for idle
        /// with *OPC?, and sets the interface type and forced mode. Otherwise each socket connects
        /// to an already running instance whose ID is parsed from INST:CAT?.
        /// </summary>
        private void CreateMT1040Socket()
        {
            string moduleId = "";
            mt1040SocketTx = new SimpleClientSocket(textBoxMT1040address.Text, 56001);
            mt1040SocketRx = new SimpleClientSocket(textBoxMT1040address.Text, 56001);
            string installed = QueryMT1040Tx("INST:CAT?");
            if (installed == "-1")
            {
                mt1040SocketTx.WriteString("INST:STAR TP-BERT-ETH,1-PORT1");
                QueryMT1040Tx("SYST:ERR?");
                moduleId = QueryMT1040Tx("INST?");
                // The ID returned by INST? is reused so the GUI attaches to the instance just
                // started.
                mt1040SocketTx.WriteString("INST:STAR:GUI " + moduleId);
                QueryMT1040Tx("SYST:ERR?");
                mt1040SocketTx.WriteString("SYST:WAIT:IDLE");
                QueryMT1040Tx("*OPC?");
                
                mt1040SocketTx.WriteString("ETHernet:PORT1:ITYPe QSFPDD");
                mt1040SocketTx.WriteString("ETH:PORT1:MODE FORC");
                QueryMT1040Tx("SYST:ERR?");

                mt1040SocketRx.WriteString("INST:STAR TP-BERT-ETH,2-PORT1");
                moduleId = QueryMT1040Rx("INST?");
                mt1040SocketRx.WriteString("INST:STAR:GUI " + moduleId);
                mt1040SocketRx.WriteString("SYST:WAIT:IDLE");
                QueryMT1040Rx("*OPC?");
                
                mt1040SocketRx.WriteString("ETHernet:PORT1:ITYPe QSFPDD");
                mt1040SocketRx.WriteString("ETH:PORT1:MODE FORC");
            }
            else
            {
                // The IDs come from separate INST:CAT? queries on each socket. GetFirstModuleId
                // takes the first ID and GetSecondModuleId the one from the second group.
                WriteMT1040_Tx("INST:CONN " + GetFirstModuleId());
                WriteMT1040_Rx("INST:CONN " + GetSecondModuleId());
            }
            readTextBoxMT1040.Text = QueryMT1040Tx("*IDN?");
            readTextBoxMT1040.Text = QueryMT1040Rx("*IDN?");
        }


        /// <summary>
        /// Order matters. Earlier sockets and sessions are released, the selections are checked,
        /// and the modules are configured and tuned over fresh sockets that are then closed. After
        /// the guide dialogs, the sessions are opened and the OSA prepared, the user's width and
        /// start attenuation are read, and the result folder is created. Finally the sessions and
        /// sockets are reopened for the worker thread.
        /// </summary>
        private void StartButton_Click(object sender, EventArgs e)
        {
            if (mt1040SocketTx != null)
            {
                mt1040SocketTx.Close();
            }
            if (mt1040SocketRx != null)
            {
                mt1040SocketRx.Close();
            }

            if (mbOsaSession != null) mbOsaSession.Dispose();
            if (mbAttSession != null) mbAttSession.Dispose();


            // By this point the earlier sockets and sessions have already been released, so an
            // early return leaves nothing open.
            if (comboBoxRX.SelectedIndex == -1 || comboBoxTX.SelectedIndex == -1)
            {
                MessageBox.Show("DUT is not selected");
                return;
            }

            // Equal indexes mean one DUT serves both sides through a loopback on the rear module.
            if (comboBoxRX.SelectedIndex == comboBoxTX.SelectedIndex)
            {
                MessageBox.Show("INSERT DUT to REAR module and connect LOOPBACK");
                singleModuleTest = true;
            }
            else
            {
                MessageBox.Show("INSERT " + comboBoxTX.SelectedItem.ToString() + " to FRONT Module\nINSERT " + comboBoxRX.SelectedItem.ToString() + " to REAR Module");
                singleModuleTest = false;
            }

            // The insertion prompt above is shown before this check, so it appears even when no
            // channel is chosen.
            if (comboBoxChannel.SelectedIndex == -1)
            {
                MessageBox.Show("Channel Not Selected");
                return;
            }

            CreateMT1040Socket();
            // The Type label holds Dut.Type from the combo handlers. "ZR" maps to ZR and "ZR+" to
            // ZRP; any other text, including the initial "Type", maps to CUST.
            if (txType.Text == "ZR")
            {
                WriteMT1040_Tx("ETH:PORT1:QSFPDD ZR");
            }
            else if (txType.Text == "ZR+")
            {
                WriteMT1040_Tx("ETH:PORT1:QSFPDD ZRP");
            }
            else
            {
                WriteMT1040_Tx("ETH:PORT1:QSFPDD CUST");
            }

            if (rxType.Text == "ZR")
            {
                WriteMT1040_Rx("ETH:PORT1:QSFPDD ZR");
            }
            else if (rxType.Text == "ZR+")
            {
                WriteMT1040_Rx("ETH:PORT1:QSFPDD ZRP");
            }
            else
            {
                WriteMT1040_Rx("ETH:PORT1:QSFPDD CUST");
            }

            MT1040Guide mt1040Guide = new MT1040Guide();
            string selectedChannel = comboBoxChannel.SelectedItem.ToString();
            // Example: a line whose first two fields are "G1" and "CH12" gives grid "G1" and ch
            // "12". Spaces around the fields are kept in both values.
            string[] tokens = selectedChannel.Split(',');
            string grid = tokens[0];
            string ch = tokens[1].Replace("CH", "");
            WriteMT1040_Tx($"PMOD:PORT1:CMIS:TUN:GRDS {grid}");
            WriteMT1040_Tx($"PMOD:PORT1:CMIS:TUN:CHAN {ch}");
            WriteMT1040_Rx($"PMOD:PORT1:CMIS:TUN:GRDS {grid}");
            WriteMT1040_Rx($"PMOD:PORT1:CMIS:TUN:CHAN {ch}");
            
            // The tuning trigger goes only to the module that transmits: the rear (Rx) module in
            // loopback, otherwise the front (Tx) module.
            if (singleModuleTest)
            {
                WriteMT1040_Rx("PMOD:PORT1:CMIS:TUN:TRGP 0");
            }
            else
            {
                WriteMT1040_Tx("PMOD:PORT1:CMIS:TUN:TRGP 0");
            }

            mt1040SocketTx.Close();
            mt1040SocketRx.Close();

            // The third channel field appears in the guide dialog text only.
            mt1040Guide.Grid(grid + ", Channel " + ch + ", " + tokens[2]);
            mt1040Guide.ShowDialog();
            mt1040Guide.Dispose();

            currentChannelText = comboBoxChannel.SelectedItem.ToString().Split(',')[1].Trim();
            wavelength = comboBoxChannel.SelectedItem.ToString().Split(',')[3].Replace("nm", "").Trim();

            // The combo lists exactly the attMap keys, so the lookup finds the selected driver.
            currentAtt = attMap[comboBoxAtt.SelectedItem.ToString()];
            // These sessions are disposed and opened again below.
            mbOsaSession = (MessageBasedSession)resourceManager.Open(visaOSA.Text);
            mbOsaSession.TimeoutMilliseconds = 10000;
            mbAttSession = (MessageBasedSession)resourceManager.Open(visaATT.Text);

            // Sets the attenuation command for 50.0 before the OSA auto-measure, so the analyser
            // first looks at the signal attenuated by that amount.
            WriteATT(currentAtt.Attenuation(50.0));
            WriteMS9740B("AUT");
            // The *OPC? reply is read and discarded. This blocks until the OSA answers, or until
            // the 10 s timeout.
            QueryMS9740B("*OPC?");

            WriteMS9740B("CNT " + wavelength);
            WriteMS9740B("SRT");

            SignalWidthDialog signalWidthDialog = new SignalWidthDialog();
            signalWidthDialog.Signalwidth(textBoxSignalWidth.Text);
            signalWidthDialog.ShowDialog();
            // The edited width goes back into the box. It is later parsed into signalSpan and read
            // again by TestThread for the integration setting.
            textBoxSignalWidth.Text = signalWidthDialog.Signalwidth();
            signalWidthDialog.Dispose();

            AttGuide attGuide = new AttGuide();
            attGuide.ShowDialog();
            // The guide's value becomes the rough start and must parse as a number at
            // startRoughAtt.
            textBoxRoughAttStart.Text = attGuide.startATT();
            attGuide.Dispose();

            readTextBoxAtt.Text = "";
            readTextBoxMT1040.Text = "";
            readTextBoxOsa.Text = "";
            textBoxResult.Text = "";
            // Example: an item text "AB-1 x/2" becomes "AB1x2". Underscores are removed inside
            // names, so the "_" joining TX and RX is unambiguous.
            dutPairNameShort = ConvertFilename(comboBoxTX.SelectedItem.ToString()) + "_" + ConvertFilename(comboBoxRX.SelectedItem.ToString());
            dutPairNameFull = comboBoxTX.SelectedItem.ToString().Trim() + "_" + comboBoxRX.SelectedItem.ToString().Trim();
            // Header of the result table. AddResultTable appends lines below it and writes the
            // whole table to result.csv.
            string title = "ATT,OSRN(OSA),OSNR(MT1040),CORRBITS(Ratio),UncorrError\r\n";
            textBoxResult.Text = title;


            currentDirectory = baseFolder + "\\Result\\" + dutPairNameFull + "\\" + currentChannelText;
            // A run stops at this point if the folder for this DUT pair and channel already
            // exists, so earlier results are never overwritten; the sessions opened above are
            // disposed.
            if (Directory.Exists(currentDirectory))
            {
                MessageBox.Show("Folder Exists");
                mbAttSession.Dispose();
                mbOsaSession.Dispose();
                return;
            }
            // The folder must exist before the worker thread starts, because AddResultTable and
            // SingleMeasure write into it.
            Directory.CreateDirectory(currentDirectory);
            textBoxROSNR.Text = "";
            startRoughAtt = Convert.ToDouble(textBoxRoughAttStart.Text);
            stepRoughAtt = 1;
            stepPreciseAtt = 0.1;
            // "Internal" selects drive "D" and "USB" selects "E".
            ms9740SaveTo = (comboBoxMs9740Save.SelectedItem.ToString().Equals("Internal") ? "D" : "E");
            signalSpan = Convert.ToDouble(textBoxSignalWidth.Text);

            mbOsaSession.Dispose();
            mbAttSession.Dispose();
            mbOsaSession = (MessageBasedSession)resourceManager.Open(visaOSA.Text);
            mbOsaSession.TimeoutMilliseconds = 10000;
            mbAttSession = (MessageBasedSession)resourceManager.Open(visaATT.Text);

            
            // New sockets for the worker thread, since the earlier ones were closed after tuning.
            CreateMT1040Socket();
            // The test runs on a worker thread so the Stop button can set stopRequest; every control
            // it reads or updates goes through Invoke.
            Thread thread = new Thread(new ThreadStart(TestThread));
            thread.Start();
        }

        /// <summary>
        /// Runs off the UI thread. Text box values are read through Invoke, and every write and
        /// query helper echoes to its log box through Invoke.
        /// </summary>
        private void TestThread()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            stopRequest = false;

            // OSA sweep and analysis setup: 0.1 nm resolution, 501 points and 10 nm span around
            // the channel wavelength. The LD analysis uses the noise position and signal width
            // from the form.
            WriteMS9740B("VBW 1KHZ");
            WriteMS9740B("RES 0.1");      // OSA resolution is 0.1nm
            WriteMS9740B("MPT 501");
            WriteMS9740B("SPN 10");
            WriteMS9740B("CNT " + wavelength);
            WriteMS9740B("AP LD");
            WriteMS9740B("AP LD,NOISE,POINT");
            WriteMS9740B("AP LD,SIGNAL,WL,THRESHOLD,3");  // Use Delta distance from peak
            WriteMS9740B("AP LD,NP, " + (string)textBoxNoisePosition.Invoke(new Func<string>(() => textBoxNoisePosition.Text)));
            WriteMS9740B("AP LD, SIGNAL, LV, INTG," + (string)textBoxSignalWidth.Invoke(new Func<string>(() => textBoxSignalWidth.Text)));
            WriteMS9740B("AP LD, SIGNAL, SL,SIG");
            WriteMS9740B("AP LD, NDW, 10.0");

            // The Rx module measures total counts over 1 s intervals and stops only when MEAS:STOP
            // is sent.
            WriteMT1040_Rx("MEAS:SET:SEL TOTAL");
            WriteMT1040_Rx("MEAS:SET:ILEN 1S");
            WriteMT1040_Rx("MEAS:SET:SDUR 0,0,0,1");
            WriteMT1040_Rx("MEAS:SET:STOP MAN");

            WriteATT(currentAtt.Wavelength(Convert.ToDouble(wavelength)));
            // An empty string from Init means the driver needs no init command.
            if (currentAtt.Init() != "")
            {
                WriteATT(currentAtt.Init());

            }

            AddResultTable("==== Finding Error OSNR ====");
            double errorOsnrAtt = 0.0;

            #region Check if error occur (Stop Att = 0 if no error occured.)

            // Traffic and measurement are started once for the whole rough search, so each step
            // reads the running current-interval counts instead of restarting.
            StartMT1040();
            // Example: with a start of 13 it tries 13, 12, and so on down to 1. The first step
            // with link down or any uncorrected frames sets errorOsnrAtt. If none fails,
            // errorOsnrAtt stays 0 and the precise search starts at 0 dB.
            for (double att = startRoughAtt; att > 0; att -= stepRoughAtt)
            {
                ResultSummary result = SingleMeasure(att, 1, false, false);
                if (stopRequest)
                {
                    break;
                }
                if (!result.linkup || Convert.ToDouble(result.uncorrectedFrames) > 0 || stopRequest)
                {
                    errorOsnrAtt = att;
                    AddResultTable("Error Occred OSNR=" + result.osaOSNR + ", ATT=" + att);
                    textBoxROSNR.Invoke(new MethodInvoker(() =>
                    {
                        textBoxROSNR.Text = "OSNR(OSA)=" + result.osaOSNR + " dB, CorrBit=" + result.correctedBit + ", UnCorrectedFrames=" + result.uncorrectedFrames;
                    }));
                    break;
                }
            }
            StopMT1040();
            #endregion
            AddResultTable("==== Measuring rOSNR ====");
            ResultSummary finalResult = null;
            // Each step restarts the measurement, runs up to 30 s and saves files. The first
            // error-free step ends the search. The attenuation accumulates 0.1 in floating point,
            // so it can drift slightly, but F2 formatting keeps values such as 9.30 in names and
            // the table.
            for (double att = errorOsnrAtt; att <= 50; att += stepPreciseAtt)
            {
                if (stopRequest) break;
                ResultSummary result = SingleMeasure(att, 30, true, true);
                // Only the first step that passes is kept in finalResult: it is the rOSNR.
                if (result.linkup && Convert.ToDouble(result.uncorrectedFrames) == 0)
                {
                    finalResult = new ResultSummary(result.att, result.osaOSNR, result.regisOSNR, result.correctedBit, result.uncorrectedFrames, result.linkup, result.txPower, result.rxPower);
                    break;
                }
            }
            // finalResult is null when no precise step passed: the run was stopped or went past
            // 50 dB.
            if (finalResult == null)
            {
                // Reached on Stop or when no step up to 50 dB passed. The folder already holds
                // partial files, so a rerun needs it removed.
                MessageBox.Show("Remove the folder and Start test again. ");
                StopMT1040();
                mt1040SocketRx.Close();
                mt1040SocketTx.Close();
                mbAttSession.Dispose();
                mbOsaSession.Dispose();
                return;
            }
            AddResultTable("rOSNR(OSA)=" + finalResult.osaOSNR + " OSNR(REG)=" + finalResult.regisOSNR + ", ATT=" + finalResult.att + ", RX=" + finalResult.rxPower + ", TX=" + finalResult.txPower);
            // rOSNR.txt holds the OSA value and the MT1040 value of the first passing step,
            // separated by a comma.
            File.WriteAllText(currentDirectory + "\\rOSNR.txt", finalResult.osaOSNR + "," + finalResult.regisOSNR);
            StopMT1040();
            mt1040SocketRx.Close();
            mt1040SocketTx.Close();

            mbAttSession.Dispose();
            mbOsaSession.Dispose();
            stopwatch.Stop();

            // Integer division truncates. For example, 150000 ms gives 150 s, shown as 2 Min.
            MessageBox.Show("Completed. Total Time;" + (stopwatch.ElapsedMilliseconds / 1000 / 60) + "Min" + "\r\n" + "!!!!TURN OFF EDFA!!!!");
        }

        /// <summary>
        /// Measure Single ATT and save file according to setting.
        /// </summary>
        private ResultSummary SingleMeasure(double att, int duration, bool manualStart, bool save)
        {
            ResultSummary singleResult = new ResultSummary();

            // Selects TOTAL counts when the measurement is restarted for this step, and CURR
            // counts during the rough search where it keeps running.
            if (manualStart)
            {
                WriteMT1040_Rx("MEAS:SET:SEL TOTAL");
            }
            else
            {
                WriteMT1040_Rx("MEAS:SET:SEL CURR");
            }

            // Example: 9.3 dB gives "ATT9_30", used as the file prefix for this step.
            string currentAttText = "ATT" + att.ToString("F2").Replace(".", "_");
            singleResult.att = att.ToString("F2");
            WriteATT(currentAtt.Attenuation(att));

            // Gives the attenuator time to settle. The box value is parsed as Int16, so it must be
            // a whole number of at most 32767 ms.
            Thread.Sleep(Convert.ToInt16((string)textBoxWaitAtt.Invoke(new Func<string>(() => textBoxWaitAtt.Text))));

            if (manualStart)
            {
                StartMT1040();
            }

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // SSI starts a single sweep. The *OPC? query that follows blocks until the OSA
            // replies, so the analysis result read next belongs to this sweep.
            WriteMS9740B("SSI");
            string osaOPC = QueryMS9740B("*OPC?");
            readTextBoxOsa.Invoke(new MethodInvoker(() =>
            {
                readTextBoxOsa.Text = osaOPC;
            }));
            string osaApr = QueryMS9740B("APR? LDSNR");
            if (save)
            {
                File.WriteAllText(currentDirectory + "\\" + currentAttText + "_MS9740B_OSNR.txt", osaApr);
            }

            // The APR? LDSNR reply is comma-separated. Field 9 is kept as the OSNR, and field 11,
            // parsed as a wavelength, centres the markers.
            string osaOSNR = osaApr.Split(',')[9];
            string sigPeakALevel = osaApr.Split(',')[10];
            string sigPeakWavelength = osaApr.Split(',')[11];

            // Example: a peak at 1550.00 with signalSpan 0.8 puts MKA at 1549.6 and MKB at 1550.4.
            WriteMS9740B("MKA " + (Convert.ToDouble(sigPeakWavelength) - signalSpan / 2.0));
            WriteMS9740B("MKB " + (Convert.ToDouble(sigPeakWavelength) + signalSpan / 2.0));

            singleResult.osaOSNR = osaOSNR;
            if (manualStart)
            {
                // An extra 3 s on top of the 3 s inside StartMT1040 before polling begins.
                Thread.Sleep(3000);
            }

            // Polls roughly once a second until duration seconds have passed. linkup keeps the
            // state of the last poll. With manualStart, the first uncorrected frame or link loss
            // stops the measurement and ends the step early; without it, errors never end the
            // loop. A stop request leaves without StopMT1040.
            while (!stopRequest)
            {
                bool isLinked = IsMt1040Linked();
                singleResult.linkup = isLinked;
                if (stopwatch.ElapsedMilliseconds > duration * 1000)
                {
                    stopwatch.Stop();

                    if (manualStart)
                    {
                        StopMT1040();
                    }
                    break;
                }

                // The parentheses are stripped so the count parses as a number.
                string uncorrectedFrames = QueryMT1040Rx("ETHernet:PORT1:IFETch? (TRMEDFRAMESUNCORRERR)").Replace("(", "").Replace(")", "");
                labelLink.Invoke(new MethodInvoker(() =>
                {
                    labelLink.Text = "" + isLinked;
                }));

                if (manualStart && (Convert.ToDouble(uncorrectedFrames) > 0 || !isLinked))
                {
                    StopMT1040();
                    break;
                }
                Thread.Sleep(1000);
            }

            string trmedosnr = QueryMT1040Rx("ETHernet:PORT1:IFETch? (TRMEDOSNR)");
            if (save)
            {
                File.WriteAllText(currentDirectory + "\\" + currentAttText + "_MT1040B_TRMEDOSNR.txt", trmedosnr);
            }

            // Splitting on parentheses and commas puts an empty token before the first field. For
            // a reply like "(a,b)" the tokens are "", "a", "b", "", so index 2 is the second
            // field.
            string[] tokens = trmedosnr.Split('(', ')', ',');

            singleResult.regisOSNR = tokens[2];

            string trmedcorrbits = QueryMT1040Rx("ETHernet:PORT1:IFETch? (TRMEDCORRBITS)");
            if (save)
            {
                File.WriteAllText(currentDirectory + "\\" + currentAttText + "_MT1040B_TRMEDCORRBITS.txt", trmedcorrbits);
            }

            tokens = trmedcorrbits.Split('(', ')', ',');
            singleResult.correctedBit = tokens[2];

            string trmedUncorrectedFrames = QueryMT1040Rx("ETHernet:PORT1:IFETch? (TRMEDFRAMESUNCORRERR)");
            if (save)
            {
                File.WriteAllText(currentDirectory + "\\" + currentAttText + "_MT1040B_TRMEDFRAMESUNCORRERR.txt", trmedUncorrectedFrames);
            }

            singleResult.uncorrectedFrames = trmedUncorrectedFrames.Replace("(", "").Replace(")", "");
            singleResult.txPower = QueryMT1040Rx("PMOD:STAT:PORT1:TPOW?");
            singleResult.rxPower = QueryMT1040Rx("PMOD:STAT:PORT1:RPOW?");
            // Example: channel "CH12", pair "AB_CD" and att 9.3 give "CH12_AB_CD_9_30".
            string fileName = currentChannelText + "_" + dutPairNameShort + "_" + currentAttText.Replace("ATT", "");
            if (save)
            {
                WriteMS9740B("SVXML \"" + fileName + "\"," + ms9740SaveTo);
                // This query blocks until the OSA answers before PRINT is sent.
                QueryMS9740B("*IDN?");
                WriteMS9740B("PRINT \"" + fileName + "\"," + ms9740SaveTo);
                // Writes an empty local file named like the XML saved on the OSA.
                File.WriteAllText(currentDirectory + "\\" + fileName + ".xml", "");
                WriteMT1040_Rx("MMEM:STOR:DATA \"Usb/" + fileName + "\"");
            }
            // Column order matches the header written in StartButton_Click.
            string resultText = att.ToString("F2") + ", " + singleResult.osaOSNR + ", " + singleResult.regisOSNR + ", " + singleResult.correctedBit + ", " + singleResult.uncorrectedFrames + ", " + (singleResult.linkup ? "Linkup" : "Linkdown");
            AddResultTable(resultText);
            return singleResult;

        }

        private string GetFirstModuleId()
        {
            char[] delimiterChars = { '(', ')', ',' };
            string installedmodules = QueryMT1040Tx("INST:CAT?");
            return installedmodules.Split(delimiterChars)[1];
        }

        private string GetSecondModuleId()
        {
            char[] delimiterChars = { '(', ')', ',' };
            string installedmodules = QueryMT1040Rx("INST:CAT?");
            return installedmodules.Split(delimiterChars)[6];
        }

        /// <summary>
        /// Traffic starts on the module that transmits: the Rx socket in loopback, otherwise the Tx
        /// socket. Measurement always runs on Rx, followed by a 3 s wait.
        /// </summary>
        private void StartMT1040()
        {
            if (singleModuleTest)
            {
                WriteMT1040_Rx("ETH:TRAF:GEN:STAR");
            }
            else
            {
                WriteMT1040_Tx("ETH:TRAF:GEN:STAR");
            }
            WriteMT1040_Rx("MEAS:START");
                Thread.Sleep(3000);
        }

        private void StopMT1040()
        {
            // Every stop is followed by 3 s, so it adds to each precise step's time.
            WriteMT1040_Rx("MEAS:STOP");
            Thread.Sleep(3000);
        }

        private bool IsMt1040Linked()
        {
            // Only a trimmed reply of exactly "1" counts as linked.
            if (QueryMT1040Rx("ETH:STAT:PORT1:LINK?") == "1")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the UI thread. On every call it rewrites the whole result.csv from the box with
        /// CR removed, so the file always matches the table including its header. currentDirectory
        /// must already exist.
        /// </summary>
        private void AddResultTable(string resultText)
        {
            textBoxResult.Invoke(new MethodInvoker(() =>
            {
                textBoxResult.Text += resultText + "\r\n";
                textBoxResult.Select(textBoxResult.Text.Length, 0);
                textBoxResult.ScrollToCaret();
                File.WriteAllText(currentDirectory + "\\result.csv", textBoxResult.Text.Replace("\r", ""));
            }));
        }

        /// <summary>
        /// Adds the line feed terminator and echoes the command. Invoke blocks the worker until the
        /// UI thread has updated the log.
        /// </summary>
        private void WriteMT1040_Tx(string command)
        {
            mt1040SocketTx.WriteString(command + "\n");
            readTextBoxMT1040.Invoke(new MethodInvoker(() =>
            {
                readTextBoxMT1040.Text += "WRITE:" + command + "\r\n";
                readTextBoxMT1040.Select(readTextBoxMT1040.Text.Length, 0);
                readTextBoxMT1040.ScrollToCaret();
            }));
        }

        private void WriteMT1040_Rx(string command)
        {
            mt1040SocketRx.WriteString(command + "\n");
            readTextBoxMT1040.Invoke(new MethodInvoker(() =>
            {
                readTextBoxMT1040.Text += "WRITE:" + command + "\r\n";
                readTextBoxMT1040.Select(readTextBoxMT1040.Text.Length, 0);
                readTextBoxMT1040.ScrollToCaret();
            }));
        }

        /// <summary>
        /// Logs a marker, sends the command, then reads one line from the same socket. The returned
        /// reply is trimmed, which IsMt1040Linked and the "-1" check rely on.
        /// </summary>
        private string QueryMT1040Tx(string command)
        {
            readTextBoxMT1040.Invoke(new MethodInvoker(() =>
            {
                readTextBoxMT1040.Text += "==QUERY==\r\n";
                readTextBoxMT1040.Select(readTextBoxMT1040.Text.Length, 0);
                readTextBoxMT1040.ScrollToCaret();
            }));
            WriteMT1040_Tx(command);

            string response = mt1040SocketTx.ReadLine();
            readTextBoxMT1040.Invoke(new MethodInvoker(() =>
            {
                readTextBoxMT1040.Text += "READ:" + response + "\r\n";
                readTextBoxMT1040.Select(readTextBoxMT1040.Text.Length, 0);
                readTextBoxMT1040.ScrollToCaret();
            }));
            return response.Trim();
        }

        private string QueryMT1040Rx(string command)
        {
            readTextBoxMT1040.Invoke(new MethodInvoker(() =>
            {
                readTextBoxMT1040.Text += "==QUERY==\r\n";
                readTextBoxMT1040.Select(readTextBoxMT1040.Text.Length, 0);
                readTextBoxMT1040.ScrollToCaret();
            }));
            WriteMT1040_Rx(command);
            string response = mt1040SocketRx.ReadLine();
            readTextBoxMT1040.Invoke(new MethodInvoker(() =>
            {
                readTextBoxMT1040.Text += "READ:" + response + "\r\n";
                readTextBoxMT1040.Select(readTextBoxMT1040.Text.Length, 0);
                readTextBoxMT1040.ScrollToCaret();
            }));
            return response.Trim();
        }

        private void WriteMS9740B(string command)
        {
            mbOsaSession.RawIO.Write(command + "\n");
            readTextBoxOsa.Invoke(new MethodInvoker(() =>
            {
                readTextBoxOsa.Text += "WRITE:" + command + "\r\n";
                readTextBoxOsa.Select(readTextBoxOsa.Text.Length, 0);
                readTextBoxOsa.ScrollToCaret();
            }));
        }

        private string QueryMS9740B(string command)
        {
            WriteMS9740B(command);
            string response = mbOsaSession.RawIO.ReadString();
            readTextBoxOsa.Invoke(new MethodInvoker(() =>
            {
                readTextBoxOsa.Text += "READ:" + response + "\r\n";
                readTextBoxOsa.Select(readTextBoxOsa.Text.Length, 0);
                readTextBoxOsa.ScrollToCaret();
            }));
            return response;
        }

        /// <summary>
        /// The attenuator has no reply in this path. Only the echo to readTextBoxAtt shows what was
        /// sent.
        /// </summary>
        private void WriteATT(string command)
        {
            mbAttSession.RawIO.Write(command + "\n");
            readTextBoxAtt.Invoke(new MethodInvoker(() =>
            {
                readTextBoxAtt.Text += "WRITE:" + command + "\r\n";
                readTextBoxAtt.Select(readTextBoxAtt.Text.Length, 0);
                readTextBoxAtt.ScrollToCaret();
            }));
        }

        private string QueryATT(string command)
        {
            WriteATT(command);
            string response = mbAttSession.RawIO.ReadString();
            readTextBoxAtt.Invoke(new MethodInvoker(() =>
            {
                readTextBoxAtt.Text += "READ:" + response + "\r\n";
                readTextBoxAtt.Select(readTextBoxAtt.Text.Length, 0);
                readTextBoxAtt.ScrollToCaret();
            }));
            return response;
        }

        /// <summary>
        /// Trims, then removes slashes, spaces, underscores and hyphens. For example, " AB-1_x "
        /// becomes "AB1x".
        /// </summary>
        private string ConvertFilename(string filename)
        {
            return filename.Trim().Replace("/", "").Replace(" ", "").Replace("_", "").Replace("-", "");
        }


        /// <summary>
        /// Same escape handling as Query_Click, but over the attenuator session. The view is then
        /// scrolled to the end of the reply.
        /// </summary>
        private void QueryButtonATT_Click(object sender, EventArgs e)
        {
            readTextBoxAtt.Text = string.Empty;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                string command = ReplaceCommonEscapeSequences(writeTextBoxATT.Text);
                mbAttSession.RawIO.Write(command);
                readTextBoxAtt.Text = InsertCommonEscapeSequences(mbAttSession.RawIO.ReadString());
                readTextBoxAtt.Select(readTextBoxAtt.Text.Length, 0);
                readTextBoxAtt.ScrollToCaret();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        private void WriteButtonATT_Click(object sender, EventArgs e)
        {
            try
            {
                string command = ReplaceCommonEscapeSequences(writeTextBoxATT.Text);
                mbAttSession.RawIO.Write(command);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Manual commands go to the Rx socket only, with no terminator added beyond what is typed.
        /// </summary>
        private void QueryButtonMT1040_Click(object sender, EventArgs e)
        {
            readTextBoxMT1040.Text = string.Empty;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                string command = ReplaceCommonEscapeSequences(writeTextBoxMT1040.Text);
                mt1040SocketRx.WriteString(command);
                readTextBoxMT1040.Text = InsertCommonEscapeSequences(mt1040SocketRx.ReadLine());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        private void WriteButtonMT1040_Click(object sender, EventArgs e)
        {
            try
            {
                string command = ReplaceCommonEscapeSequences(writeTextBoxMT1040.Text);
                mt1040SocketRx.WriteString(command);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Only sets the flag. A measurement in progress still finishes its current poll and the
        /// readouts after it before the worker notices.
        /// </summary>
        private void ButtonStop_Click(object sender, EventArgs e)
        {
            stopRequest = true;
        }

        private void ComboBoxTX_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Items are Dut objects, and the Type label set here picks the QSFPDD mode in
            // StartButton_Click.
            Dut dut = (Dut)comboBoxTX.SelectedItem;
            txType.Text = dut.Type;
        }

        private void ComboBoxRX_SelectedIndexChanged(object sender, EventArgs e)
        {
            Dut dut = (Dut)comboBoxRX.SelectedItem;
            rxType.Text = dut.Type;

        }

        private void groupBox9_Enter(object sender, EventArgs e)
        {

        }
    }
}
