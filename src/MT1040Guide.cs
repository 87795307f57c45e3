/*
 * Notice dialog with a fixed instruction and a second label, empty at first, that Grid fills with
 * the caller's text. The label autosizes to fit, OK sets DialogResult.OK, and nothing is read
 * back.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// Tells the operator the grid and channel the modules were tuned to, before the measurement.
    /// </summary>
    public class MT1040Guide : Form
    {
        private Label label1;
        private Label labelGrid;
        private Button okButton;

        public MT1040Guide()
        {
            InitializeComponent();
        }

        public void Grid(string gridText)
        {
            labelGrid.Text = gridText;
        }

        private void InitializeComponent()
        {
            label1 = new Label();
            labelGrid = new Label();
            okButton = new Button();
            SuspendLayout();
            // label1
            label1.AutoSize = true;
            label1.Location = new Point(12, 15);
            label1.Name = "label1";
            label1.Text = "MT1040 modules are tuned to the channel below. Check the link, then press OK.";
            // labelGrid
            labelGrid.AutoSize = true;
            labelGrid.Location = new Point(12, 40);
            labelGrid.Name = "labelGrid";
            labelGrid.Text = "";
            // okButton
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(397, 72);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 25);
            okButton.TabIndex = 0;
            okButton.Text = "OK";
            // MT1040Guide
            AcceptButton = okButton;
            ClientSize = new Size(484, 109);
            Controls.Add(label1);
            Controls.Add(labelGrid);
            Controls.Add(okButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MT1040Guide";
            StartPosition = FormStartPosition.CenterParent;
            Text = "MT1040";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
