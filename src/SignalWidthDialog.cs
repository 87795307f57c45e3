/*
 * Round-trips a signal width as text. The caller seeds the box with the one-argument Signalwidth,
 * the operator may edit it, and the no-argument overload returns the box's current text, unparsed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// Shows the signal width used for the analyser's OSNR measurement and hands back the one confirmed.
    /// </summary>
    public class SignalWidthDialog : Form
    {
        private Label label1;
        private TextBox textBoxSignalWidth;
        private Button okButton;

        public SignalWidthDialog()
        {
            InitializeComponent();
        }

        public void Signalwidth(string width)
        {
            textBoxSignalWidth.Text = width;
        }

        public string Signalwidth()
        {
            return textBoxSignalWidth.Text;
        }

        private void InitializeComponent()
        {
            label1 = new Label();
            textBoxSignalWidth = new TextBox();
            okButton = new Button();
            SuspendLayout();
            // label1
            label1.AutoSize = true;
            label1.Location = new Point(12, 15);
            label1.Name = "label1";
            label1.Text = "Signal Width (nm)";
            // textBoxSignalWidth
            textBoxSignalWidth.Location = new Point(140, 12);
            textBoxSignalWidth.Name = "textBoxSignalWidth";
            textBoxSignalWidth.Size = new Size(60, 22);
            textBoxSignalWidth.TabIndex = 0;
            // okButton
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(125, 48);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 25);
            okButton.TabIndex = 1;
            okButton.Text = "OK";
            // SignalWidthDialog
            AcceptButton = okButton;
            ClientSize = new Size(214, 85);
            Controls.Add(label1);
            Controls.Add(textBoxSignalWidth);
            Controls.Add(okButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SignalWidthDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Signal Width";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
