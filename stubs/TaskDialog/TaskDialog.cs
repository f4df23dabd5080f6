// Stand-in for the Microsoft.Samples TaskDialog wrapper of the Windows task dialog: only the members the add-in calls,
// shown as a plain WinForms dialog (icon, main instruction, content, one button per TaskDialogButton, verification check box).
// Show returns the id of the clicked button (OK, id 1, when there are none); closing the dialog (Esc or the close box, when AllowDialogCancellation) returns 2 (IDCANCEL).
// Answer hook: when TaskDialog.Answer is set, Show calls it with the dialog instead of showing a form, and returns its
// Button and Verification (a host or test answers the dialog without a user); the dialog's properties say what it asks.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Samples;

[Flags]
public enum TaskDialogCommonButtons
{
    None = 0,
}

public enum TaskDialogIcon
{
    Information,
}

public class TaskDialogButton
{
    public TaskDialogButton()
    {
    }

    public TaskDialogButton(int id, string text)
    {
        ButtonId = id;
        ButtonText = text;
    }

    public int ButtonId { get; set; }

    public string ButtonText { get; set; }
}

public class TaskDialog
{
    public const int Cancelled = 2;

    public static Func<TaskDialog, (int Button, bool Verification)> Answer { get; set; }

    public string WindowTitle { get; set; }

    public string MainInstruction { get; set; }

    public string Content { get; set; }

    public TaskDialogButton[] Buttons { get; set; } = new TaskDialogButton[0];

    public int DefaultButton { get; set; }

    public TaskDialogCommonButtons CommonButtons { get; set; }

    public TaskDialogIcon MainIcon { get; set; }

    public bool AllowDialogCancellation { get; set; }

    public string VerificationText { get; set; }

    public bool VerificationFlagChecked { get; set; }

    public int Show(IntPtr owner) => Show(owner, out _);

    public int Show(IntPtr owner, out bool verificationFlagChecked)
    {
        if (Answer is { } answer)
        {
            (int button, verificationFlagChecked) = answer(this);
            return button;
        }

        using var form = new DialogForm(this);
        // A window of another program (Outlook's) can't own a WinForms form here: only a form of this process can.
        IWin32Window ownerWindow = owner == IntPtr.Zero ? null : Control.FromHandle(owner);
        form.ShowDialog(ownerWindow);
        verificationFlagChecked = form.Verification?.Checked ?? false;
        return form.Result;
    }

    private sealed class DialogForm : Form
    {
        internal int Result = Cancelled;
        internal readonly CheckBox Verification;

        internal DialogForm(TaskDialog dialog)
        {
            Text = dialog.WindowTitle ?? string.Empty;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ControlBox = dialog.AllowDialogCancellation;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
            layout.Controls.Add(new PictureBox { Image = SystemIcons.Information.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize }, 0, 0);
            var text = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
            text.Controls.Add(new Label { Text = dialog.MainInstruction ?? string.Empty, AutoSize = true, MaximumSize = new Size(480, 0), Font = new Font(Font.FontFamily, Font.Size * 1.3f) });
            text.Controls.Add(new Label { Text = dialog.Content ?? string.Empty, AutoSize = true, MaximumSize = new Size(480, 0) });
            layout.Controls.Add(text, 1, 0);

            var bottom = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
            if (!string.IsNullOrEmpty(dialog.VerificationText))
            {
                Verification = new CheckBox { Text = dialog.VerificationText, Checked = dialog.VerificationFlagChecked, AutoSize = true };
                bottom.Controls.Add(Verification);
            }

            // Like the Windows task dialog, a dialog without buttons shows an OK button (id 1, IDOK).
            TaskDialogButton[] buttons = (dialog.Buttons ?? new TaskDialogButton[0]).Where(b => b is not null).ToArray();
            foreach (TaskDialogButton item in buttons.Length > 0 ? buttons : new[] { new TaskDialogButton(1, "OK") })
            {
                var button = new Button { Text = item.ButtonText ?? string.Empty, AutoSize = true };
                button.Click += (_, _) =>
                {
                    Result = item.ButtonId;
                    DialogResult = DialogResult.OK;
                };
                bottom.Controls.Add(button);
                if (item.ButtonId == dialog.DefaultButton)
                {
                    AcceptButton = button;
                    Shown += (_, _) => button.Focus();
                }
            }

            layout.Controls.Add(bottom, 0, 1);
            layout.SetColumnSpan(bottom, 2);
            Controls.Add(layout);
            KeyPreview = true;
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape && dialog.AllowDialogCancellation)
                {
                    Close();
                }
            };
            FormClosing += (_, e) => e.Cancel = DialogResult != DialogResult.OK && !dialog.AllowDialogCancellation;
        }
    }
}
