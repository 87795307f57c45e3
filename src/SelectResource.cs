/*
 * Dialog with an empty address box and OK and Cancel buttons, bound to Enter and Esc. ResourceName
 * returns the box's text whichever button closed it, so callers must check the dialog result
 * first.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// Asks for the VISA address of an instrument; ShowDialog answers OK only when it is confirmed.
    /// </summary>
    public class SelectResource : Form
    {
        private Label label1;
        private TextBox textBoxResource;
        private Button okButton;
        private Button cancelButton;

        public SelectResource()
        {
            InitializeComponent();
        }

        public string ResourceName
        {
            get { return textBoxResource.Text; }
        }

        private void InitializeComponent()
        {
            label1 = new Label();
            textBoxResource = new TextBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            // label1
            label1.AutoSize = true;
            label1.Location = new Point(12, 15);
            label1.Name = "label1";
            label1.Text = "VISA Address";
            // textBoxResource
            textBoxResource.Location = new Point(12, 38);
            textBoxResource.Name = "textBoxResource";
            textBoxResource.Size = new Size(300, 22);
            textBoxResource.TabIndex = 0;
            // okButton
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(156, 72);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 25);
            okButton.TabIndex = 1;
            okButton.Text = "OK";
            // cancelButton
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(237, 72);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 25);
            cancelButton.TabIndex = 2;
            cancelButton.Text = "Cancel";
            // SelectResource
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(326, 109);
            Controls.Add(label1);
            Controls.Add(textBoxResource);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SelectResource";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Select Resource";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
