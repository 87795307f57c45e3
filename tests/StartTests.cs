/*
 * Checks what MainForm loads from the desktop files in its constructor, without showing the form.
 * It checks the DUT and channel lists, the attenuator models and their default, the creation of
 * the Result folder, and how a bad DUT name in duts.txt is reported. Each test rewrites the
 * desktop first with PrepareDesktop. FormDriver.Run records the text of any dialog, or fails on
 * any dialog.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Rendalor.Examples.ZrTest.Tests
{
    public class StartTests
    {
        private static string[] Items(MainForm form, string comboBox)
        {
            // Turns each combo item into its string so lists compare as plain arrays.
            return FormDriver.Find<ComboBox>(form, comboBox).Items.Cast<object>().Select(item => item.ToString()).ToArray();
        }

        [Fact]
        public void StartListsDutsChannelsAndModelsAndMakesResultFolder()
        {
            // PrepareDesktop deletes Result, so the later check proves the form created it.
            FormDriver.PrepareDesktop();
            List<string> messages = new List<string>();
            FormDriver.Run(() =>
            {
                using (MainForm form = new MainForm())
                {
                    Assert.Equal(new[] { "ZR01", "ZRP01", "OTH01" }, Items(form, "comboBoxTX"));
                    Assert.Equal(new[] { "ZR01", "ZRP01", "OTH01" }, Items(form, "comboBoxRX"));
                    // Each line of channels.csv becomes one channel item, unchanged and in file
                    // order.
                    Assert.Equal(File.ReadAllLines(Path.Combine(FormDriver.ROSNR, "channels.csv")), Items(form, "comboBoxChannel"));
                    Assert.Equal(new[] { "NM9610B", "VOA1002", "YourVOA" }, Items(form, "comboBoxAtt"));
                    Assert.Equal("VOA1002", FormDriver.Find<ComboBox>(form, "comboBoxAtt").SelectedItem);
                }
            }, (dialog, text) => { messages.Add(text); dialog.Close(); });
            Assert.Empty(messages);
            Assert.True(Directory.Exists(Path.Combine(FormDriver.ROSNR, "Result")));
        }

        [Theory]
        [InlineData("ZR-02", "Invalid Name in duts.txt. ZR-02")]
        [InlineData("ZRP0002", null)]
        [InlineData("ZRP00002", "Too Long Name in duts.txt. Must be less than 7. ZRP00002")]
        public void BadDutNameIsReportedAndEndsTheList(string name, string message)
        {
            // Each duts.txt line is a name and a type; the middle name is the one under test.
            FormDriver.PrepareDesktop("ZR01,ZR\n" + name + ",ZR+\nOTH01,400G\n");
            List<string> messages = new List<string>();
            FormDriver.Run(() =>
            {
                using (MainForm form = new MainForm())
                {
                    // A bad name stops the list there, so only the name before it stays, even
                    // though a valid name follows. A seven-character name is accepted and an
                    // eight-character one is refused.
                    string[] expected = message == null ? new[] { "ZR01", name, "OTH01" } : new[] { "ZR01" };
                    Assert.Equal(expected, Items(form, "comboBoxTX"));
                    Assert.Equal(expected, Items(form, "comboBoxRX"));
                }
            }, (dialog, text) => { messages.Add(text); dialog.Close(); });
            Assert.Equal(message == null ? new string[0] : new[] { message }, messages);
        }

        [Fact]
        public void PickingADutShowsItsType()
        {
            FormDriver.PrepareDesktop();
            FormDriver.Run(() =>
            {
                using (MainForm form = new MainForm())
                {
                    // Index 1 is ZRP01 with type ZR+, and index 2 is OTH01 with type 400G in the
                    // sample duts.txt.
                    FormDriver.Find<ComboBox>(form, "comboBoxTX").SelectedIndex = 1;
                    FormDriver.Find<ComboBox>(form, "comboBoxRX").SelectedIndex = 2;
                    Assert.Equal("ZR+", FormDriver.Find<Label>(form, "txType").Text);
                    Assert.Equal("400G", FormDriver.Find<Label>(form, "rxType").Text);
                }
            }, (dialog, text) => Assert.Fail("unexpected " + (text ?? dialog.Name)));
        }
    }
}
