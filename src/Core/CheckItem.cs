/*
 * CheckItem is one row of a check result with an outcome and text for display. CheckReport
 * collects the rows, counts them by outcome, and reduces them to a single summary sentence.
 * CheckProgress carries the current step message and its position out of the total while a check
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShareFix.Core
{
    // 体检结果的一行：修了什么 / 还剩什么问题。
    internal sealed class CheckItem
    {
        /// <summary>
        /// The string properties default to empty rather than null, so consumers can concatenate or
        /// display them without null checks.
        /// </summary>
        public string Category { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public CheckOutcome Outcome { get; set; }
        public string Current { get; set; } = string.Empty;
        public string Advice { get; set; } = string.Empty;

        // 修复提示。
        public string FixHint { get; set; } = string.Empty;

        public string OutcomeText
        {
            get
            {
                switch (Outcome)
                {
                    case CheckOutcome.Ok: return "正常";
                    case CheckOutcome.Warning: return "提醒";
                    case CheckOutcome.Fail: return "异常";
                    // Info, and any other unlisted outcome value, gets the neutral label.
                    default: return "信息";
                }
            }
        }
    }

    internal sealed class CheckReport
    {
        /// <summary>
        /// Set to local time when the report object is created, not when its items are filled in.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Now;
        public MachineInfo Machine { get; set; }
        public List<CheckItem> Items { get; set; } = new List<CheckItem>();

        /// <summary>
        /// Each count rescans Items on every access, so it always reflects the list's current
        /// contents.
        /// </summary>
        public int OkCount { get { return Items.Count(item => item.Outcome == CheckOutcome.Ok); } }
        public int WarnCount { get { return Items.Count(item => item.Outcome == CheckOutcome.Warning); } }
        public int FailCount { get { return Items.Count(item => item.Outcome == CheckOutcome.Fail); } }
        public int InfoCount { get { return Items.Count(item => item.Outcome == CheckOutcome.Info); } }

        // 体检要回答的只有一个问题：这台机器现在能不能被别人访问到。
        public string OverallText
        {
            get
            {
                // Failures take priority over warnings. With 2 fails and 3 warnings, only the 2
                // fails are mentioned.
                if (FailCount > 0) return "发现 " + FailCount + " 项会导致共享失败的问题";
                if (WarnCount > 0) return "共享基本可用，有 " + WarnCount + " 项建议优化";
                return "未发现影响共享的问题";
            }
        }

        public IEnumerable<CheckItem> ProblemItems
        {
            // Ok and Info items are excluded. The filter is lazy, so it reflects Items as they are
            // when enumerated.
            get { return Items.Where(item => item.Outcome == CheckOutcome.Fail || item.Outcome == CheckOutcome.Warning); }
        }
    }

    // 体检过程中交给界面的进度信息：哪一项、做到几分之几。
    // 不带进度的体检会卡在那儿几秒钟，看起来像死了。
    internal sealed class CheckProgress
    {
        public string Message { get; set; } = string.Empty;
        public int Index { get; set; }
        public int Total { get; set; }
    }
}
