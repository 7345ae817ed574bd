using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ShareFix.Core;
using Xunit;

namespace ShareFix.Tests
{
    /// <summary>The start: the main window and its pages, resume after elevation, the self-test switch.</summary>
    public class StartTests : OnFreshMachine
    {
        [Fact]
        public void MainWindowShowsFourPagesAndResumeRunsTheRepairWithTheGivenModeAndOptions()
        {
            // The resume arguments hold no spaces inside a token, so splitting on spaces gives
            // them as the command line would.
            MainForm form = Program.CreateMainForm(RepairOptions.BuildResumeArguments(RepairMode.AccountClassic, "file,firewall,admin").Split(' '));
            bool completed = false;
            form.RepairPage.RepairCompleted += delegate { completed = true; };
            try
            {
                form.Show();
                // DoEvents pumps the form's messages so the resumed repair and its completion
                // event can proceed. After 90 seconds the assert below fails.
                for (Stopwatch clock = Stopwatch.StartNew(); !completed && clock.Elapsed < TimeSpan.FromSeconds(90);) Application.DoEvents();

                Assert.True(completed);
                Assert.Equal(RepairMode.AccountClassic, form.RepairPage.SelectedMode);
                Assert.True(form.RepairPage.Visible);
                CheckBox[] boxes = Descendants(form.RepairPage).OfType<CheckBox>().ToArray();
                // Only the boxes named by the option tokens are checked, in page order.
                Assert.Equal(new[] { "修复文件共享", "放行防火墙共享端口", "恢复 C$/ADMIN$ 管理共享" }, boxes.Where(b => b.Checked).Select(b => b.Text).ToArray());
                Assert.Equal(0, Reg.ReadInt(Reg.Lsa, "forceguest"));
                // After RepairCompleted the check page shows the repair's re-check.
                Assert.Equal(form.RepairPage.LastReport.Items.Count, Descendants(form.CheckPage).OfType<ListView>().Single().Items.Count);

                foreach (Control page in new Control[] { form.CheckPage, form.SharePage, form.ToolboxPage })
                {
                    form.ShowPage(page);
                    Application.DoEvents();
                    Assert.True(page.Visible);
                }
                Assert.Contains(Descendants(form.SharePage).OfType<ListView>().First().Items.Cast<ListViewItem>(), item => item.Text == "IPC$");
                Assert.Equal(14, Descendants(form.ToolboxPage).OfType<Controls.ToolCard>().Count());

                // Tab from one page button to the next shows the focus rectangle on the one it reaches.
                Controls.ModernButton first = Descendants(form).OfType<Controls.ModernButton>().First(b => b.Text == "状态检查");
                first.Focus();
                // 0x0100 is WM_KEYDOWN. The message is built by hand so that no real keyboard is
                // needed.
                Message tab = Message.Create(first.Handle, 0x0100, (IntPtr)Keys.Tab, IntPtr.Zero);
                // True means the button handled Tab and moved the focus.
                Assert.True(first.PreProcessMessage(ref tab));
                Controls.ModernButton next = Descendants(form).OfType<Controls.ModernButton>().Single(b => b.Focused);
                using (var bitmap = new Bitmap(next.Width, next.Height))
                {
                    next.DrawToBitmap(bitmap, new Rectangle(Point.Empty, next.Size));
                    // The focus rectangle shows as some pixel in row 5 that differs from row 8, at
                    // least 8 px from either edge. A plain button has equal rows there.
                    Assert.Contains(Enumerable.Range(8, next.Width - 16), x => bitmap.GetPixel(x, 5) != bitmap.GetPixel(x, 8));
                }
                // The inner text box sits 12 px in from the rounded border.
                using (var box = new Controls.RoundedTextBox()) Assert.Equal(12, box.InnerTextBox.Left);
            }
            finally
            {
                // Closed and disposed even when an assert fails, so no window is left for the next
                // test.
                form.Close();
                form.Dispose();
            }
        }

        [Fact]
        public void SelfTestSwitchWritesItsReportWithoutAWindow()
        {
            string report = Path.Combine(NewFolder(), "selftest.txt");
            // The --out switch is quoted, since the folder path may hold spaces.
            RunProgram("--selftest \"--out:" + report + "\"");
            string text = File.ReadAllText(report);
            Assert.Contains("--- 预演：安全加固 ---", text);
            // TrimEnd drops the trailing line break after the last line.
            Assert.EndsWith("SELFTEST OK", text.TrimEnd());
        }

        [Fact]
        public void ModeTokensRoundTripAndUnknownTokensMeanGuestFree()
        {
            foreach (RepairMode mode in Enum.GetValues(typeof(RepairMode)))
                Assert.Equal(mode, RepairOptions.ParseModeToken(RepairOptions.ModeToken(mode)));
            // Tokens are read ignoring case.
            Assert.Equal(RepairMode.AccountClassic, RepairOptions.ParseModeToken("CLASSIC"));
            Assert.Equal(RepairMode.GuestFree, RepairOptions.ParseModeToken(null));
            // Any unknown token means guest-free.
            Assert.Equal(RepairMode.GuestFree, RepairOptions.ParseModeToken("safe"));
            // Null options give an empty "--opts:", not a missing switch.
            Assert.Equal("--resume:repair --mode:harden --opts:", RepairOptions.BuildResumeArguments(RepairMode.Harden, null));
        }

        [Fact]
        public void PlanFollowsTheModeAndTheOptions()
        {
            var guest = RepairEngine.BuildPlan(new RepairOptions { Mode = RepairMode.GuestFree });
            var classic = RepairEngine.BuildPlan(new RepairOptions { Mode = RepairMode.AccountClassic });
            var harden = RepairEngine.BuildPlan(new RepairOptions { Mode = RepairMode.Harden, FixFileSharing = false, ConfigureFirewall = false });
            var foldersOff = RepairEngine.BuildPlan(new RepairOptions { Mode = RepairMode.GuestFree, FixFileSharing = false, FixPrinterSharing = false });

            Func<System.Collections.Generic.List<RepairStep>, string, int?> value = (plan, name) =>
                plan.Where(s => s.Kind == StepKind.Registry && s.Name == name).Select(s => (int?)s.IntValue).FirstOrDefault();
            Assert.Equal(1, value(guest, "forceguest"));
            Assert.Equal(0, value(classic, "forceguest"));
            Assert.Equal(1, value(harden, "restrictanonymous"));
            Assert.Contains(guest, s => s.Note == "启用 Guest");
            Assert.DoesNotContain(classic, s => s.Note == "启用 Guest");
            Assert.Contains(harden, s => s.Note == "禁用 Guest 来宾账户");
            Assert.Contains(guest, s => s.ServiceName == "NetBT" && s.ServiceStart == "system" && !s.StartService);
            // Hardening keeps its firewall rules and policy sync whatever the options say.
            Assert.Equal(9, harden.Count(s => s.Kind == StepKind.FirewallRule));
            Assert.Contains(harden, s => s.Note == "同步本地安全策略库");
            // With folder and printer sharing both off, no registry, firewall or Spooler step is
            // left.
            Assert.DoesNotContain(foldersOff, s => s.Kind == StepKind.Registry || s.Kind == StepKind.FirewallRule);
            Assert.DoesNotContain(foldersOff, s => s.ServiceName == "Spooler");
            // Null options give an empty plan, not an exception.
            Assert.Empty(RepairEngine.BuildPlan(null));
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control root)
        {
            // Depth first, with each control before its children.
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }
    }
}
