/*
 * A WinForms page that shows local folder shares and printers side by side and lets the user add,
 * delete or open folder shares and share, unshare or connect printers. ShareManager and
 * PrinterSupport supply the data and carry out each change; the page fills two ListViews and
 * stores each ShareEntry or PrinterEntry in its item's Tag so the action handlers can read back
 * the selected entry. Each action that reaches an operation asks the shell for elevation, runs the
 * call with a CollectingLog, reports through the shell status and then calls RefreshAll so both
 * lists show the new state. ShareDialog is a modal form that collects a folder, a share name and
 * an access mode, and returns OK only after its own checks pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShareFix.Controls;
using ShareFix.Core;

namespace ShareFix.Pages
{
    /// <summary>
    /// Share management page: shared folders on the left, shared printers on the right.
    /// </summary>
    internal sealed class SharePage : UserControl
    {
        /// <summary>
        /// Host used for two things only: status-bar text via SetStatus and the elevation gate via
        /// EnsureElevated.
        /// </summary>
        private readonly IShell _shell;
        /// <summary>
        /// Each item's Tag holds the ShareEntry it was built from; DeleteShare and
        /// OpenSelectedShare read it back from the first selected item.
        /// </summary>
        private ListView _shareList;
        /// <summary>
        /// Each item's Tag holds the PrinterEntry it was built from, read back by SharePrinter and
        /// UnsharePrinter.
        /// </summary>
        private ListView _printerList;

        private ModernButton _addShareButton, _deleteShareButton, _openShareButton;
        private ModernButton _sharePrinterButton, _unsharePrinterButton, _connectPrinterButton;
        private Label _hint;

        /// <summary>
        /// Only the controls are built here; nothing calls RefreshAll during construction, so both
        /// lists stay empty until a refresh button or an outside caller invokes it.
        /// </summary>
        public SharePage(IShell shell)
        {
            _shell = shell;
            BackColor = Theme.Background;
            Padding = new Padding(16, 12, 16, 12);

            BuildUi();
        }

        private void BuildUi()
        {
            // Two-by-two grid: the two cards split the width evenly in row 0, which takes all the
            // remaining height, and row 1 is a fixed 26-pixel strip for the hint.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                ColumnCount = 2,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));

            var left = BuildShareCard();
            left.Dock = DockStyle.Fill;
            root.Controls.Add(left, 0, 0);

            var right = BuildPrinterCard();
            right.Dock = DockStyle.Fill;
            root.Controls.Add(right, 1, 0);

            // The escaped literal produces two backslashes, so the hint reads like
            // \\MACHINE\share, using this computer's name.
            _hint = UiKit.Hint("提示：别人访问本机的格式是 \\\\" + Environment.MachineName + "\\共享名，也可以直接用 \\\\IP 地址");
            _hint.Dock = DockStyle.Fill;
            _hint.Margin = new Padding(2, 0, 0, 0);
            root.Controls.Add(_hint, 0, 1);
            // Spanning both columns lets the hint run under both cards instead of being cut at
            // half width.
            root.SetColumnSpan(_hint, 2);

            Controls.Add(root);
        }

        private Control BuildShareCard()
        {
            var card = UiKit.Card(12);
            card.Dock = DockStyle.Fill;
            // The 6-pixel right margin here plus the printer card's 6-pixel left margin gives a
            // 12-pixel gap between the cards.
            card.Margin = new Padding(0, 0, 6, 4);

            var inner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14, 8, 14, 10)
            };
            // Row heights: 34 pixels for the title, 38 for the toolbar, and the list fills
            // everything below.
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var titleRow = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            var title = UiKit.Section("共享文件夹");
            title.SetBounds(0, 2, 160, 22);
            titleRow.Controls.Add(title);
            // Both cards' refresh buttons call RefreshAll, so either one reloads shares and
            // printers together.
            var refreshShare = UiKit.Button("刷新", ButtonKind.Secondary, 62, delegate { RefreshAll(); });
            refreshShare.Height = 26;
            refreshShare.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            titleRow.Controls.Add(refreshShare);
            titleRow.Resize += delegate
            {
                // Pins the button 6 pixels from the right edge but never left of x=200, which
                // keeps it clear of the 160-wide title; for a 62-wide button, a width of 500 gives
                // x=432 and a width of 240 gives 172, clamped to 200.
                refreshShare.Location = new Point(Math.Max(200, titleRow.ClientSize.Width - refreshShare.Width - 6), 0);
            };
            inner.Controls.Add(titleRow, 0, 0);

            // Wrapping is off, so the three buttons stay on one row even when the card is narrow.
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            _addShareButton = UiKit.Button("新建共享", ButtonKind.Primary, 88, delegate { AddShare(); });
            _addShareButton.Height = 30;
            _addShareButton.Margin = new Padding(0, 0, 6, 0);

            _deleteShareButton = UiKit.Button("删除共享", ButtonKind.Secondary, 88, delegate { DeleteShare(); });
            _deleteShareButton.Height = 30;
            _deleteShareButton.Margin = new Padding(0, 0, 6, 0);

            _openShareButton = UiKit.Button("打开目录", ButtonKind.Secondary, 88, delegate { OpenSelectedShare(); });
            _openShareButton.Height = 30;

            toolbar.Controls.Add(_addShareButton);
            toolbar.Controls.Add(_deleteShareButton);
            toolbar.Controls.Add(_openShareButton);
            inner.Controls.Add(toolbar, 0, 1);

            _shareList = new ListView { Dock = DockStyle.Fill, Margin = Padding.Empty };
            UiKit.ApplyListView(_shareList);
            _shareList.Columns.Add("共享名", 130, HorizontalAlignment.Left);
            _shareList.Columns.Add("类型", 66, HorizontalAlignment.Left);
            _shareList.Columns.Add("路径", 260, HorizontalAlignment.Left);
            // Double-clicking a row does the same as the open button, including the fallback when
            // nothing is selected.
            _shareList.DoubleClick += delegate { OpenSelectedShare(); };
            inner.Controls.Add(_shareList, 0, 2);

            card.Controls.Add(inner);
            return card;
        }

        /// <summary>
        /// Same layout as the share card, mirrored margins, with printer actions and columns.
        /// </summary>
        private Control BuildPrinterCard()
        {
            var card = UiKit.Card(12);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(6, 0, 0, 4);

            var inner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14, 8, 14, 10)
            };
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var titleRow = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            var title = UiKit.Section("共享打印机");
            title.SetBounds(0, 2, 160, 22);
            titleRow.Controls.Add(title);
            var refreshPrinter = UiKit.Button("刷新", ButtonKind.Secondary, 62, delegate { RefreshAll(); });
            refreshPrinter.Height = 26;
            refreshPrinter.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            titleRow.Controls.Add(refreshPrinter);
            titleRow.Resize += delegate
            {
                refreshPrinter.Location = new Point(Math.Max(200, titleRow.ClientSize.Width - refreshPrinter.Width - 6), 0);
            };
            inner.Controls.Add(titleRow, 0, 0);

            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            _sharePrinterButton = UiKit.Button("共享选中打印机", ButtonKind.Primary, 118, delegate { SharePrinter(); });
            _sharePrinterButton.Height = 30;
            _sharePrinterButton.Margin = new Padding(0, 0, 6, 0);

            _unsharePrinterButton = UiKit.Button("取消共享", ButtonKind.Secondary, 82, delegate { UnsharePrinter(); });
            _unsharePrinterButton.Height = 30;
            _unsharePrinterButton.Margin = new Padding(0, 0, 6, 0);

            _connectPrinterButton = UiKit.Button("连接共享打印机", ButtonKind.Secondary, 118, delegate { ConnectPrinter(); });
            _connectPrinterButton.Height = 30;

            toolbar.Controls.Add(_sharePrinterButton);
            toolbar.Controls.Add(_unsharePrinterButton);
            toolbar.Controls.Add(_connectPrinterButton);
            inner.Controls.Add(toolbar, 0, 1);

            _printerList = new ListView { Dock = DockStyle.Fill, Margin = Padding.Empty };
            UiKit.ApplyListView(_printerList);
            _printerList.Columns.Add("打印机", 240, HorizontalAlignment.Left);
            _printerList.Columns.Add("共享名", 140, HorizontalAlignment.Left);
            _printerList.Columns.Add("状态", 70, HorizontalAlignment.Left);
            inner.Controls.Add(_printerList, 0, 2);

            card.Controls.Add(inner);
            return card;
        }

        /// <summary>
        /// RefreshShares and RefreshPrinters each catch and log their own exceptions, so a failure
        /// loading shares does not stop the printer list from reloading.
        /// </summary>
        public void RefreshAll()
        {
            RefreshShares();
            RefreshPrinters();
        }

        /// <summary>
        /// If ListShares throws, the list keeps its previous items and the only trace is the log
        /// line; the status text is not changed.
        /// </summary>
        private void RefreshShares()
        {
            try
            {
                List<ShareEntry> shares = ShareManager.ListShares();
                _shareList.BeginUpdate();
                _shareList.Items.Clear();
                foreach (ShareEntry s in shares)
                {
                    var item = new ListViewItem(s.Name);
                    item.SubItems.Add(s.TypeText);
                    item.SubItems.Add(s.Path);
                    item.Tag = s;
                    // System shares and entries whose Type is not 0 are still listed but drawn in
                    // the muted colour.
                    if (s.IsSystemShare || s.Type != 0)
                    {
                        item.ForeColor = Theme.TextMuted;
                    }
                    _shareList.Items.Add(item);
                }
                _shareList.EndUpdate();
                // The count covers only Type 0, non-system entries: a list of five rows with three
                // system shares reports 2.
                _shell.SetStatus("共享文件夹 " + shares.Count(s => s.Type == 0 && !s.IsSystemShare) + " 个");
            }
            catch (Exception ex)
            {
                AppLog.Write("刷新共享失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike RefreshShares, this does not update the status text.
        /// </summary>
        private void RefreshPrinters()
        {
            try
            {
                List<PrinterEntry> printers = PrinterSupport.ListPrinters();
                _printerList.BeginUpdate();
                _printerList.Items.Clear();
                foreach (PrinterEntry p in printers)
                {
                    var item = new ListViewItem(p.Name);
                    // Unshared printers show a dash instead of a share name.
                    item.SubItems.Add(p.Shared ? p.ShareName : "—");
                    item.SubItems.Add(p.Offline ? "脱机" : "就绪");
                    item.Tag = p;
                    if (p.Shared)
                    {
                        item.ForeColor = Theme.Success;
                    }
                    _printerList.Items.Add(item);
                }
                _printerList.EndUpdate();
            }
            catch (Exception ex)
            {
                AppLog.Write("刷新打印机失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Elevation is checked before the dialog opens; if EnsureElevated returns false, no dialog
        /// is shown.
        /// </summary>
        private void AddShare()
        {
            if (!_shell.EnsureElevated("新建共享", null))
            {
                return;
            }
            using (var dlg = new ShareDialog())
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
                {
                    return;
                }
                var log = new CollectingLog();
                // Share name, folder and mode are read while the dialog is still inside its using
                // block, after it has passed its own validation.
                bool ok = ShareManager.AddFolderShare(dlg.ShareName, dlg.Folder, dlg.ReadOnly, log);
                // The extra grant on the folder runs only for a read/write share that was created;
                // read-only shares and failed creations skip it.
                if (ok && !dlg.ReadOnly)
                {
                    ShareManager.GrantEveryoneRead(dlg.Folder, log);
                }
                // On failure the status line carries the collected log text, and a dialog follows
                // with the usual causes.
                _shell.SetStatus(ok ? "已创建共享 " + dlg.ShareName : "创建共享失败：" + log.ToPlainText());
                if (!ok)
                {
                    Dialogs.Info(FindForm(), "创建共享失败。\n\n请确认：路径存在、共享名没有被占用、程序以管理员身份运行。", "提示");
                }
                // Runs whether creation succeeded or failed, once the dialog was confirmed.
                RefreshAll();
            }
        }

        /// <summary>
        /// Order of checks: selection, a ShareEntry in the Tag, refusal for system shares,
        /// elevation, then user confirmation; only the first selected item is acted on.
        /// </summary>
        private void DeleteShare()
        {
            if (_shareList.SelectedItems.Count == 0)
            {
                Dialogs.Info(FindForm(), "请先在列表里选中要删除的共享。", "提示");
                return;
            }
            var s = _shareList.SelectedItems[0].Tag as ShareEntry;
            if (s == null)
            {
                return;
            }
            if (s.IsSystemShare)
            {
                Dialogs.Info(FindForm(), "系统共享（IPC$、C$、ADMIN$ 等）不建议在这里删除。", "提示");
                return;
            }
            if (!_shell.EnsureElevated("删除共享", null))
            {
                return;
            }
            if (!Dialogs.Confirm(FindForm(), "确定删除共享「" + s.Name + "」吗？\n\n只取消共享，磁盘上的文件不会删除。", "删除共享"))
            {
                return;
            }
            // The log is not kept; failure is reported only as a generic status message, without a
            // dialog.
            bool ok = ShareManager.DeleteShare(s.Name, new CollectingLog());
            _shell.SetStatus(ok ? "已删除共享 " + s.Name : "删除共享失败");
            RefreshAll();
        }

        /// <summary>
        /// With nothing selected it opens \\MACHINE, the network view of this computer; otherwise
        /// it opens the share's local folder only when the path is non-empty and exists.
        /// </summary>
        private void OpenSelectedShare()
        {
            if (_shareList.SelectedItems.Count == 0)
            {
                AppLog.OpenFolder("\\\\" + Environment.MachineName);
                return;
            }
            var s = _shareList.SelectedItems[0].Tag as ShareEntry;
            if (s == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(s.Path) && System.IO.Directory.Exists(s.Path))
            {
                AppLog.OpenFolder(s.Path);
            }
            else
            {
                Dialogs.Info(FindForm(), "该共享没有可打开的本地路径（例如 IPC$）。", "提示");
            }
        }

        /// <summary>
        /// Needs a selected printer and elevation before asking for a name; the prompt is prefilled
        /// with SuggestShareNameFor's result.
        /// </summary>
        private void SharePrinter()
        {
            if (_printerList.SelectedItems.Count == 0)
            {
                Dialogs.Info(FindForm(), "请先在列表里选中一台打印机。", "提示");
                return;
            }
            var p = _printerList.SelectedItems[0].Tag as PrinterEntry;
            if (p == null)
            {
                return;
            }
            if (!_shell.EnsureElevated("共享打印机", null))
            {
                return;
            }

            string suggest = SuggestShareNameFor(p.Name);
            string name = Dialogs.Ask(FindForm(), "共享打印机", "为「" + p.Name + "」设置共享名：", suggest, "共享名建议用英文和数字，不要带空格和特殊符号。");
            // A null or empty answer ends here with no change and no refresh.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            var log = new CollectingLog();
            bool ok = PrinterSupport.SharePrinter(p.Name, name, log);
            // On success the status shows the UNC path others would use to reach the printer.
            _shell.SetStatus(ok ? "已共享打印机：\\\\" + Environment.MachineName + "\\" + name : "共享打印机失败");
            if (!ok)
            {
                Dialogs.Info(FindForm(), "共享失败。常见原因：\n\n· 打印机驱动未正确安装\n· 共享名已被占用\n· 没有以管理员身份运行", "提示");
            }
            RefreshAll();
        }

        private void UnsharePrinter()
        {
            if (_printerList.SelectedItems.Count == 0)
            {
                Dialogs.Info(FindForm(), "请先在列表里选中一台打印机。", "提示");
                return;
            }
            var p = _printerList.SelectedItems[0].Tag as PrinterEntry;
            // A missing Tag and a printer that is not shared both get the same "not shared"
            // message.
            if (p == null || !p.Shared)
            {
                Dialogs.Info(FindForm(), "这台打印机本来就没有共享。", "提示");
                return;
            }
            if (!_shell.EnsureElevated("取消打印机共享", null))
            {
                return;
            }
            bool ok = PrinterSupport.UnsharePrinter(p.Name, new CollectingLog());
            _shell.SetStatus(ok ? "已取消共享：" + p.Name : "取消打印机共享失败");
            if (!ok)
            {
                Dialogs.Info(FindForm(), "取消共享失败，请确认以管理员身份运行。", "提示");
            }
            RefreshAll();
        }

        /// <summary>
        /// Unlike the other actions, the path is asked for before elevation, and it is passed on
        /// exactly as typed with no format check here.
        /// </summary>
        private void ConnectPrinter()
        {
            // The default text is only a prefilled example of the expected \\host\sharename form.
            string path = Dialogs.Ask(FindForm(), "连接共享打印机", "输入共享打印机路径：", @"\\192.168.1.5\HP1020", "格式为 \\\\对方IP\\打印机共享名，可在对方机器的「共享打印机」列表里看到共享名。");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (!_shell.EnsureElevated("连接共享打印机", null))
            {
                return;
            }
            var log = new CollectingLog();
            bool ok = PrinterSupport.ConnectNetworkPrinter(path, log);
            _shell.SetStatus(ok ? "已连接 " + path : "连接共享打印机失败");
            if (!ok)
            {
                Dialogs.Info(FindForm(),
                    "连接失败。可以按顺序排查：\n\n" +
                    "1. 对方是否已共享该打印机\n" +
                    "2. 对方 Guest 是否启用、是否允许不安全的来宾登录\n" +
                    "3. 对方是否已修复打印 RPC 隐私验证（0x0000011b）\n" +
                    "4. 在「一键修复」里先跑一次修复再重试", "提示");
            }
            // Refreshes so a newly connected printer appears in the list.
            RefreshAll();
        }

        /// <summary>
        /// Keeps letters and digits (including non-Latin letters), turns spaces into single
        /// underscores, drops everything else, trims underscores, cuts to 20 characters and falls
        /// back to "Printer"; for example, "Office Printer - 2nd Floor" becomes
        /// "Office_Printer_2nd_Floor" and then "Office_Printer_2nd_F".
        /// </summary>
        internal static string SuggestShareNameFor(string printerName)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in printerName)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                }
                else if (ch == ' ' && sb.Length > 0 && sb[sb.Length - 1] != '_')
                {
                    sb.Append('_');
                }
            }
            // Trimming removes the underscore left by a trailing space; it runs before truncation,
            // so a 20-character cut can still end in an underscore.
            string result = sb.ToString().Trim('_');
            if (result.Length > 20)
            {
                result = result.Substring(0, 20);
            }
            // A name with no letters or digits, such as "---", trims to empty and gets the
            // fallback.
            return string.IsNullOrEmpty(result) ? "Printer" : result;
        }
    }

    /// <summary>
    /// Simple dialog for adding a folder share: folder + share name + read-only or read/write.
    /// </summary>
    internal sealed class ShareDialog : Form
    {
        private readonly TextBox _folderBox;
        private readonly TextBox _nameBox;
        private readonly RadioButton _readOnly;
        private readonly RadioButton _readWrite;

        /// <summary>
        /// Controls are placed at fixed pixel positions inside a 500 by 262 client area. Both radio
        /// buttons sit directly on the form, so they form one group, with read-only checked by
        /// default.
        /// </summary>
        public ShareDialog()
        {
            Text = "新建共享文件夹";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = Theme.UiFont(9.2f);
            ClientSize = new Size(500, 262);

            var pathLabel = UiKit.Text("文件夹路径", 9.0f, Theme.Text, FontStyle.Bold);
            pathLabel.SetBounds(18, 14, 200, 22);
            Controls.Add(pathLabel);

            _folderBox = new TextBox { Bounds = new Rectangle(18, 38, 388, 26), Font = Theme.UiFont(9.4f) };
            Controls.Add(_folderBox);

            var browse = UiKit.Button("浏览…", ButtonKind.Secondary, 72, delegate { Browse(); });
            browse.SetBounds(412, 37, 72, 28);
            Controls.Add(browse);

            var nameLabel = UiKit.Text("共享名", 9.0f, Theme.Text, FontStyle.Bold);
            nameLabel.SetBounds(18, 76, 200, 22);
            Controls.Add(nameLabel);

            _nameBox = new TextBox { Bounds = new Rectangle(18, 100, 240, 26), Font = Theme.UiFont(9.4f) };
            Controls.Add(_nameBox);

            var permLabel = UiKit.Text("访问权限", 9.0f, Theme.Text, FontStyle.Bold);
            permLabel.SetBounds(18, 138, 200, 22);
            Controls.Add(permLabel);

            _readOnly = new RadioButton
            {
                Text = "只读（对方只能查看和复制）",
                Checked = true,
                Bounds = new Rectangle(18, 162, 220, 24),
                Font = Theme.UiFont(9.0f),
                ForeColor = Theme.TextSecondary
            };
            _readWrite = new RadioButton
            {
                Text = "可读写（对方可以修改和删除）",
                Bounds = new Rectangle(250, 162, 240, 24),
                Font = Theme.UiFont(9.0f),
                ForeColor = Theme.TextSecondary
            };
            Controls.Add(_readOnly);
            Controls.Add(_readWrite);

            // Confirm sets DialogResult only when every check passes; otherwise the dialog stays
            // open after a warning.
            var ok = UiKit.Button("创建共享", ButtonKind.Primary, 96, delegate { Confirm(); });
            ok.SetBounds(292, 210, 96, 32);
            Controls.Add(ok);

            var cancel = UiKit.Button("取消", ButtonKind.Secondary, 84, delegate { DialogResult = DialogResult.Cancel; Close(); });
            cancel.SetBounds(396, 210, 84, 32);
            Controls.Add(cancel);

            // Enter triggers the create button and therefore Confirm; Escape triggers cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Folder and ShareName are trimmed on every read, so Confirm and the caller see the same
        /// trimmed values.
        /// </summary>
        public string Folder { get { return _folderBox.Text.Trim(); } }
        public string ShareName { get { return _nameBox.Text.Trim(); } }
        /// <summary>
        /// False means the read/write option was chosen.
        /// </summary>
        public bool ReadOnly { get { return _readOnly.Checked; } }

        /// <summary>
        /// The share name is filled from the folder's name only when the name box is blank, so a
        /// typed name is kept. For a drive root such as C:\ the DirectoryInfo name is the root
        /// itself, which contains characters Confirm rejects, so the user must edit it.
        /// </summary>
        private void Browse()
        {
            using (var dlg = new FolderBrowserDialog { Description = "选择要共享的文件夹" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _folderBox.Text = dlg.SelectedPath;
                    if (string.IsNullOrWhiteSpace(_nameBox.Text))
                    {
                        _nameBox.Text = new System.IO.DirectoryInfo(dlg.SelectedPath).Name;
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: the folder must exist, the name must
        /// be non-blank, and it must not contain any of the nine listed characters.
        /// </summary>
        private void Confirm()
        {
            if (string.IsNullOrWhiteSpace(Folder) || !System.IO.Directory.Exists(Folder))
            {
                MessageBox.Show(this, "请选择一个存在的文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(ShareName))
            {
                MessageBox.Show(this, "共享名不能为空。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (ShareName.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                MessageBox.Show(this, "共享名不能包含 \\ / : * ? \" < > | 等字符。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Setting DialogResult on a modal form already ends ShowDialog; the caller then sees
            // OK.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
