using System;
using System.Collections.Generic;
using System.Windows.Forms;
using InstrumentSim;
using Xunit;

namespace Rendalor.Examples.ZrTest.Tests
{
    /// <summary>
    /// The instrument jobs by hand, against a fresh instrument stand-in on loopback for each test.
    /// </summary>
    public class InstrumentTests : IDisposable
    {
        private const string Analyser = "TCPIP0::127.0.0.1::56002::SOCKET";
        private const string Attenuator = "TCPIP0::127.0.0.1::56003::SOCKET";
        private readonly Simulator simulator = new Simulator(10, 20);
        private readonly List<string> messages = new List<string>();
        // The address typed into the next resource dialog; null cancels it.
        private string resource;

        public InstrumentTests()
        {
            FormDriver.PrepareDesktop();
            simulator.Start(56002, 56003);
        }

        public void Dispose()
        {
            simulator.Stop();
        }

        private void Run(Action<MainForm> body)
        {
            FormDriver.Run(() =>
            {
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    FormDriver.Find<TextBox>(form, "textBoxMT1040address").Text = "127.0.0.1";
                    body(form);
                }
            }, (dialog, text) =>
            {
                if (dialog is SelectResource && resource != null)
                {
                    FormDriver.Find<TextBox>(dialog, "textBoxResource").Text = resource;
                    FormDriver.Find<Button>(dialog, "okButton").PerformClick();
                }
                else if (dialog is SelectResource)
                {
                    FormDriver.Find<Button>(dialog, "cancelButton").PerformClick();
                }
                else
                {
                    messages.Add(text);
                    dialog.Close();
                }
            });
        }

        private static void Press(Control form, string button)
        {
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
                resource = address;
                Press(form, button);
                resource = null;
                Press(form, button);
                Assert.Equal(address, Text(form, addressBox));
                Press(form, queryButton);
                Assert.Equal("InstrumentSim," + model + " stand-in,0,1.0\\n", Text(form, readBox));
            });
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
                Assert.Equal("InstrumentSim,MT1040 stand-in,2,1.0", Text(form, "readTextBoxMT1040"));
                Press(form, "openMT1040Button");
                Assert.Equal("InstrumentSim,MT1040 stand-in,2,1.0", Text(form, "readTextBoxMT1040"));
            });
            Assert.Empty(messages);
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
                Press(form, "openMT1040Button");
                FormDriver.Find<TextBox>(form, "writeTextBoxMT1040").Text = "INST:CONN 2";
                Press(form, "writeButtonMT1040");
                FormDriver.Find<TextBox>(form, "writeTextBoxMT1040").Text = "INST?\\n";
                Press(form, "queryButtonMT1040");
                Assert.Equal("2", Text(form, "readTextBoxMT1040"));
            });
            Assert.Empty(messages);
        }
    }
}
