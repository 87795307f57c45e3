/*
 * Dialog with one text box prefilled with "13". The OK button sets DialogResult.OK and is also the
 * accept button, so Enter closes it. startATT returns the box's text unparsed, so the caller must
 * handle empty or non-numeric input.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// Asks for the attenuation that the rough search starts from.
    /// </summary>
    public class AttGuide : Form
    {
        private Label label1;
        private TextBox textBoxStartAtt;
        private Button okButton;

        public AttGuide()
        {
            InitializeComponent();
        }

        public string startATT()
        {
            return textBoxStartAtt.Text;
        }

        private void InitializeComponent()
        {
            label1 = new Label();
            textBoxStartAtt = new TextBox();
            okButton = new Button();
            SuspendLayout();
            // label1
            label1.AutoSize = true;
            label1.Location = new Point(12, 15);
            label1.Name = "label1";
            label1.Text = "Rough search start ATT (dB)";
            // textBoxStartAtt
            textBoxStartAtt.Location = new Point(200, 12);
            textBoxStartAtt.Name = "textBoxStartAtt";
            textBoxStartAtt.Size = new Size(60, 22);
            textBoxStartAtt.TabIndex = 0;
            textBoxStartAtt.Text = "13";
            // okButton
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(185, 48);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 25);
            okButton.TabIndex = 1;
            okButton.Text = "OK";
            // AttGuide
            AcceptButton = okButton;
            ClientSize = new Size(274, 85);
            Controls.Add(label1);
            Controls.Add(textBoxStartAtt);
            Controls.Add(okButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AttGuide";
            StartPosition = FormStartPosition.CenterParent;
            Text = "ATT";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
