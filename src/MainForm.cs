using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ShareFix.Controls;
using ShareFix.Core;
using ShareFix.Pages;

namespace ShareFix
{
    /// <summary>主窗口：标题栏、页面导航、状态栏；各页面通过 IShell 使用它。</summary>
    internal sealed class MainForm : Form, IShell
    {
        private readonly Panel _content;
        private readonly Label _status;
        private readonly ProgressBar _progress;
        private readonly List<ModernButton> _navButtons = new List<ModernButton>();
        private readonly List<Control> _pages = new List<Control>();

        public CheckPage CheckPage { get; }
        public RepairPage RepairPage { get; }
        public SharePage SharePage { get; }
        public ToolboxPage ToolboxPage { get; }

        public MainForm()
        {
            Text = "局域网共享修复工具 Ver 1.0";
            Font = Theme.UiFont(9f);
            BackColor = Theme.Background;
            ClientSize = new Size(1040, 700);
            MinimumSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterScreen;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Card };
            var badge = new LogoBadge { Location = new Point(16, 14) };
            header.Controls.Add(badge);
            Label title = UiKit.Text("局域网共享修复工具", 12f, Theme.Text, FontStyle.Bold);
            title.SetBounds(54, 12, 220, 34);
            header.Controls.Add(title);

            var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Theme.Card };
            _status = UiKit.Text("就绪", 8.8f, Theme.TextSecondary, FontStyle.Regular);
            _status.Dock = DockStyle.Fill;
            _status.Padding = new Padding(12, 0, 0, 0);
            _progress = new ProgressBar { Dock = DockStyle.Right, Width = 220, Visible = false };
            statusBar.Controls.Add(_status);
            statusBar.Controls.Add(_progress);

            _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };

            CheckPage = new CheckPage(this);
            RepairPage = new RepairPage(this);
            SharePage = new SharePage(this);
            ToolboxPage = new ToolboxPage(this);
            AddPage(header, "状态检查", CheckPage);
            AddPage(header, "一键修复", RepairPage);
            AddPage(header, "共享管理", SharePage);
            AddPage(header, "工具箱", ToolboxPage);

            CheckPage.RepairRequested += delegate
            {
                ShowPage(RepairPage);
                RepairPage.StartDefaultRepair();
            };
            RepairPage.RepairCompleted += delegate { CheckPage.ShowReport(RepairPage.LastReport); };

            Controls.Add(_content);
            Controls.Add(statusBar);
            Controls.Add(header);
            ShowPage(CheckPage);
        }

        private void AddPage(Panel header, string caption, Control page)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            _content.Controls.Add(page);
            _pages.Add(page);
            ModernButton button = UiKit.Button(caption, ButtonKind.Secondary, 96, delegate { ShowPage(page); });
            button.SetBounds(300 + _navButtons.Count * 104, 11, 96, 36);
            header.Controls.Add(button);
            _navButtons.Add(button);
        }

        public void ShowPage(Control page)
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                _pages[i].Visible = _pages[i] == page;
                _navButtons[i].Kind = _pages[i] == page ? ButtonKind.Primary : ButtonKind.Secondary;
                _navButtons[i].Invalidate();
            }
            if (page == SharePage) SharePage.RefreshAll();
        }

        /// <summary>提权重启后继续修复（--resume:repair）。</summary>
        public void ResumeRepair(string modeToken, string optionsToken)
        {
            ShowPage(RepairPage);
            RepairPage.ResumeRepair(modeToken, optionsToken);
        }

        public bool EnsureElevated(string action, string resumeArguments = null)
        {
            if (Native.IsAdministrator) return true;
            if (!Dialogs.Confirm(this, "「" + action + "」需要管理员权限。\n\n是否以管理员身份重新启动本程序？", "需要管理员权限")) return false;
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, resumeArguments ?? string.Empty)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("以管理员身份重启失败: " + ex.Message);
                return false;
            }
            Close();
            return false;
        }

        public void SetBusy(bool busy, string message)
        {
            UseWaitCursor = busy;
            _progress.Visible = busy;
            _progress.Style = ProgressBarStyle.Marquee;
            if (message != null) _status.Text = message;
        }

        public void SetStatus(string text)
        {
            _status.Text = text ?? string.Empty;
        }

        public void SetProgress(int index, int total, string message)
        {
            _progress.Visible = true;
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Maximum = Math.Max(1, total);
            _progress.Value = Math.Max(0, Math.Min(index, _progress.Maximum));
            _status.Text = "(" + index + "/" + total + ") " + message;
        }
    }
}
