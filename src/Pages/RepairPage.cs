/*
 * Provides the share-repair page of a WinForms tool: the user picks one of three mutually
 * exclusive mode cards and a grid of option checkboxes, then runs either a dry run or a real
 * repair through RepairEngine on a background task, with progress and log lines shown in this page
 * and in the shell. Before a real run the page confirms, checks administrator state and asks the
 * shell to elevate, passing the mode and a comma-separated option token so ResumeRepair can
 * rebuild the same choices and continue without asking again. After a successful real run it
 * re-runs Diagnostics to count remaining failures, refreshes the backup list and raises
 * RepairCompleted. The _running flag and disabled buttons keep a repair and a restore from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShareFix.Controls;
using ShareFix.Core;

namespace ShareFix.Pages
{
    internal sealed class RepairPage : UserControl
    {
        /// <summary>
        /// Shell services used for elevation requests, the busy overlay, status text and the
        /// progress bar.
        /// </summary>
        private readonly IShell _shell;

        /// <summary>
        /// The three cards behave as one radio group: OnModeChanged deselects the others, and
        /// SelectedMode reads which one is on.
        /// </summary>
        private ModeCard _cardGuest;
        private ModeCard _cardClassic;
        private ModeCard _cardHarden;

        /// <summary>
        /// Checkbox states feed CollectOptions for the run and BuildOptionsToken for the resume
        /// arguments, so both must be kept in step when a box is added.
        /// </summary>
        private CheckBox _chkFileShare;
        private CheckBox _chkPrinter;
        private CheckBox _chkFirewall;
        private CheckBox _chkInsecureGuest;
        private CheckBox _chkSmb1;
        private CheckBox _chkNetworkPrivate;
        private CheckBox _chkGuestDeny;
        private CheckBox _chkAdminShares;
        private CheckBox _chkClearGuestPwd;

        private ModernButton _repairButton;
        private ModernButton _dryRunButton;
        private ModernButton _restoreButton;
        private ModernButton _saveLogButton;
        private ComboBox _backupBox;
        private RichTextBox _log;
        /// <summary>
        /// True from the start of a repair or restore until its finally block; every entry point
        /// checks it so only one operation runs at a time.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set only by ResumeRepair; a real run that sees it while still not elevated stops instead
        /// of requesting elevation again.
        /// </summary>
        private bool _resuming;
        /// <summary>
        /// Re-entrancy guard for OnModeChanged while it deselects the other cards.
        /// </summary>
        private bool _modeLock;

        /// <summary>
        /// Raised only after a real run whose result reports zero failures, whatever the follow-up
        /// check finds; dry runs and exceptions never raise it.
        /// </summary>
        public event EventHandler RepairCompleted;

        /// <summary>
        /// BuildUi must run before RefreshBackups, because that method fills _backupBox and sets
        /// _restoreButton, which BuildUi creates.
        /// </summary>
        public RepairPage(IShell shell)
        {
            _shell = shell;
            BackColor = Theme.Background;
            Padding = new Padding(16, 12, 16, 12);
            BuildUi();
            RefreshBackups();
        }

        /// <summary>
        /// Returns GuestFree whenever neither the classic nor the harden card is selected,
        /// including the moment when no card is selected at all.
        /// </summary>
        public RepairMode SelectedMode
        {
            get
            {
                if (_cardClassic.Selected) return RepairMode.AccountClassic;
                if (_cardHarden.Selected) return RepairMode.Harden;
                return RepairMode.GuestFree;
            }
        }

        // -- UI --

        private void BuildUi()
        {
            // Four stacked rows: mode cards (150 px), options (120 px), action bar (46 px), and
            // the log, which takes all remaining height.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            root.Controls.Add(BuildModeCard(), 0, 0);
            root.Controls.Add(BuildOptionsCard(), 0, 1);
            root.Controls.Add(BuildActionBar(), 0, 2);
            root.Controls.Add(BuildLogCard(), 0, 3);

            Controls.Add(root);
        }

        /// <summary>
        /// Builds the heading plus three equal-width mode cards and wires their selection events.
        /// </summary>
        private Control BuildModeCard()
        {
            CardPanel card = UiKit.Card(12);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0, 0, 0, 10);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = new Padding(14, 8, 14, 10),
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Label heading = UiKit.Section("选择修复方案");
            heading.Dock = DockStyle.Fill;
            layout.Controls.Add(heading, 0, 0);

            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.4f));

            _cardGuest = new ModeCard
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                Title = "免密共享",
                Badge = "推荐",
                Description = "启用来宾账户，局域网内任何电脑都能直接打开本机共享，不用输账号密码。适合家庭和小型办公。",
            };
            // The guest card is selected before the handlers below are attached, so OnModeChanged
            // does not run here. All checkboxes start enabled, which matches what
            // ApplyModeOptionState gives for the guest mode.
            _cardGuest.Selected = true;

            _cardClassic = new ModeCard
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                Title = "账号密码共享",
                Description = "保留身份验证，访问共享时要输入本机账户和密码。适合对安全有要求的办公环境。",
            };

            _cardHarden = new ModeCard
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Title = "安全加固",
                Description = "收紧共享入口：禁用来宾、关闭管理共享和 SMB1，访问必须用账号密码。",
            };

            // Each handler passes its own card so OnModeChanged knows which one became selected.
            _cardGuest.SelectedChanged += delegate { OnModeChanged(_cardGuest); };
            _cardClassic.SelectedChanged += delegate { OnModeChanged(_cardClassic); };
            _cardHarden.SelectedChanged += delegate { OnModeChanged(_cardHarden); };

            row.Controls.Add(_cardGuest, 0, 0);
            row.Controls.Add(_cardClassic, 1, 0);
            row.Controls.Add(_cardHarden, 2, 0);

            layout.Controls.Add(row, 0, 1);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Builds the options card: a caption and hint row above a 3x3 grid holding the nine option
        /// checkboxes.
        /// </summary>
        private Control BuildOptionsCard()
        {
            CardPanel card = UiKit.Card(12);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0, 0, 0, 10);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = new Padding(14, 8, 14, 8),
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty };
            Label hint = UiKit.Hint("默认勾选的是最常用的组合；不确定的项目保持默认即可");
            hint.Dock = DockStyle.Fill;
            header.Controls.Add(hint);
            Label caption = UiKit.Section("修复选项");
            caption.Dock = DockStyle.Left;
            caption.Width = 80;
            header.Controls.Add(caption);
            layout.Controls.Add(header, 0, 0);

            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 3,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            // Adds three 33.3% columns and three fixed 24 px rows, one of each per pass.
            for (int i = 0; i < 3; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            }

            // Five options start checked (file, printer, firewall, insecure guest, guest deny) and
            // four start unchecked. This default set serializes to the token
            // "file,printer,firewall,guest,deny".
            _chkFileShare = MakeCheck("修复文件共享", true);
            _chkPrinter = MakeCheck("修复打印机共享", true);
            _chkFirewall = MakeCheck("放行防火墙共享端口", true);
            _chkInsecureGuest = MakeCheck("允许不安全的来宾登录（Win10/11 必选）", true);
            _chkGuestDeny = MakeCheck("解除 Guest 网络登录限制", true);
            _chkSmb1 = MakeCheck("启用 SMB1（兼容老设备，有风险）", false);
            _chkNetworkPrivate = MakeCheck("网络位置设为专用", false);
            _chkAdminShares = MakeCheck("恢复 C$/ADMIN$ 管理共享", false);
            _chkClearGuestPwd = MakeCheck("清空 Guest 密码", false);

            grid.Controls.Add(_chkFileShare, 0, 0);
            grid.Controls.Add(_chkPrinter, 1, 0);
            grid.Controls.Add(_chkFirewall, 2, 0);
            grid.Controls.Add(_chkInsecureGuest, 0, 1);
            grid.Controls.Add(_chkGuestDeny, 1, 1);
            grid.Controls.Add(_chkSmb1, 2, 1);
            grid.Controls.Add(_chkNetworkPrivate, 0, 2);
            grid.Controls.Add(_chkAdminShares, 1, 2);
            grid.Controls.Add(_chkClearGuestPwd, 2, 2);

            layout.Controls.Add(grid, 0, 1);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Shared factory so every option box has the same font, colour, docking and margins; value
        /// is the initial Checked state.
        /// </summary>
        private static CheckBox MakeCheck(string text, bool value)
        {
            return new CheckBox
            {
                Text = text,
                Checked = value,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Height = 22,
                Font = Theme.UiFont(8.8f, FontStyle.Regular),
                ForeColor = Theme.TextSecondary,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.System,
                Margin = new Padding(0, 1, 8, 0),
            };
        }

        /// <summary>
        /// The backup caption, combo, restore and save-log controls sit at fixed left positions.
        /// The dry-run and repair buttons are placed from the right edge by the Resize handler.
        /// </summary>
        private Control BuildActionBar()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 8) };

            Label backupCaption = UiKit.Text("修复前备份：", 8.8f, Theme.TextMuted, FontStyle.Regular);
            backupCaption.SetBounds(4, 12, 78, 22);
            panel.Controls.Add(backupCaption);

            _backupBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Theme.UiFont(8.8f, FontStyle.Regular),
                Bounds = new Rectangle(84, 9, 300, 24),
            };
            panel.Controls.Add(_backupBox);

            // The async methods are started from plain delegates; RestoreAsync and RunRepairAsync
            // catch their own exceptions and reset state in finally.
            _restoreButton = UiKit.Button("还原", ButtonKind.Secondary, 68, delegate { RestoreAsync(); });
            _restoreButton.SetBounds(390, 7, 68, 30);
            panel.Controls.Add(_restoreButton);

            _saveLogButton = UiKit.Button("保存日志", ButtonKind.Secondary, 84, delegate { SaveLog(); });
            _saveLogButton.SetBounds(462, 7, 84, 30);
            _saveLogButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            panel.Controls.Add(_saveLogButton);

            _dryRunButton = UiKit.Button("仅预演", ButtonKind.Secondary, 84, delegate { RunRepairAsync(true); });
            _dryRunButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            panel.Controls.Add(_dryRunButton);

            _repairButton = UiKit.Button("开始修复", ButtonKind.Primary, 104, delegate { RunRepairAsync(false); });
            _repairButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            panel.Controls.Add(_repairButton);

            panel.Resize += delegate
            {
                // Keeps the repair button 4 px from the right edge, with the dry-run button 8 px
                // to its left. For an 800 px wide panel with a 104 px repair button and an 84 px
                // dry-run button, repair lands at x=692 and dry run at x=600.
                _repairButton.Location = new Point(panel.ClientSize.Width - _repairButton.Width - 4, 7);
                _dryRunButton.Location = new Point(_repairButton.Left - _dryRunButton.Width - 8, 7);
            };

            return panel;
        }

        private Control BuildLogCard()
        {
            CardPanel card = UiKit.Card(12);
            card.Dock = DockStyle.Fill;
            card.Margin = Padding.Empty;

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(14, 8, 14, 10),
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Label heading = UiKit.Section("修复日志");
            layout.Controls.Add(heading, 0, 0);

            // The log starts with a usage hint, so it is never empty at first, and SaveLog would
            // write that hint if nothing has run yet.
            _log = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.SurfaceAlt,
                ForeColor = Theme.TextSecondary,
                Font = new Font("Consolas", 8.8f),
                DetectUrls = false,
                WordWrap = false,
                Text = "选择方案后点「开始修复」。执行前会自动备份注册表和服务的当前状态，可用「还原」回退。",
                Margin = Padding.Empty,
            };
            layout.Controls.Add(_log, 0, 1);

            card.Controls.Add(layout);
            return card;
        }

        // -- 方案与选项联动 --

        private void OnModeChanged(ModeCard source)
        {
            // Only a card that has just become selected drives the change; deselection events, and
            // any events raised while the lock is held, return here immediately.
            if (_modeLock || !source.Selected) return;
            _modeLock = true;
            try
            {
                if (source != _cardGuest) _cardGuest.Selected = false;
                if (source != _cardClassic) _cardClassic.Selected = false;
                if (source != _cardHarden) _cardHarden.Selected = false;
            }
            finally { _modeLock = false; }

            // Runs after the lock is released so the enable states reflect the single card left
            // selected.
            ApplyModeOptionState();
        }

        /// <summary>
        /// Enables or disables option boxes by mode. The three guest-related boxes are usable only
        /// in GuestFree. Harden disables file, printer, network-private, admin-share and SMB1 and
        /// clears SMB1; the firewall box stays enabled in every mode. Disabled boxes keep their
        /// Checked value, and CollectOptions still reads them.
        /// </summary>
        private void ApplyModeOptionState()
        {
            RepairMode mode = SelectedMode;
            bool guest = mode == RepairMode.GuestFree;
            bool harden = mode == RepairMode.Harden;

            _chkInsecureGuest.Enabled = guest;
            _chkGuestDeny.Enabled = guest;
            _chkClearGuestPwd.Enabled = guest;

            _chkFileShare.Enabled = !harden;
            _chkPrinter.Enabled = !harden;
            _chkNetworkPrivate.Enabled = !harden;
            _chkAdminShares.Enabled = !harden;
            _chkSmb1.Enabled = !harden;

            // 安全加固下强制关闭 SMB1
            if (harden)
            {
                _chkSmb1.Checked = false;
            }
        }

        // -- 收集参数 --

        private RepairOptions CollectOptions(bool dryRun)
        {
            // Maps checkbox states straight to RepairOptions. SMB1 is also masked by mode here, so
            // a box re-checked by ApplyOptionsToken under Harden still yields EnableSmb1 = false.
            // The spooler restart follows the printer box, and net-use reset is always requested.
            return new RepairOptions
            {
                Mode = SelectedMode,
                DryRun = dryRun,
                FixFileSharing = _chkFileShare.Checked,
                FixPrinterSharing = _chkPrinter.Checked,
                ConfigureFirewall = _chkFirewall.Checked,
                AllowInsecureGuest = _chkInsecureGuest.Checked,
                EnableSmb1 = _chkSmb1.Checked && SelectedMode != RepairMode.Harden,
                SetNetworkPrivate = _chkNetworkPrivate.Checked,
                RemoveGuestNetworkDeny = _chkGuestDeny.Checked,
                EnableAdminShares = _chkAdminShares.Checked,
                ClearGuestPassword = _chkClearGuestPwd.Checked,
                RestartSpooler = _chkPrinter.Checked,
                ResetNetUse = true,
            };
        }

        /// <summary>
        /// Serializes checked boxes as fixed names in fixed grid order, joined by commas; no
        /// checked boxes gives an empty string. It records the raw box states, not the
        /// mode-adjusted values in CollectOptions.
        /// </summary>
        private string BuildOptionsToken()
        {
            List<string> flags = new List<string>();
            if (_chkFileShare.Checked) flags.Add("file");
            if (_chkPrinter.Checked) flags.Add("printer");
            if (_chkFirewall.Checked) flags.Add("firewall");
            if (_chkInsecureGuest.Checked) flags.Add("guest");
            if (_chkGuestDeny.Checked) flags.Add("deny");
            if (_chkSmb1.Checked) flags.Add("smb1");
            if (_chkNetworkPrivate.Checked) flags.Add("netpriv");
            if (_chkAdminShares.Checked) flags.Add("admin");
            if (_chkClearGuestPwd.Checked) flags.Add("clearpwd");
            return string.Join(",", flags.ToArray());
        }

        /// <summary>
        /// Inverse of BuildOptionsToken. Every box is assigned, so a null or empty token clears all
        /// nine. Names are trimmed and compared case-insensitively, and unknown or repeated names
        /// have no extra effect. For example " File ,smb1" checks only file and SMB1.
        /// </summary>
        private void ApplyOptionsToken(string token)
        {
            List<string> flags = new List<string>();
            if (!string.IsNullOrEmpty(token))
            {
                foreach (string piece in token.Split(','))
                {
                    string flag = piece.Trim();
                    if (flag.Length > 0) flags.Add(flag);
                }
            }

            Func<string, bool> on = delegate(string flag) { return flags.Exists(delegate(string f) { return string.Equals(f, flag, StringComparison.OrdinalIgnoreCase); }); };

            _chkFileShare.Checked = on("file");
            _chkPrinter.Checked = on("printer");
            _chkFirewall.Checked = on("firewall");
            _chkInsecureGuest.Checked = on("guest");
            _chkGuestDeny.Checked = on("deny");
            _chkSmb1.Checked = on("smb1");
            _chkNetworkPrivate.Checked = on("netpriv");
            _chkAdminShares.Checked = on("admin");
            _chkClearGuestPwd.Checked = on("clearpwd");
        }

        /// <summary>
        /// Setting Selected lets OnModeChanged deselect the other cards. ApplyModeOptionState is
        /// still called directly so the enable states are set even when the card was already
        /// selected and no change event fires. Unrecognized modes fall back to the guest card.
        /// </summary>
        private void SelectMode(RepairMode mode)
        {
            switch (mode)
            {
                case RepairMode.AccountClassic: _cardClassic.Selected = true; break;
                case RepairMode.Harden: _cardHarden.Selected = true; break;
                default: _cardGuest.Selected = true; break;
            }
            ApplyModeOptionState();
        }

        /// <summary>
        /// 提权重启后被调用：用重启参数复原界面上的方案和选项，然后不再确认、直接继续修复。
        /// </summary>
        public void ResumeRepair(string modeToken, string optionsToken)
        {
            // Mode is applied before options because Harden clears SMB1; applying the token
            // afterwards restores exactly the boxes that were sent.
            try
            {
                AppLog.Write("收到提权恢复请求：mode=" + modeToken + " opts=" + (optionsToken ?? string.Empty));
                SelectMode(RepairOptions.ParseModeToken(modeToken));
                ApplyOptionsToken(optionsToken);
                _resuming = true;
                // RunRepairAsync is started without await. As an async method it reports its own
                // exceptions through its task, so this catch covers the log, mode and option
                // steps.
                RunRepairAsync(false, true);
            }
            catch (Exception ex)
            {
                // 万一主窗体在它自己的 try/catch 之外调用本方法，异常也不能再把进程带走
                AppLog.Write("恢复修复失败: " + ex);
                Dialogs.Info(FindForm(), "未能自动继续修复：" + ex.Message + "\n\n请在当前界面重新点一次「开始修复」。", "提示");
            }
        }

        /// <summary>
        /// 以当前选中的方案自动开始一次修复。
        /// </summary>
        public void StartDefaultRepair()
        {
            // Goes through the normal confirmation and elevation path, since skipConfirm is left
            // false.
            if (_running) return;
            RunRepairAsync(false);
        }

        // -- 执行 --

        private async Task RunRepairAsync(bool forceDryRun, bool skipConfirm = false)
        {
            // Order matters: collect options, confirm, check permissions, request elevation, and
            // only then mark the page running. Dry runs skip the confirmation and every permission
            // step.
            if (_running) return;

            RepairOptions options = CollectOptions(forceDryRun);

            if (!options.DryRun && !skipConfirm)
            {
                string detail = "即将以「" + options.ModeText + "」方式修复本机共享设置。\n\n" +
                                "· 修改前会自动备份注册表和服务的当前状态\n" +
                                "· 备份可在「还原」里一键回退\n" +
                                "· 改完立即生效，不需要重启电脑\n\n" +
                                "确定继续吗？";
                if (!Dialogs.Confirm(FindForm(), detail, "开始修复")) return;
            }

            if (!options.DryRun)
            {
                // 提权重启后仍没拿到管理员令牌：不再重复申请提权，直接说明原因。
                if (_resuming && !Native.IsAdministrator)
                {
                    // Clears the resume flag so a later manual click takes the normal elevation
                    // path.
                    _resuming = false;
                    AppLog.Write("自动继续修复失败：仍然没有管理员权限，未做任何修改。解析结果：方案=" + options.ModeText + "，选项=" + BuildOptionsToken());
                    ShowPermissionProblem("自动继续修复失败");
                    return;
                }

                // 当前账户不在 Administrators 组：申请提权也没用，必须明确拦下来而不是逐项报错。
                if (!Native.IsAdministrator && !Native.IsInAdministratorsGroup)
                {
                    AppLog.Write("修复被拒：当前账户不在 Administrators 组");
                    ShowPermissionProblem("无法修复");
                    return;
                }

                // 提权重启会丢失窗体状态，把用户选的方案塞进重启参数里。
                string resumeArgs = RepairOptions.BuildResumeArguments(options.Mode, BuildOptionsToken());
                // When EnsureElevated returns false, the method returns before touching _running,
                // the buttons or the log.
                if (!_shell.EnsureElevated("修复共享设置", resumeArgs)) return;
            }

            // State changes start only after every early return above, and the finally block
            // undoes them.
            _running = true;
            SetButtonsEnabled(false);
            _log.Clear();

            AppLog.Write("开始修复：方案=" + options.ModeText + "，选项=" + BuildOptionsToken() + (options.DryRun ? "（预演）" : string.Empty));

            _shell.SetBusy(true, options.DryRun ? "正在预演修复动作…" : "正在修复本机共享设置…");
            RichTextLogSink mirror = new RichTextLogSink(_log);

            try
            {
                // The engine runs on a thread-pool thread. Its progress callback marshals to the
                // UI thread with BeginInvoke and skips that once the page is disposed.
                RepairResult result = await Task.Run(delegate
                {
                    return RepairEngine.Run(options, delegate(int index, int total, string message)
                    {
                        if (IsDisposed) return;
                        BeginInvoke(new Action(delegate { _shell.SetProgress(index, total, message); }));
                    }, mirror);
                });

                _shell.SetStatus("修复完成，正在复检…");

                // 修复之后立刻复检：用户否则还得手动再跑一次「状态检查」来判断是否真的修通
                int remaining = -1;
                if (!options.DryRun && result.Success)
                {
                    remaining = await VerifyAfterRepairAsync(mirror);
                }

                // Status choice: a dry run reports the Changed count. A successful run reports all
                // passed when remaining is 0, otherwise the remaining count. An unsuccessful run
                // reports the Failed count.
                _shell.SetStatus(options.DryRun
                    ? "预演完成，共 " + result.Changed + " 项动作"
                    : (result.Success
                        ? (remaining == 0 ? "修复完成，关键项全部通过，已生效" : "修复完成，仍有 " + remaining + " 项异常")
                        : "修复完成，但有 " + result.Failed + " 项未成功"));

                // Re-reads the backup list after every real run, so the combo matches what
                // BackupStore lists afterwards.
                if (!options.DryRun) RefreshBackups();

                if (!options.DryRun && result.Failed == 0)
                {
                    EventHandler handler = RepairCompleted;
                    if (handler != null) handler(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("修复异常: " + ex);
                mirror.Write(LogLevel.Error, "修复过程出错：" + ex.Message);
                _shell.SetStatus("修复失败：" + ex.Message);
            }
            finally
            {
                // Always reached, so a thrown engine error still re-enables the buttons and clears
                // the busy state.
                _running = false;
                SetButtonsEnabled(true);
                _shell.SetBusy(false, null);
            }
        }

        /// <summary>最近一次修复后复检得到的报告。</summary>
        public CheckReport LastReport { get; private set; }

        /// <summary>
        /// 修复后把体检又跑一遍，告诉用户「是不是真的修通了」。
        /// </summary>
        private async Task<int> VerifyAfterRepairAsync(LogSink mirror)
        {
            try
            {
                // Runs the full Diagnostics pass off the UI thread and returns its FailCount, or
                // -1 if anything throws.
                CheckReport report = await Task.Run(delegate { return Diagnostics.Run(null); });
                LastReport = report;

                mirror.Write(LogLevel.Head, "修复后复检");
                mirror.Write(LogLevel.Info, "正常 " + report.OkCount + " · 提醒 " + report.WarnCount + " · 异常 " + report.FailCount);

                // 剩余的异常原样说出来，用户才知道是自己没点对，还是另有原因
                foreach (CheckItem check in report.Items)
                {
                    // Lists every failing item with its name and current value so the user can see
                    // what is still wrong.
                    if (check.Outcome == CheckOutcome.Fail)
                    {
                        mirror.Write(LogLevel.Error, "仍异常：" + check.Name + " — " + check.Current);
                    }
                }

                if (report.FailCount == 0)
                {
                    mirror.Write(LogLevel.Success, "关键项已全部通过，现在就可以让对方用 \\\\" + Environment.MachineName + " 或本机 IP 试一下，不需要重启。");
                }

                return report.FailCount;
            }
            catch (Exception ex)
            {
                mirror.Write(LogLevel.Warn, "复检失败：" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Writes a two-case explanation, depending on whether the account is in the Administrators
        /// group, and colours it red. start is 0 because the log was just cleared.
        /// </summary>
        private void ShowPermissionProblem(string title)
        {
            // 先说清根因：当前账户在 Administrators 组却没拿到提权令牌，还是根本不在组里。
            bool inAdminGroup = Native.IsInAdministratorsGroup;

            _log.Clear();
            int start = _log.TextLength;
            _log.AppendText(title + "：当前进程没有管理员权限，未做任何修改。" + Environment.NewLine);

            if (inAdminGroup)
            {
                _log.AppendText("账户「" + Environment.UserName + "」在管理员组里，但本次没拿到提权令牌（UAC 被拒绝或拦截）。" + Environment.NewLine);
                _log.AppendText("关闭程序后右键 EXE →「以管理员身份运行」，再点一次「开始修复」即可。" + Environment.NewLine);
            }
            else
            {
                _log.AppendText("账户「" + Environment.UserName + "」不在 Administrators 组，无法修改共享设置。" + Environment.NewLine);
                _log.AppendText("请用管理员账户登录，或让管理员在这台机器上执行一次修复。" + Environment.NewLine);
            }
            // Selects the whole new text to colour it, then collapses the selection to the end so
            // the log is left with no highlight.
            _log.Select(start, _log.TextLength - start);
            _log.SelectionColor = Theme.Danger;
            _log.SelectionStart = _log.TextLength;
            _log.SelectionLength = 0;
            _shell.SetStatus(title + "：缺少管理员权限");
        }

        /// <summary>
        /// Covers only the three action buttons and the mode cards; the save-log button, backup
        /// combo and option checkboxes keep their current state.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            _repairButton.Enabled = enabled;
            _dryRunButton.Enabled = enabled;
            _restoreButton.Enabled = enabled;
            _cardGuest.Enabled = enabled;
            _cardClassic.Enabled = enabled;
            _cardHarden.Enabled = enabled;
        }

        // -- 备份 --

        /// <summary>下拉项：显示备份名，项数放在尾巴上。</summary>
        private sealed class BackupItem
        {
            public BackupItem(BackupFile file)
            {
                File = file;
            }

            public BackupFile File { get; }

            public override string ToString()
            {
                return File.Caption + "   (" + File.Values.Count + " 项)";
            }
        }

        /// <summary>
        /// When no backups exist, a plain string placeholder is added so index 0 always exists for
        /// SelectedIndex. RestoreAsync's "as BackupItem" cast turns that placeholder into null.
        /// SetButtonsEnabled(true) later re-enables restore regardless of this count, and
        /// RestoreAsync handles the placeholder with its own message.
        /// </summary>
        public void RefreshBackups()
        {
            List<BackupFile> files = BackupStore.List();
            _backupBox.BeginUpdate();
            _backupBox.Items.Clear();
            foreach (BackupFile file in files)
            {
                _backupBox.Items.Add(new BackupItem(file));
            }
            if (files.Count == 0) _backupBox.Items.Add("（暂无备份 · 每次修复前会自动生成）");
            _backupBox.EndUpdate();
            _backupBox.SelectedIndex = 0;

            _restoreButton.Enabled = files.Count > 0;
        }

        /// <summary>
        /// Unlike repair, elevation is requested before the confirmation and with no resume
        /// arguments, so nothing is carried across an elevation restart here.
        /// </summary>
        private async Task RestoreAsync()
        {
            if (_running) return;
            BackupItem entry = _backupBox.SelectedItem as BackupItem;
            if (entry == null)
            {
                Dialogs.Info(FindForm(), "没有可用的备份。备份会在每次修复前自动创建。", "提示");
                return;
            }

            if (!_shell.EnsureElevated("还原共享设置", null)) return;

            string detail = "将把本机共享设置还原到：\n\n" + entry.File.Caption + "\n" + entry.File.Summary + "\n\n还原后会重启共享服务。确定继续吗？";
            if (!Dialogs.Confirm(FindForm(), detail, "还原备份")) return;

            _running = true;
            SetButtonsEnabled(false);
            _log.Clear();
            _shell.SetBusy(true, "正在还原…");
            RichTextLogSink mirror = new RichTextLogSink(_log);

            try
            {
                // BackupStore.Restore returns true only when every item succeeded, and that picks
                // the status text. The backup list is not refreshed and RepairCompleted is not
                // raised.
                bool allOk = await Task.Run(delegate { return BackupStore.Restore(entry.File, mirror); });
                _shell.SetStatus(allOk ? "还原完成" : "还原完成，但部分项目未成功");
            }
            catch (Exception ex)
            {
                mirror.Write(LogLevel.Error, "还原失败：" + ex.Message);
                _shell.SetStatus("还原失败");
            }
            finally
            {
                _running = false;
                SetButtonsEnabled(true);
                _shell.SetBusy(false, null);
            }
        }

        /// <summary>
        /// Saves the visible log text as UTF-8 without a byte-order mark. The default file name
        /// uses the local time in yyyyMMdd-HHmmss form. Cancelling the dialog does nothing, and
        /// write errors are shown in a dialog instead of being thrown.
        /// </summary>
        private void SaveLog()
        {
            if (string.IsNullOrEmpty(_log.Text))
            {
                Dialogs.Info(FindForm(), "日志还是空的。", "提示");
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "文本文件 (*.txt)|*.txt";
                dialog.FileName = "共享修复日志-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    File.WriteAllText(dialog.FileName, _log.Text, new UTF8Encoding(false));
                    _shell.SetStatus("日志已保存：" + dialog.FileName);
                }
                catch (Exception ex)
                {
                    Dialogs.Info(FindForm(), "保存失败：" + ex.Message, "提示");
                }
            }
        }
    }
}
