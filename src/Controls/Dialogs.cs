using System.Drawing;
using System.Windows.Forms;

namespace ShareFix.Controls
{
    /// <summary>The message boxes and small input windows the pages show.</summary>
    internal static class Dialogs
    {
        public static void Info(IWin32Window owner, string message, string caption)
        {
            MessageBox.Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool Confirm(IWin32Window owner, string message, string caption)
        {
            return MessageBox.Show(owner, message, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
        }

        /// <summary>Asks for one line of text; null when cancelled.</summary>
        public static string Ask(IWin32Window owner, string caption, string prompt, string defaultValue, string hint)
        {
            using (Form form = NewWindow(caption, new Size(460, 178)))
            {
                Label label = UiKit.Text(prompt, 9.2f, Theme.Text, FontStyle.Bold);
                label.SetBounds(16, 12, 428, 22);
                var box = new TextBox { Text = defaultValue ?? string.Empty, Font = Theme.UiFont(9.6f) };
                box.SetBounds(16, 40, 428, 26);
                Label hintLabel = UiKit.Hint(hint);
                hintLabel.SetBounds(16, 70, 428, 40);
                ModernButton ok = UiKit.Button("确定", ButtonKind.Primary, 84, delegate { form.DialogResult = DialogResult.OK; });
                ok.SetBounds(268, 128, 84, 32);
                ModernButton cancel = UiKit.Button("取消", ButtonKind.Secondary, 84, delegate { form.DialogResult = DialogResult.Cancel; });
                cancel.SetBounds(360, 128, 84, 32);
                form.Controls.AddRange(new Control[] { label, box, hintLabel, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }

        /// <summary>Shows a longer report in a read-only, selectable text box.</summary>
        public static void ShowText(IWin32Window owner, string caption, string text)
        {
            using (Form form = NewWindow(caption, new Size(640, 460)))
            {
                var box = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Text = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    Font = Theme.UiFont(9f),
                    BackColor = Theme.SurfaceAlt,
                };
                box.SetBounds(12, 12, 616, 388);
                ModernButton close = UiKit.Button("关闭", ButtonKind.Primary, 84, delegate { form.Close(); });
                close.SetBounds(544, 412, 84, 32);
                form.Controls.AddRange(new Control[] { box, close });
                form.CancelButton = close;
                form.ActiveControl = close;
                form.ShowDialog(owner);
            }
        }

        private static Form NewWindow(string caption, Size size)
        {
            return new Form
            {
                Text = caption,
                ClientSize = size,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                BackColor = Color.White,
                Font = Theme.UiFont(9.2f),
            };
        }
    }
}
