using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShareFix.Controls;
using ShareFix.Core;

namespace ShareFix.Pages
{
    /// <summary>
    /// 状态检查：跑一遍 Diagnostics，逐项列出结果；「一键修复」交给修复页。
    /// </summary>
    internal sealed class CheckPage : UserControl
    {
        private readonly IShell _shell;
        private ModernButton _checkButton;
        private ModernButton _repairButton;
        private Label _summary;
        private ListView _list;

        /// <summary>Raised by 一键修复; the main window opens the repair page and starts it.</summary>
        public event EventHandler RepairRequested;

        public CheckPage(IShell shell)
        {
            _shell = shell;
            BackColor = Theme.Background;
            Padding = new Padding(16, 12, 16, 12);
            BuildUi();
        }

        private void BuildUi()
        {
            CardPanel card = UiKit.Card(12);
            card.Dock = DockStyle.Fill;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14, 8, 14, 10),
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            Label title = UiKit.Section("共享状态检查");
            title.SetBounds(0, 4, 200, 26);
            header.Controls.Add(title);
            _checkButton = UiKit.Button("开始检查", ButtonKind.Primary, 104, delegate { RunCheckAsync(); });
            _checkButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(_checkButton);
            _repairButton = UiKit.Button("一键修复", ButtonKind.Secondary, 104, delegate
            {
                EventHandler handler = RepairRequested;
                if (handler != null) handler(this, EventArgs.Empty);
            });
            _repairButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(_repairButton);
            header.Resize += delegate
            {
                _repairButton.Location = new Point(header.ClientSize.Width - _repairButton.Width - 4, 2);
                _checkButton.Location = new Point(_repairButton.Left - _checkButton.Width - 8, 2);
            };
            layout.Controls.Add(header, 0, 0);

            _summary = UiKit.Hint("点「开始检查」，逐项检查本机文件共享和打印机共享的设置。");
            _summary.Dock = DockStyle.Fill;
            layout.Controls.Add(_summary, 0, 1);

            _list = new ListView { Dock = DockStyle.Fill, Margin = Padding.Empty };
            UiKit.ApplyListView(_list);
            _list.Columns.Add("状态", 56);
            _list.Columns.Add("分类", 90);
            _list.Columns.Add("项目", 150);
            _list.Columns.Add("当前", 180);
            _list.Columns.Add("建议", 360);
            _list.Columns.Add("修复提示", 130);
            layout.Controls.Add(_list, 0, 2);

            card.Controls.Add(layout);
            Controls.Add(card);
        }

        public async Task RunCheckAsync()
        {
            _checkButton.Enabled = false;
            _shell.SetBusy(true, "正在检查…");
            try
            {
                CheckReport report = await Task.Run(delegate
                {
                    return Diagnostics.Run(delegate(CheckProgress p)
                    {
                        if (IsDisposed) return;
                        BeginInvoke(new Action(delegate { _shell.SetProgress(p.Index, p.Total, p.Message); }));
                    });
                });
                ShowReport(report);
                _shell.SetStatus(report.OverallText);
            }
            catch (Exception ex)
            {
                AppLog.Write("检查异常: " + ex);
                _shell.SetStatus("检查失败：" + ex.Message);
            }
            finally
            {
                _checkButton.Enabled = true;
                _shell.SetBusy(false, null);
            }
        }

        public void ShowReport(CheckReport report)
        {
            if (report == null) return;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (CheckItem check in report.Items)
            {
                var item = new ListViewItem(new[] { check.OutcomeText, check.Category, check.Name, check.Current, check.Advice, check.FixHint });
                switch (check.Outcome)
                {
                    case CheckOutcome.Ok: item.ForeColor = Theme.Success; break;
                    case CheckOutcome.Warning: item.ForeColor = Theme.WarningText; break;
                    case CheckOutcome.Fail: item.ForeColor = Theme.Danger; break;
                    default: item.ForeColor = Theme.TextMuted; break;
                }
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            _summary.Text = report.OverallText + "（正常 " + report.OkCount + " · 提醒 " + report.WarnCount
                + " · 异常 " + report.FailCount + " · 信息 " + report.InfoCount + "，" + report.Time.ToString("HH:mm:ss") + "）";
            _summary.ForeColor = report.FailCount > 0 ? Theme.Danger : (report.WarnCount > 0 ? Theme.WarningText : Theme.Success);
        }
    }
}
