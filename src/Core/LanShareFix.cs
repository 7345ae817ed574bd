/*
 * Windows file-sharing and SMB settings. ShareManager lists shares from WMI's Win32_Share into
 * ShareEntry objects and changes them through ProcessRunner commands and registry writes,
 * reporting each step to a LogSink. SmbSettings reads the SMB1 and SMB2 registry values, the
 * mrxsmb10 start mode and the driver file into an SmbState, and switches SMB1 through the
 * registry, DISM and the driver's start mode. RichTextLogSink appends coloured, timestamped lines
 * to a RichTextBox and moves calls from other threads onto the box's UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;

namespace ShareFix.Core
{
	/// <summary>
	/// One row of the Win32_Share query. Type holds the raw value, high bit included.
	/// </summary>
	internal sealed class ShareEntry
	{
		public string Name { get; set; } = string.Empty;
		public string Path { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public uint Type { get; set; }

		public string TypeText
		{
			get
			{
				// Masking clears the top bit, so special shares map by their base kind: 0x80000000
				// becomes 0 and reads as a folder, and 0x80000003 becomes 3. Any value above 3
				// after masking falls to the last case.
				switch (Type & 0x7FFFFFFF)
				{
					case 0: return "文件夹";
					case 1: return "打印机";
					case 2: return "设备";
					case 3: return "IPC";
					default: return "特殊";
				}
			}
		}

		public bool IsSystemShare
		{
			// Compares the unmasked Type, so a "$" name with Type 0 or 0x80000000 counts as a
			// system share. Only a "$" name of type exactly 1 does not.
			get { return Name.EndsWith("$", StringComparison.Ordinal) && Type != 1; }
		}
	}

	internal static class ShareManager
	{
		/// <summary>
		/// Returns the shares sorted by name, ignoring case. On an exception the error is logged
		/// and the rows read so far are returned, which may be none.
		/// </summary>
		public static List<ShareEntry> ListShares()
		{
			List<ShareEntry> list = new List<ShareEntry>();
			try
			{
				using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT Name, Path, Description, Type FROM Win32_Share"))
				{
					foreach (ManagementObject mo in search.Get())
					{
						ShareEntry entry = new ShareEntry
						{
							Name = Convert.ToString(mo["Name"]) ?? string.Empty,
							Path = Convert.ToString(mo["Path"]) ?? string.Empty,
							Description = Convert.ToString(mo["Description"]) ?? string.Empty,
							Type = mo["Type"] == null ? 0u : Convert.ToUInt32(mo["Type"])
						};
						list.Add(entry);
						mo.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				AppLog.Write("枚举共享失败: " + ex.Message);
			}
			// Ordinal comparison keeps the sort order independent of the current culture.
			list.Sort(delegate (ShareEntry a, ShareEntry b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
			return list;
		}

		/// <summary>
		/// Runs a full WMI listing on each call. It counts only shares whose unmasked Type is 0 and
		/// whose names do not end in "$".
		/// </summary>
		public static int CountUserFolders()
		{
			int count = 0;
			foreach (ShareEntry share in ListShares())
			{
				if (share.Type == 0 && !share.IsSystemShare)
				{
					count++;
				}
			}
			return count;
		}

		public static bool AddFolderShare(string shareName, string folder, bool readOnly, LogSink log)
		{
			if (string.IsNullOrWhiteSpace(shareName) || string.IsNullOrWhiteSpace(folder))
			{
				log.Error("共享名和路径不能为空");
				return false;
			}
			// Double quotes are rejected because both values are wrapped in double quotes on the
			// command line, where an embedded quote would end the argument early.
			if (shareName.IndexOf('"') >= 0 || folder.IndexOf('"') >= 0)
			{
				log.Error("共享名或路径包含非法字符");
				return false;
			}
			if (!Directory.Exists(folder))
			{
				log.Error("目录不存在：" + folder);
				return false;
			}
			string rights = "Everyone," + (readOnly ? "READ" : "FULL");
			// Backslashes before a closing quote escape it, so a trailing one, as in a drive root,
			// is doubled.
			string quoted = folder + new string('\\', folder.Length - folder.TrimEnd('\\').Length);
			// For folder D:\ with readOnly set, quoted becomes D:\\, so the arguments read share
			// "Data"="D:\\" /grant:Everyone,READ.
			ProcessOutput created = ProcessRunner.Net("share \"" + shareName + "\"=\"" + quoted + "\" /grant:" + rights, 20000);
			if (!created.Success)
			{
				log.Error("创建共享失败：" + Services.FirstLine(created.Combined));
				return false;
			}
			// The log line shows the UNC path built from the machine name, such as \\PC\Data.
			log.Change("已共享 " + folder + " 为 \\\\" + Environment.MachineName + "\\" + shareName);
			return true;
		}

		public static bool DeleteShare(string shareName, LogSink log)
		{
			if (shareName != null && shareName.IndexOf('"') >= 0)
			{
				log.Error("删除共享失败：共享名包含非法字符");
				return false;
			}
			ProcessOutput output = ProcessRunner.Net("share \"" + shareName + "\" /delete", 20000);
			if (!output.Success)
			{
				log.Error("删除共享失败：" + Services.FirstLine(output.Combined));
				return false;
			}
			log.Change("已删除共享 " + shareName);
			return true;
		}

		public static bool GrantEveryoneRead(string folder, LogSink log)
		{
			if (folder != null && folder.IndexOf('"') >= 0)
			{
				log.Warn("设置目录权限未完全成功：路径包含非法字符");
				return false;
			}
			// (OI)(CI) makes the grant inherit to files and subfolders, /T applies it to existing
			// children, and /C keeps going past per-file errors. Failure is logged as a warning,
			// not an error.
			// A trailing backslash is doubled so that it does not escape the closing quote.
			string quoted = folder + new string('\\', folder.Length - folder.TrimEnd('\\').Length);
			ProcessOutput output = ProcessRunner.RunSystem("icacls.exe", "\"" + quoted + "\" /grant Everyone:(OI)(CI)R /T /C", 120000);
			if (!output.Success)
			{
				log.Warn("设置目录权限未完全成功：" + Services.FirstLine(output.Combined));
				return false;
			}
			log.Change("已授予 Everyone 读取权限：" + folder);
			return true;
		}

		public static bool AllowAnonymousList(LogSink log)
		{
			// The outcome is whatever Reg.WriteInt reports for writing 0 to
			// restrictnullsessaccess.
			return Reg.WriteInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "restrictnullsessaccess", 0, "允许空会话枚举共享", log);
		}

		public static bool DropConnections(LogSink log)
		{
			// The command's result is not checked, so this step always logs a change and returns
			// true.
			ProcessRunner.Net("use * /delete /y", 20000);
			log.Change("已断开本机挂载的网络连接");
			return true;
		}
	}

	/// <summary>
	/// Raw values as read, with null wherever the reader returned nothing.
	/// </summary>
	internal sealed class SmbState
	{
		public int? ServerSmb1 { get; set; }
		public int? ServerSmb2 { get; set; }
		public int? ClientSmb1Start { get; set; }
		public bool Smb1DriverPresent { get; set; }

		public bool ServerSmb1Effective
		{
			// Lifted comparison: a null ServerSmb1 is not equal to 0, so an absent value counts as
			// enabled when the driver file exists. Only an explicit 0 turns it off.
			get { return Smb1DriverPresent && ServerSmb1 != 0; }
		}

		public bool ServerSmb2Effective
		{
			// The same rule without the driver check: null or 1 reads as enabled, and only 0 reads
			// as disabled.
			get { return ServerSmb2 != 0; }
		}

		public bool ClientSmb1Effective
		{
			// A null start mode also counts as enabled if the driver file exists; only Disabled
			// turns it off.
			get { return Smb1DriverPresent && ClientSmb1Start != (int)ServiceStartMode.Disabled; }
		}

		public string ServerSmb1Text { get { return ServerSmb1Effective ? "已启用" : "未启用"; } }
		public string ServerSmb2Text { get { return ServerSmb2Effective ? "已启用" : "已禁用"; } }
		public string ClientSmb1Text { get { return ClientSmb1Effective ? "已启用" : "未启用"; } }
	}

	internal static class SmbSettings
	{
		public static SmbState Read()
		{
			SmbState state = new SmbState
			{
				ServerSmb1 = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB1"),
				ServerSmb2 = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB2"),
				ClientSmb1Start = Services.GetStartMode("mrxsmb10")
			};
			try
			{
				string driver = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\drivers\mrxsmb10.sys");
				state.Smb1DriverPresent = File.Exists(driver);
			}
			catch { state.Smb1DriverPresent = false; }
			return state;
		}

		public static bool EnableSmb1(LogSink log)
		{
			bool ok = true;
			// Deleting the value returns the server to the absent state, which SmbState reads as
			// enabled.
			Reg.DeleteValue("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB1", log);
			if (Native.IsWindows8OrNewer)
			{
				log.Info("正在启用 SMB1 功能组件（可能需要 1 分钟）…");
				ProcessOutput output = ProcessRunner.RunSystem("dism.exe", "/online /enable-feature /featurename:SMB1Protocol /all /norestart", 300000);
				if (output.Success)
				{
					log.Change("SMB1 功能组件已启用");
				}
				else if (output.Combined.IndexOf("已经启用", StringComparison.Ordinal) >= 0 || output.Combined.IndexOf("already enabled", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					log.Info("SMB1 功能组件本来就已启用");
				}
				else
				{
					log.Warn("启用 SMB1 功能组件未成功：" + Services.FirstLine(output.Combined));
					ok = false;
				}
			}
			// The client driver is moved from Disabled to manual start. This step does not affect
			// the returned value, which reflects only the DISM step.
			if (Services.GetStartMode("mrxsmb10") == (int)ServiceStartMode.Disabled)
			{
				Services.SetStartMode("mrxsmb10", "manual", log);
			}
			return ok;
		}

		public static bool DisableSmb1(LogSink log)
		{
			// Returns the registry write's result. A DISM failure below is only logged at Info
			// level and does not change it.
			bool ok = Reg.WriteInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB1", 0, "关闭 SMB1 服务端（更安全）", log);
			if (Native.IsWindows8OrNewer)
			{
				ProcessOutput output = ProcessRunner.RunSystem("dism.exe", "/online /disable-feature /featurename:SMB1Protocol /norestart", 300000);
				if (output.Success)
				{
					log.Change("SMB1 功能组件已关闭");
				}
				else
				{
					log.Info("SMB1 功能组件关闭命令返回：" + Services.FirstLine(output.Combined));
				}
			}
			return ok;
		}

		public static bool EnsureSmb2Enabled(LogSink log)
		{
			int? smb2 = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB2");
			// Only an explicit 0 is removed, since an absent value already reads as enabled. The
			// method returns true in every case.
			if (smb2 == 0)
			{
				Reg.DeleteValue("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB2", log);
				log.Change("已恢复 SMB2 默认启用");
			}
			else
			{
				log.Info("SMB2 未被禁用");
			}
			return true;
		}
	}

	/// <summary>Renders log lines into a colored RichTextBox.</summary>
	internal sealed class RichTextLogSink : LogSink
	{
		private readonly RichTextBox _box;
		private readonly object _sync = new object();
		/// <summary>
		/// Created on the first heading and reused for every later one.
		/// </summary>
		private Font _bold;

		public bool WithTimestamp { get; set; } = true;

		public RichTextLogSink(RichTextBox box)
		{
			_box = box;
		}

		public override void Write(LogLevel level, string text)
		{
			if (_box == null || _box.IsDisposed)
			{
				return;
			}
			// Off the UI thread, the call is queued through BeginInvoke and returns at once, and
			// the queued call re-enters Write on the box's thread. Exceptions from queuing are
			// swallowed.
			if (_box.InvokeRequired)
			{
				try
				{
					_box.BeginInvoke((Action<LogLevel, string>)Write, level, text);
				}
				catch { /* ignore */ }
				return;
			}
			lock (_sync)
			{
				// A zero-length selection at the end, with colour and font set on it, makes
				// AppendText apply them to the new line only.
				int start = _box.TextLength;
				_box.SelectionStart = start;
				_box.SelectionLength = 0;
				_box.SelectionColor = ColorFor(level);
				// Only a heading is bold, and one bold font serves every heading of this sink.
				if (level == LogLevel.Head)
				{
					_box.SelectionFont = _bold ?? (_bold = new Font(_box.Font, FontStyle.Bold));
				}
				else
				{
					_box.SelectionFont = _box.Font;
				}
				string stamp = WithTimestamp ? "[" + DateTime.Now.ToString("HH:mm:ss") + "] " : string.Empty;
				_box.AppendText(stamp + text + Environment.NewLine);
				// Moving the caret to the end and scrolling keeps the latest line in view.
				_box.SelectionStart = _box.TextLength;
				_box.ScrollToCaret();
			}
		}

		public static Color ColorFor(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.Head: return Theme.Primary;
				case LogLevel.Change: return Theme.Text;
				case LogLevel.Success: return Theme.Success;
				case LogLevel.Warn: return Theme.WarningText;
				case LogLevel.Error: return Theme.Danger;
				default: return Theme.TextMuted;
			}
		}

		/// <summary>
		/// Writes the entries again in order through Write. When WithTimestamp is on, each line
		/// gets a timestamp taken at replay time.
		/// </summary>
		public void Replay(IEnumerable<LogEntry> entries)
		{
			if (entries == null)
			{
				return;
			}
			foreach (LogEntry entry in entries)
			{
				Write(entry.Level, entry.Text);
			}
		}
	}
}
