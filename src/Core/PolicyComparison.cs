/*
 * Records how policy values compared with the registry: totals, plus named lists of mismatched
 * entries and of entries the registry lacks.
 */
using System.Collections.Generic;

namespace ShareFix.Core
{
    internal sealed class PolicyComparison
    {
        public bool Exported { get; set; }
        public int PolicyValueCount { get; set; }
        public int Compared { get; set; }
        public List<string> Mismatches { get; set; } = new List<string>();
        public List<string> MissingInRegistry { get; set; } = new List<string>();
    }
}
