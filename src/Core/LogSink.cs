/*
 * Defines the logging types. LogEntry is one timestamped, levelled line. LogSink funnels six
 * level-named helpers into a single abstract Write and provides a shared sink that discards
 * everything. CollectingLog stores entries under a lock, so several threads can write to it. It
 * can forward each write to a mirror sink and later render all entries as plain text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ShareFix.Core {
    /// <summary>一条日志记录。</summary>
    internal sealed class LogEntry {
        public LogLevel Level { get; set; }
        /// <summary>
        /// The creation-time default is overwritten by CollectingLog.Write, which sets Time
        /// explicitly.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Now;
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>诊断日志的接收端。</summary>
    internal abstract class LogSink {
        /// <summary>
        /// The only method a subclass must supply; Head through Error all route here with their
        /// level.
        /// </summary>
        public abstract void Write(LogLevel level, string text);

        public void Head(string text) { Write(LogLevel.Head, text); }
        public void Info(string text) { Write(LogLevel.Info, text); }
        public void Change(string text) { Write(LogLevel.Change, text); }
        public void Success(string text) { Write(LogLevel.Success, text); }
        public void Warn(string text) { Write(LogLevel.Warn, text); }
        public void Error(string text) { Write(LogLevel.Error, text); }

        /// <summary>丢弃一切输出的日志。</summary>
        public static readonly LogSink Null = new NullLog();

        private sealed class NullLog : LogSink {
            public override void Write(LogLevel level, string text) { }
        }
    }

    /// <summary>攒在内存里的日志，跑完一次性读走。</summary>
    internal sealed class CollectingLog : LogSink {
        private readonly List<LogEntry> _entries = new List<LogEntry>();
        /// <summary>
        /// Guards _entries. Every read and write of the list goes through this lock.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>可选的二级接收端，比如界面那份。</summary>
        public LogSink Mirror { get; set; }

        public IReadOnlyList<LogEntry> Entries {
            // Returns a copy, so callers can enumerate it while other threads keep writing.
            get { lock (_sync) return _entries.ToArray(); }
        }

        public int Count {
            get { lock (_sync) return _entries.Count; }
        }

        public int ErrorCount {
            get {
                lock (_sync) {
                    int count = 0;
                    foreach (var entry in _entries) if (entry.Level == LogLevel.Error) count++;
                    return count;
                }
            }
        }

        public override void Write(LogLevel level, string text) {
            lock (_sync) _entries.Add(new LogEntry { Level = level, Text = text, Time = DateTime.Now });
            // Mirror is read once into a local, so a concurrent change to it cannot slip in
            // between the null check and the call.
            var mirror = Mirror;
            if (mirror != null) mirror.Write(level, text);
        }

        /// <summary>
        /// Output holds only the time and the text; the level is dropped. Each line looks like
        /// "[14:03:27] text".
        /// </summary>
        public string ToPlainText() {
            var entries = Entries;
            var sb = new StringBuilder();
            foreach (var entry in entries)
                sb.Append('[').Append(entry.Time.ToString("HH:mm:ss")).Append("] ").AppendLine(entry.Text);
            return sb.ToString();
        }
    }
}
