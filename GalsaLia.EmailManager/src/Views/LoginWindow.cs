/*
 * Shows a login prompt by hosting a WPF login panel inside a Windows Forms dialog. The constructor
 * may first pop a modal error box, then prefills the username, puts the panel into the element
 * host and subscribes to its OnLogin event. When the panel raises that event, the handler keeps
 * its arguments in Args and sets DialogResult, which ends the modal dialog. The caller then reads
 * Args, which stays null if the window closes without the event.
 */
using System.Windows;
using GalsaLia.EmailManager.Features.Login;

namespace GalsaLia.EmailManager.Views {
    internal class LoginWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// Stays null until the login panel raises OnLogin.
        /// </summary>
        public LoginControlEventArgs Args;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Integration.ElementHost elementHost1;

        public LoginWindow(string errorText = "", string user = "") {
            InitializeComponent();
            var wpfControl = new LoginControl();
            
            // The error box is modal and shows during construction, so it appears before the login
            // window itself.
            if (!string.IsNullOrEmpty(errorText))
                System.Windows.Forms.MessageBox.Show(errorText, "Login", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            
            // Prefills the username field; the default empty string leaves it blank.
            wpfControl.UsernameText.Text = user;
            // The panel only becomes visible once it is the host's child; the designer code leaves
            // the child null.
            elementHost1.Child = wpfControl;
            wpfControl.OnLogin += LoginWindow_OnLogin;
        }
        /// <summary>
        /// Args is stored before DialogResult is set, so it is already filled in when the modal
        /// call returns.
        /// </summary>
        void LoginWindow_OnLogin(object sender, LoginControlEventArgs args) {
            Args = args;
            // Setting DialogResult on a modal form closes it; only OkClicked yields OK.
            DialogResult = args.OkClicked ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form scales by DPI from a 96-DPI base, and the element host fills the whole client
        /// area.
        /// </summary>
        private void InitializeComponent() {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginWindow));
            elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            SuspendLayout();

            elementHost1.AutoSize = true;
            elementHost1.Dock = System.Windows.Forms.DockStyle.Fill;
            elementHost1.Location = new System.Drawing.Point(0, 0);
            elementHost1.Name = "elementHost1";
            elementHost1.Size = new System.Drawing.Size(412, 378);
            elementHost1.TabIndex = 0;
            elementHost1.Text = "elementHost1";
            elementHost1.Child = null;

            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            ClientSize = new System.Drawing.Size(412, 378);
            Controls.Add(elementHost1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Margin = new System.Windows.Forms.Padding(768, 162, 768, 162);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LoginWindow";
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "GalsaLia Email Manager";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
