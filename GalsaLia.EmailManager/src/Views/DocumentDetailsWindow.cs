/*
 * Shows a WinForms dialog that hosts a WPF DocumentDetailsControl, built from the given
 * parameters, inside a docked ElementHost, and closes itself when the control raises Completed.
 */
using System.Windows;
using GalsaLia.EmailManager.Features.DocumentDetails;

namespace GalsaLia.EmailManager.Views {
    public class DocumentDetailsWindow : System.Windows.Forms.Form {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Integration.ElementHost elementHost1;

        public DocumentDetailsWindow(DocumentDetailsParameters parameters) {
            InitializeComponent();


            // The control must be attached after InitializeComponent, since elementHost1 is null
            // until it has run.
            var wpfControl = new DocumentDetailsControl(parameters);
            elementHost1.Child = wpfControl;

            wpfControl.Completed += (sender, args) => {
                Close();                
            };
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(DocumentDetailsWindow));
            elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            SuspendLayout();

            elementHost1.AutoSize = true;
            elementHost1.Dock = System.Windows.Forms.DockStyle.Fill;
            elementHost1.Location = new System.Drawing.Point(0, 0);
            elementHost1.Name = "elementHost1";
            elementHost1.Size = new System.Drawing.Size(204, 174);
            elementHost1.TabIndex = 0;
            elementHost1.Text = "elementHost1";
            elementHost1.Child = null;

            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            ClientSize = new System.Drawing.Size(204, 174);
            Controls.Add(elementHost1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DocumentDetailsWindow";
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "GalsaLia Email Manager";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
