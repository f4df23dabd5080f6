/*
 * Collects a title and a description for an Outlook item and stores them on the item as the user
 * properties HNTitle and HNDesc. When the form loads, FormShow prefills both fields from a mail
 * item's subject and body. OK sanitises the title, joins the description lines and writes both
 * properties. Cancel writes nothing.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Serilog;
using Outlook = Microsoft.Office.Interop.Outlook;
using GalsaLia.EmailManager.Common;
using Microsoft.Office.Interop.Outlook;
using Folder = Microsoft.Office.Interop.Outlook.Folder;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;

namespace GalsaLia.EmailManager.Views {
    internal class TfOfflinePrompt : Form {
        private System.ComponentModel.IContainer components;
        private Panel bevel1;
        private Label Label2;
        private Label lblTitle;
        private TextBox mDesc;
        private TextBox TitleEdit;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Must be set before the form loads, because FormShow reads it then.
        /// </summary>
        public object Item {get; set;}

        public TfOfflinePrompt() {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, EventArgs e) {
            // Sanitised in place, so the box shows exactly what gets stored.
            TitleEdit.Text = GalsaLiaFileNameSanitiser.SanitiseFileName(TitleEdit.Text);
            // Joins the lines with CRLF and drops the trailing one, e.g. {"a","b"} becomes
            // "a\r\nb". With no lines, the result stays "".
            var txt = mDesc.Lines.Aggregate("", (current, s) => current + s + "\r\n");
            // Without this guard, an empty description would give Substring(0, -2), which throws.
            if (mDesc.Lines.Length != 0)
                txt = txt.Substring(0, txt.Length - 2);

            // The description is stored first, then the title; a failure in the first Set skips
            // the second.
            OutlookUserProperty.Set(Item, "HNDesc", txt);
            OutlookUserProperty.Set(Item, "HNTitle", TitleEdit.Text);
        }

        private void FormShow(object sender, EventArgs e) {
            // For anything other than a mail item, both fields start blank.
            Outlook._MailItem mi = Item as Outlook._MailItem;
            if (mi == null) 
                return;
            // The title starts unsanitised; sanitising happens only when OK is clicked.
            TitleEdit.Text = OutlookUtils.GetSubject(mi);
            // The default description is at most the first 40 characters of the body.
            mDesc.Text = mi.Body.Length > 40 ? mi.Body.Substring(0, 40) : mi.Body;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Because btnOk has DialogResult OK, its Click handler runs and the dialog then closes
        /// with OK. Enter maps to OK and Esc to Cancel. Load is wired to FormShow.
        /// </summary>
        private void InitializeComponent() {
            bevel1 = new Panel();
            Label2 = new Label();
            lblTitle = new Label();
            mDesc = new TextBox();
            TitleEdit = new TextBox();
            btnOk = new Button();
            btnCancel = new Button();
            bevel1.SuspendLayout();
            SuspendLayout();

            bevel1.BackColor = SystemColors.Window;
            bevel1.BorderStyle = BorderStyle.FixedSingle;
            bevel1.Controls.Add(Label2);
            bevel1.Controls.Add(lblTitle);
            bevel1.Controls.Add(mDesc);
            bevel1.Controls.Add(TitleEdit);
            bevel1.Location = new Point(8, 8);
            bevel1.Name = "bevel1";
            bevel1.Size = new Size(378, 169);
            bevel1.TabIndex = 0;

            Label2.Location = new Point(8, 54);
            Label2.Name = "Label2";
            Label2.Size = new Size(70, 13);
            Label2.TabIndex = 3;
            Label2.Text = "Description:";

            lblTitle.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 204);
            lblTitle.Location = new Point(8, 8);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(39, 13);
            lblTitle.TabIndex = 2;
            lblTitle.Text = "Title:";

            mDesc.Location = new Point(8, 73);
            mDesc.Multiline = true;
            mDesc.Name = "mDesc";
            mDesc.Size = new Size(361, 89);
            mDesc.TabIndex = 0;

            TitleEdit.Location = new Point(8, 27);
            TitleEdit.Name = "TitleEdit";
            TitleEdit.Size = new Size(361, 20);
            TitleEdit.TabIndex = 1;

            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(230, 183);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(75, 25);
            btnOk.TabIndex = 0;
            btnOk.Text = "&OK";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;

            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(311, 183);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 25);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "&Cancel";
            btnCancel.UseVisualStyleBackColor = true;

            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.ButtonFace;
            CancelButton = btnCancel;
            ClientSize = new Size(394, 215);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            Controls.Add(bevel1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "TfOfflinePrompt";
            Padding = new Padding(5);
            Text = "Send to GalsaLia Offline Information";
            Load += FormShow;
            bevel1.ResumeLayout(false);
            bevel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
