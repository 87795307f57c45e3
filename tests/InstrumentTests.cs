/*
 * Drives MainForm through FormDriver.Run against a Simulator on loopback that is started in the
 * constructor and stopped in Dispose, so each test gets a fresh one. The private Run shows the
 * form, points the MT1040 address at loopback, runs the test body and answers each dialog by its
 * type. Resource dialogs get the `resource` field or are cancelled, and the guide and width
 * dialogs get fixed values. The text of every other dialog is recorded in `messages`. Tests press
 * buttons by control name, then check text boxes, `messages`, files under Folder, and replies
 * queried straight from the simulator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using InstrumentSim;
using Xunit;

namespace Rendalor.Examples.ZrTest.Tests
{
    /// <summary>
    /// The instrument jobs by hand and the rOSNR test run, against a fresh instrument stand-in on
    /// loopback for each test. Its OSNR is 10.95 dB plus the attenuation and its FEC limit 20 dB:
    /// from a start of 10 dB the rough search fails first at 9 dB, and the precise search passes
    /// first at 9.10 dB.
    /// </summary>
    public class InstrumentTests : IDisposable
    {
        /// <summary>
        /// Port 56002 is the first port passed to simulator.Start below, and the attenuator address
        /// uses the second, 56003.
        /// </summary>
        private const string Analyser = "TCPIP0::127.0.0.1::56002::SOCKET";
        private const string Attenuator = "TCPIP0::127.0.0.1::56003::SOCKET";
        /// <summary>
        /// This is the result folder for TX ZR01, RX ZRP01 and channel 0, which are the first two
        /// sample DUTs and the first channel that Start(form, 0, 1, 0) picks.
        /// </summary>
        private static readonly string Folder = Path.Combine(FormDriver.ROSNR, "Result", "ZR01_ZRP01", "CH0");
        private readonly Simulator simulator = new Simulator(10.95, 20);
        /// <summary>
        /// Holds MT1040Guide grid labels and the text of other dialogs, in the order they appeared;
        /// several asserts check by position.
        /// </summary>
        private readonly List<string> messages = new List<string>();
        // The address typed into the next resource dialog; null cancels it.
        private string resource;

        /// <summary>
        /// PrepareDesktop deletes the Result folder before every test, so a folder left by an
        /// earlier run cannot trigger "Folder Exists".
        /// </summary>
        public InstrumentTests()
        {
            FormDriver.PrepareDesktop();
            simulator.Start(56002, 56003);
        }

        public void Dispose()
        {
            // Stopping frees ports 56002 and 56003 so the next test's simulator can bind them
            // again.
            simulator.Stop();
        }

        private void Run(Action<MainForm> body)
        {
            FormDriver.Run(() =>
            {
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    // With loopback here, openMT1040Button reaches the simulator's tester port
                    // rather than a real address.
                    FormDriver.Find<TextBox>(form, "textBoxMT1040address").Text = "127.0.0.1";
                    body(form);
                }
            }, (dialog, text) =>
            {
                // `resource` is read when the dialog appears, so a test sets it just before the
                // press that opens the dialog.
                if (dialog is SelectResource && resource != null)
                {
                    FormDriver.Find<TextBox>(dialog, "textBoxResource").Text = resource;
                    FormDriver.Find<Button>(dialog, "okButton").PerformClick();
                }
                else if (dialog is SelectResource)
                {
                    // The cancel path lets a test check that cancelling keeps the address chosen
                    // earlier.
                    FormDriver.Find<Button>(dialog, "cancelButton").PerformClick();
                }
                else if (dialog is MT1040Guide)
                {
                    // The grid label is recorded, e.g. "100GHZ, Channel 0, 193.100THz", which
                    // StartFindsTheRosnr expects as messages[1].
                    messages.Add(FormDriver.Find<Label>(dialog, "labelGrid").Text);
                    FormDriver.Find<Button>(dialog, "okButton").PerformClick();
                }
                else if (dialog is SignalWidthDialog)
                {
                    // StartFindsTheRosnr checks this 0.6 later in the form's own
                    // textBoxSignalWidth.
                    FormDriver.Find<TextBox>(dialog, "textBoxSignalWidth").Text = "0.6";
                    FormDriver.Find<Button>(dialog, "okButton").PerformClick();
                }
                else if (dialog is AttGuide)
                {
                    // A start of 10 dB is where the rough search begins.
                    FormDriver.Find<TextBox>(dialog, "textBoxStartAtt").Text = "10";
                    FormDriver.Find<Button>(dialog, "okButton").PerformClick();
                }
                else
                {
                    // For forms without message text this adds null, so an unexpected dialog still
                    // shows up in the message count.
                    messages.Add(text);
                    dialog.Close();
                }
            });
        }

        private static void Press(Control form, string button)
        {
            // Find throws unless exactly one control of that name exists anywhere in the form.
            FormDriver.Find<Button>(form, button).PerformClick();
        }

        private static string Text(Control form, string textBox)
        {
            return FormDriver.Find<TextBox>(form, textBox).Text;
        }

        [Theory]
        [InlineData("openOsaSession", Analyser, "visaOSA", "queryButtonOSA", "readTextBoxOsa", "MS9740B")]
        [InlineData("openAttButton", Attenuator, "visaATT", "queryButtonATT", "readTextBoxAtt", "VOA")]
        public void InstrumentButtonOpensSessionAndCancelKeepsIt(string button, string address, string addressBox, string queryButton, string readBox, string model)
        {
            Run(form =>
            {
                // The first press opens a session to `address`, and the second, with a null
                // resource, cancels the dialog. The address box must still show the first address,
                // and the query must still get a reply over the first session.
                resource = address;
                Press(form, button);
                resource = null;
                Press(form, button);
                Assert.Equal(address, Text(form, addressBox));
                Press(form, queryButton);
                // The expected text ends in a literal backslash and "n" (the C# "\\n"), not a
                // newline character.
                Assert.Equal("InstrumentSim," + model + " stand-in,0,1.0\\n", Text(form, readBox));
            });
            // An empty list means no error box appeared during open, cancel or query.
            Assert.Empty(messages);
        }

        [Fact]
        public void CloseEndsBothSessions()
        {
            Run(form =>
            {
                resource = Analyser;
                Press(form, "openOsaSession");
                resource = Attenuator;
                Press(form, "openAttButton");
                Press(form, "closeSessionButton");
                Press(form, "queryButtonOSA");
                Press(form, "queryButtonATT");
            });
            // After Close, each of the two queries raises one message box, so exactly two are
            // recorded.
            Assert.Equal(2, messages.Count);
        }

        [Theory]
        [InlineData("openOsaSession", Analyser, "writeTextBoxOSA", "writeButtonOSA", "queryButtonOSA", "readTextBoxOsa", "CNT 1551.72\\n", "CNT?\\n", "1551.72\\n")]
        [InlineData("openAttButton", Attenuator, "writeTextBoxATT", "writeButtonATT", "queryButtonATT", "readTextBoxAtt", ":INP:ATT 7.5DB\\n", "ATT?\\n", "7.50\\n")]
        public void QueryAndWriteByHand(string button, string address, string commandBox, string writeButton, string queryButton, string readBox, string write, string query, string reply)
        {
            Run(form =>
            {
                resource = address;
                Press(form, button);
                FormDriver.Find<TextBox>(form, commandBox).Text = write;
                Press(form, writeButton);
                FormDriver.Find<TextBox>(form, commandBox).Text = query;
                Press(form, queryButton);
                // The query reads back the written value, e.g. 7.5 dB comes back as "7.50".
                Assert.Equal(reply, Text(form, readBox));
            });
            Assert.Empty(messages);
        }

        [Fact]
        public void Mt1040ButtonStartsBothApplicationsThenAttachesToThem()
        {
            Run(form =>
            {
                Press(form, "openMT1040Button");
                // The first press starts the tester applications, and the second must reach the
                // same tester and show the same identity.
                Assert.Equal("InstrumentSim,MT1040 stand-in,2,1.0", Text(form, "readTextBoxMT1040"));
                Press(form, "openMT1040Button");
                Assert.Equal("InstrumentSim,MT1040 stand-in,2,1.0", Text(form, "readTextBoxMT1040"));
            });
            Assert.Empty(messages);
            // The simulator keeps running until Dispose, so after the form is gone a direct socket
            // can still check what the tester was told. It checks the two modules and FORC port
            // mode on each.
            SimpleClientSocket probe = new SimpleClientSocket("127.0.0.1", Simulator.TesterPort);
            probe.WriteString("INST:CAT?");
            Assert.Equal("(1,TP-BERT-ETH,1-PORT1),(2,TP-BERT-ETH,2-PORT1)", probe.ReadLine());
            foreach (string module in new[] { "1", "2" })
            {
                probe.WriteString("INST:CONN " + module);
                probe.WriteString("ETH:PORT1:MODE?");
                Assert.Equal("FORC", probe.ReadLine());
            }
            probe.Close();
        }

        [Fact]
        public void Mt1040QueryAndWriteByHandUseTheRxConnection()
        {
            Run(form =>
            {
                // Before the tester is opened there is no connection: Write says so.
                Press(form, "writeButtonMT1040");
                // The failed write gives the first message; the final Single check shows that
                // nothing after opening adds another.
                Assert.Single(messages);
                Press(form, "openMT1040Button");
                FormDriver.Find<TextBox>(form, "writeTextBoxMT1040").Text = "INST:CONN 2";
                Press(form, "writeButtonMT1040");
                FormDriver.Find<TextBox>(form, "writeTextBoxMT1040").Text = "INST?\\n";
                Press(form, "queryButtonMT1040");
                // Reply "2" shows the query used the same connection where "INST:CONN 2" selected
                // module 2.
                Assert.Equal("2", Text(form, "readTextBoxMT1040"));
            });
            Assert.Single(messages);
        }

        /// <summary>
        /// Gives the stand-in addresses and a short wait, chooses the DUTs and channel (-1 for
        /// none) and presses Start.
        /// </summary>
        private static void Start(MainForm form, int tx, int rx, int channel)
        {
            FormDriver.Find<TextBox>(form, "visaOSA").Text = Analyser;
            FormDriver.Find<TextBox>(form, "visaATT").Text = Attenuator;
            // Presumably the wait after setting the attenuation, in the form's own units; 100
            // keeps each step short.
            FormDriver.Find<TextBox>(form, "textBoxWaitAtt").Text = "100";
            FormDriver.Find<ComboBox>(form, "comboBoxTX").SelectedIndex = tx;
            FormDriver.Find<ComboBox>(form, "comboBoxRX").SelectedIndex = rx;
            // Index -1 clears the selection, which leads to the "Channel Not Selected" refusal.
            FormDriver.Find<ComboBox>(form, "comboBoxChannel").SelectedIndex = channel;
            Press(form, "startButton");
        }

        /// <summary>
        /// Keeps the form running until done holds or the seconds have passed; tells whether done holds.
        /// </summary>
        private static bool Pump(Func<bool> done, int seconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!done() && stopwatch.Elapsed.TotalSeconds < seconds)
            {
                // The body runs on the form's own thread, so DoEvents is needed for the form's
                // work and the dialog timer to progress while the loop waits.
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // done is checked again so a condition that becomes true on the last pass still
            // counts.
            return done();
        }

        private static string Query(int port, string command)
        {
            // A separate connection to the simulator gives a one-line reply without going through
            // the form's sessions.
            SimpleClientSocket socket = new SimpleClientSocket("127.0.0.1", port);
            socket.WriteString(command);
            string reply = socket.ReadLine();
            socket.Close();
            return reply;
        }

        [Fact]
        public void StartFindsTheRosnr()
        {
            Run(form =>
            {
                Start(form, 0, 1, 0);
                // The whole search may take up to 120 seconds, and the run counts as finished once
                // a "Completed." message arrives.
                Assert.True(Pump(() => messages.Any(message => message.StartsWith("Completed.")), 120));
                Assert.Equal("0.6", Text(form, "textBoxSignalWidth"));
            });
            Assert.Equal("INSERT ZR01 to FRONT Module\nINSERT ZRP01 to REAR Module", messages[0]);
            Assert.Equal("100GHZ, Channel 0, 193.100THz", messages[1]);
            // 20.05 is the OSNR at the passing 9.10 dB step: 10.95 + 9.10.
            Assert.Equal("20.05,19.55", File.ReadAllText(Path.Combine(Folder, "rOSNR.txt")));
            string[] lines = File.ReadAllLines(Path.Combine(Folder, "result.csv"));
            Assert.Equal("ATT,OSRN(OSA),OSNR(MT1040),CORRBITS(Ratio),UncorrError", lines[0]);
            // Rough steps 10 and 9 (the first failing), then precise 9.00 (failing) and 9.10.
            Assert.Equal(new[] { "10.00, 20.95", "9.00, 19.95", "9.00, 19.95", "9.10, 20.05" },
                lines.Where(line => char.IsDigit(line[0])).Select(line => line.Substring(0, line.IndexOf(',', line.IndexOf(',') + 1))));
            // The passing precise step ends with zero uncorrected errors and a link up.
            Assert.EndsWith(", 0, Linkup", lines.Last(line => line.StartsWith("9.10")));
            // Ordinal sorting puts uppercase ATT and CH names before lowercase rOSNR and result.
            // Attenuations appear with underscores, e.g. 9.10 as 9_10, and no 10_00 files are
            // expected.
            string[] files = Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] {
                "ATT9_00_MS9740B_OSNR.txt", "ATT9_00_MT1040B_TRMEDCORRBITS.txt", "ATT9_00_MT1040B_TRMEDFRAMESUNCORRERR.txt", "ATT9_00_MT1040B_TRMEDOSNR.txt",
                "ATT9_10_MS9740B_OSNR.txt", "ATT9_10_MT1040B_TRMEDCORRBITS.txt", "ATT9_10_MT1040B_TRMEDFRAMESUNCORRERR.txt", "ATT9_10_MT1040B_TRMEDOSNR.txt",
                "CH0_ZR01_ZRP01_9_00.xml", "CH0_ZR01_ZRP01_9_10.xml", "rOSNR.txt", "result.csv" }, files);
            // The chosen model (VOA1002) got its wavelength and Init commands.
            Assert.Equal("1552.52", Query(56003, ":INP:WAV?"));
            // A reply of "ON" shows the output was switched on as part of the VOA1002 setup.
            Assert.Equal("ON", Query(56003, ":OUTP:STAT?"));
        }

        [Fact]
        public void StartRefusesWithoutDutOrChannelOrOverAResultFolder()
        {
            // Making Folder first forces the third Start into the "Folder Exists" refusal.
            Directory.CreateDirectory(Folder);
            Run(form =>
            {
                // Pressing Start with nothing selected gives "DUT is not selected" before any
                // insert prompt.
                Press(form, "startButton");
                Start(form, 0, 1, -1);
                Start(form, 0, 1, 0);
                // One second of pumping lets events still pending from the last Start finish
                // before the messages are compared.
                Pump(() => false, 1);
            });
            Assert.Equal(new[] { "DUT is not selected",
                "INSERT ZR01 to FRONT Module\nINSERT ZRP01 to REAR Module", "Channel Not Selected",
                "INSERT ZR01 to FRONT Module\nINSERT ZRP01 to REAR Module", "100GHZ, Channel 0, 193.100THz", "Folder Exists" }, messages);
            // The refused run must not write into the folder that already existed.
            Assert.Empty(Directory.GetFiles(Folder));
            // The attenuation is set to 50 dB before the analyser's auto measurement.
            Assert.Equal("50.00", Query(56003, ":INP:ATT?"));
        }

        [Fact]
        public void StopEndsTheRunWithoutRosnr()
        {
            Run(form =>
            {
                // This run uses NM9610B in place of the default VOA1002 model.
                FormDriver.Find<ComboBox>(form, "comboBoxAtt").SelectedItem = "NM9610B";
                Start(form, 0, 1, 0);
                TextBox result = FormDriver.Find<TextBox>(form, "textBoxResult");
                Assert.True(Pump(() => result.Text.Contains("==== Measuring rOSNR ===="), 60));
                Press(form, "buttonStop");
                // Three messages are expected: the insert prompt, the grid label, and the box
                // raised after Stop.
                Assert.True(Pump(() => messages.Count == 3, 60));
                Assert.Equal("Remove the folder and Start test again. ", messages[2]);
                // The run then stops the tester measurement, which takes 3 s, before it ends.
                Pump(() => false, 4);
                // 19.95 is the OSNR at attenuation 9: 10.95 + 9.
                Assert.Contains("Error Occred OSNR=19.95, ATT=9", result.Text);
            });
            // A stopped run must not write a rOSNR result.
            Assert.False(File.Exists(Path.Combine(Folder, "rOSNR.txt")));
        }
    }
}
