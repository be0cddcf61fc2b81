/*
 * Turns what the user picks or sees running into programs that may be closed during play. Resolve
 * maps a picked file to an executable path, or returns null and a message for the user.
 * RunningTasks.List takes a snapshot of processes, adds details from WMI, and merges all instances
 * with the same name into one entry. RunningTasksForm shows that snapshot with check boxes and a
 * filter, and keeps the ticks by name while the rows are rebuilt. Brand holds constant build
 * settings and builds the window title from them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using System.IO.Compression;


namespace BeastTuner
{
	public static class FileToProgram
	{
		/// <summary>
		/// Returns a path to act on, or null with why set to a message for the user. Shortcuts and
		/// file: links are followed by calling this again on their target, and any exception while
		/// reading becomes the message.
		/// </summary>
		public static string Resolve(string file, out string why)
		{
			why = null;
			// A path with no extension gives "", which falls to the default case. Lowercasing
			// makes ".EXE" match the ".exe" case.
			String ext = (Path.GetExtension(file) ?? string.Empty).ToLowerInvariant();
			try
			{
				switch (ext)
				{
				case ".exe": return file;   // run it as-is
				case ".lnk":
				{
					String target = Installer.ShortcutTarget(file);
					// Some shortcut targets end in .exe and are used directly.
					if (target.Length > 0 && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
						return target;
					// Any other target is resolved by its own extension, so a shortcut to a .bat
					// file gets scanned below. Skipping .lnk targets keeps a chain of shortcuts
					// from recursing.
					if (target.Length > 0 && !target.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
						return Resolve(target, out why);   // a document shortcut -> its program
					why = "That shortcut doesn't say which program it starts (Microsoft Store and some installer shortcuts hide it). Start the program, then use 'Pick from running tasks' instead.";
					return null;
				}
				case ".url":
				{
					String target = string.Empty;
					// Only the first URL= line counts. If there is none, target stays empty and
					// the web-link message is shown.
					foreach (String ln in File.ReadAllLines(file))
						if (ln.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
						{
							target = ln.Substring(4).Trim();
							break;
						}
					// A file: link that points at an existing local file is resolved like that
					// file. If the URI can't be parsed, the error is swallowed and the link gets
					// the messages below.
					if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
					{
						try
						{
							String local = new Uri(target).LocalPath;
							if (File.Exists(local))
								return Resolve(local, out why);
						}
						catch { }
					}
					// Launcher-style links are refused with their own message, so they aren't
					// treated as plain web links.
					if (target.StartsWith("steam:", StringComparison.OrdinalIgnoreCase)
						|| target.StartsWith("com.epicgames", StringComparison.OrdinalIgnoreCase)
						|| target.IndexOf("rungame", StringComparison.OrdinalIgnoreCase) >= 0)
						why = "That link starts a game through its launcher. Games are never closed - add the game with 'Add game / app' on the dashboard instead.";
					else
						why = "That's a web link (" + (target.Length <= 60 ? target : target.Substring(0, 60) + "...") + "), not a program. If something it opens keeps running in the background, use 'Pick from running tasks'.";
					return null;
				}
				case ".bat":
				case ".cmd":
				{
					// Group 1 matches a quoted path ending in .exe, and group 2 an unquoted
					// drive-rooted one with no spaces. Matches are tried in text order, and the
					// first one that exists on disk wins. For example, "%ProgramFiles%\App\a.exe"
					// in quotes is expanded before the check.
					foreach (Match m in Regex.Matches(File.ReadAllText(file), "\"([^\"]+\\.exe)\"|([A-Za-z]:\\\\[^\\s\"<>|]+\\.exe)", RegexOptions.IgnoreCase))
					{
						String path = Environment.ExpandEnvironmentVariables(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
						if (!Path.IsPathRooted(path))
							path = Path.Combine(Path.GetDirectoryName(file), path);
						if (File.Exists(path))
							return path;
					}
					why = "That batch file doesn't name a program EveryRig™ can find. Run it once, then use 'Pick from running tasks' to choose what it started.";
					return null;
				}
				// These extensions are always refused, whether or not the file exists.
				case ".msc":
				case ".cpl":
				case ".scr":
				case ".sys":
				case ".dll":
					why = "That's part of Windows or a driver file, not a program that runs on its own - EveryRig™ never closes those.";
					return null;
				case ".appref-ms":
					why = "That's a ClickOnce app link that hides its program. Start it, then use 'Pick from running tasks'.";
					return null;
				default:
					// The extension is named only when there is one, so "notes" with none reads
					// "That's a file, not a program".
					why = "That's a " + (ext.Length > 0 ? ext + " " : string.Empty) + "file, not a program - closing a file isn't possible, only the program that has it open. Pick that program (its .exe or its shortcut), or use 'Pick from running tasks'.";
					return null;
				}
			}
			catch (Exception ex)
			{
				// File reads, batch-file scans and shortcut lookups that throw all end here.
				why = "Couldn't read that file: " + ex.Message;
				return null;
			}
		}
	}
	/// <summary>
	/// One row per process name. MemMB adds up all instances, and Services joins the service names
	/// with commas.
	/// </summary>
	public class RunningTask
	{
		public string Name;
		public string Title;
		public string Kind;
		public string Path;
		public long MemMB;
		public bool HasWindow;
		public bool IsService;
		/// <summary>
		/// Starts empty, so the IndexOf check and the append in List need no null check.
		/// </summary>
		public string Services = string.Empty;
	}
	public static class RunningTasks
	{
		/// <summary>
		/// Gathers two WMI maps, then walks Process.GetProcesses. Each map's query sits in its own
		/// try, so if WMI fails the map just stays empty.
		/// </summary>
		public static List<RunningTask> List(Engine engine)
		{
			// Several services can share one host process, so each PID keeps a list of names.
			Dictionary<int, List<string>> service_pids = new Dictionary<int, List<string>>();
			try
			{
				using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, DisplayName, Name FROM Win32_Service WHERE State='Running'"))
				foreach (ManagementObject svc in s.Get())
				{
					// PIDs 4 and below are skipped here and in the process loop.
					int pid = Convert.ToInt32(svc["ProcessId"]);
					if (pid <= 4)
						continue;
					if (!service_pids.ContainsKey(pid))
						service_pids[pid] = new List<string>();
					// DisplayName is used first, then Name, then "".
					service_pids[pid].Add((svc["DisplayName"] as string) ?? (svc["Name"] as string) ?? string.Empty);
				}
			}
			catch { }
			// WMI gives the executable path per PID. Where it is missing, the path comes from
			// MainModule below, which may throw and is skipped.
			Dictionary<int, string> paths = new Dictionary<int, string>();
			try
			{
				using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process"))
				foreach (ManagementObject p in s.Get())
					paths[Convert.ToInt32(p["ProcessId"])] = p["ExecutablePath"] as string;
			}
			catch { }
			// Keyed case-insensitively by process name, so ten instances of one program become one
			// task.
			Dictionary<string, RunningTask> found = new Dictionary<string, RunningTask>(StringComparer.OrdinalIgnoreCase);
			Int32 self_pid = Process.GetCurrentProcess().Id;   // this very process is never listed
			foreach (Process p in Process.GetProcesses())
			{
				try
				{
					if (p.Id <= 4 || p.Id == self_pid)
						continue;
					String name = p.ProcessName;   // no extension; the actual running name
					// Names rejected by BgApps.Allowed or SystemOps.IsSystemName are left out
					// before any path lookup.
					if (!BgApps.Allowed(name, engine) || SystemOps.IsSystemName(name))
						continue;
					String path;
					paths.TryGetValue(p.Id, out path);
					if (string.IsNullOrEmpty(path))
						try { path = p.MainModule.FileName; } catch { }
					bool viaservice = service_pids.ContainsKey(p.Id);
					// A process with no known path is dropped, even when it hosts a service.
					if (string.IsNullOrEmpty(path))
						continue;   // nothing to act on safely
					if (SystemOps.IsWindowsPath(path))
						continue;
					RunningTask t;
					// The first instance of a name sets Path and Title. Later instances only add
					// memory, the window flag and service names.
					if (!found.TryGetValue(name, out t))
					{
						t = new RunningTask { Name = name, Path = path, Title = name };
						try
						{
							String desc = FileVersionInfo.GetVersionInfo(path).FileDescription;
							// FileVersionInfo's description replaces the title unless it is empty
							// or just repeats the process name.
							if (!string.IsNullOrEmpty(desc) && !string.Equals(desc.Trim(), name, StringComparison.OrdinalIgnoreCase))
								t.Title = desc.Trim();
						}
						catch { }
						found[name] = t;
					}
					// Shifting by 20 turns bytes into MB, cut down per process. For example,
					// 150,000,000 bytes adds 143.
					try { t.MemMB += p.WorkingSet64 >> 20; } catch { }
					try { if (p.MainWindowHandle != IntPtr.Zero) t.HasWindow = true; } catch { }
					if (viaservice)
					{
						t.IsService = true;
						foreach (String svcname in service_pids[p.Id])
							if (t.Services.IndexOf(svcname, StringComparison.OrdinalIgnoreCase) < 0)
								t.Services += (t.Services.Length > 0 ? ", " : string.Empty) + svcname;
					}
				}
				catch { }
				finally { p.Dispose(); }
			}
			// Kind is set only after all instances are merged, so a service flag from any one
			// instance marks the whole row.
			foreach (RunningTask t in found.Values)
				t.Kind = t.IsService ? ("Windows service" + (t.Services.Length > 0 ? ": " + t.Services : string.Empty))
					: t.HasWindow ? "App (window)" : "Background (no window)";
			// Rows with a window come first, then background processes, then services. Within each
			// group, rows sort by title, ignoring case.
			return found.Values.OrderBy(delegate(RunningTask t) { return t.IsService ? 2 : (t.HasWindow ? 0 : 1); }).ThenBy(
				delegate(RunningTask t) { return t.Title; }, StringComparer.CurrentCultureIgnoreCase).ToList();
		}
	}
	/// <summary>
	/// Modal picker. The caller reads Picked after a DialogResult of OK.
	/// </summary>
	public class RunningTasksForm : Form
	{
		/// <summary>
		/// Set only by "Add ticked". It holds the entries from the latest snapshot whose names are
		/// ticked.
		/// </summary>
		public List<RunningTask> Picked = new List<RunningTask>();
		private readonly ListView _list = new ListView();
		private List<RunningTask> _all = new List<RunningTask>();
		/// <summary>
		/// Ticks are kept by name, so they survive Refresh and filtering, which rebuild every row.
		/// </summary>
		private readonly HashSet<string> _ticked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly TextBox _filter = new TextBox();
		/// <summary>
		/// True while Fill sets Checked in code, so the ItemChecked handler doesn't treat that as a
		/// user change.
		/// </summary>
		private bool _loading;

		public RunningTasksForm(Engine engine, IEnumerable<string> already)
		{
			Ui.FitToScreen(this);
			Text = "EveryRig™ - pick from running tasks";
			Icon = IconFactory.LoadAppIcon(0);
			// Sizes are scaled by hand with s in place of WinForms auto-scaling. For example, s =
			// 1.5 gives a 1350×990 client area.
			AutoScaleMode = AutoScaleMode.None;
			float s = Ui.DpiScale(this);
			ClientSize = new Size((int)(900 * s), (int)(660 * s));
			FormBorderStyle = FormBorderStyle.Sizable;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			BackColor = IconFactory.Background;
			ForeColor = IconFactory.TextColor;
			Font = new Font("Segoe UI", 10.5f);

			// Names passed in start ticked even if they aren't running now. A null list is
			// allowed.
			foreach (string name in already ?? new string[0])
				_ticked.Add(name);

			Label blurb = new Label
			{
				Dock = DockStyle.Top, Height = (int)(104 * s), ForeColor = IconFactory.TextColor,
				Padding = new Padding((int)(16 * s), (int)(10 * s), (int)(16 * s), 0),
				Text = "Everything running that EveryRig™ may close while you play - like Task Manager, including programs without a window and Windows services (for example a VPN's service). Tick what you want closed. Services are stopped and started again when the game closes; other programs are reopened the way they were started when possible.\r\n" +
					"Only tick what you know: Windows itself, games, launchers, VR, graphics, audio, RGB, wheel / stick and anti-virus / anti-cheat software are never listed."
			};
			Panel top = new Panel { Dock = DockStyle.Top, Height = (int)(40 * s), Padding = new Padding((int)(16 * s), (int)(4 * s), (int)(16 * s), (int)(4 * s)) };
			Label flabel = new Label { Text = "Find:", AutoSize = false, Dock = DockStyle.Left, Width = (int)(52 * s), TextAlign = ContentAlignment.MiddleLeft, ForeColor = IconFactory.TextColor };
			_filter.Dock = DockStyle.Fill;
			_filter.BackColor = IconFactory.Surface;
			_filter.ForeColor = IconFactory.TextColor;
			_filter.BorderStyle = BorderStyle.FixedSingle;
			top.Controls.Add(_filter);
			top.Controls.Add(flabel);

			_list.Dock = DockStyle.Fill;
			_list.View = View.Details;
			_list.CheckBoxes = true;
			_list.FullRowSelect = true;
			_list.HideSelection = false;
			_list.BackColor = IconFactory.Surface;
			_list.ForeColor = IconFactory.TextColor;
			_list.BorderStyle = BorderStyle.None;
			_list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			_list.Columns.Add("Program", (int)(330 * s));
			_list.Columns.Add("Process", (int)(170 * s));
			_list.Columns.Add("Kind", (int)(250 * s));
			_list.Columns.Add("Memory", (int)(90 * s), HorizontalAlignment.Right);
			_list.ItemChecked += delegate(object o, ItemCheckedEventArgs e)
			{
				if (_loading)
					return;
				RunningTask t = e.Item.Tag as RunningTask;
				// The placeholder row has no Tag, so ticking it does nothing.
				if (t == null)
					return;
				if (e.Item.Checked)
					_ticked.Add(t.Name);
				else
					_ticked.Remove(t.Name);
			};

			int bH = (int)(44 * s), gap = (int)(16 * s);
			Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = (int)(68 * s), BackColor = IconFactory.Background };
			BigButton refresh = new BigButton("Refresh", "↻") { Dock = DockStyle.None, FontPt = 11f };
			BigButton apply = new BigButton("Add ticked", "✓") { Dock = DockStyle.None, Primary = true, FontPt = 11.5f };
			BigButton cancel = new BigButton("Cancel", string.Empty) { Dock = DockStyle.None, FontPt = 11.5f };
			buttons.Controls.Add(refresh);
			buttons.Controls.Add(apply);
			buttons.Controls.Add(cancel);
			buttons.Layout += delegate
			{
				// Buttons are placed again on every layout. At width 900 and s = 1, cancel sits at
				// x 734 and apply at 900 − 16 − 300 − 10 = 574, with refresh pinned at the left.
				int cy = (buttons.Height - bH) / 2, w = (int)(150 * s);
				cancel.SetBounds(buttons.Width - gap - w, cy, w, bH);
				apply.SetBounds(buttons.Width - gap - 2 * w - (int)(10 * s), cy, w, bH);
				refresh.SetBounds(gap, cy, (int)(140 * s), bH);
			};
			refresh.Click += delegate { Load(engine); };
			_filter.TextChanged += delegate { Fill(); };
			apply.Click += delegate
			{
				// Taken from the full snapshot, not the visible rows, so ticked entries hidden by
				// the filter are still picked, while ticked names not in the snapshot are left
				// out.
				Picked = _all.Where(delegate(RunningTask t) { return _ticked.Contains(t.Name); }).ToList();
				List<RunningTask> svcs = Picked.Where(delegate(RunningTask t) { return t.IsService; }).ToList();
				// Any answer but Yes keeps the dialog open with the ticks unchanged.
				if (svcs.Count > 0 && MessageBox.Show(this,
					"These are Windows services:\r\n\r\n" + string.Join("\r\n", svcs.Select(delegate(RunningTask t) { return "- " + t.Title + " (" + t.Services + ")"; }).ToArray()) +
					"\r\n\r\nEveryRig™ stops them when a game starts and starts them again when it closes. Only do this for services you know you don't need while playing (for example a VPN you don't game through). Add them?",
					"EveryRig™", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
					return;
				DialogResult = DialogResult.OK;
				Close();
			};
			cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

			Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding((int)(16 * s), (int)(4 * s), (int)(16 * s), 0) };
			body.Controls.Add(_list);
			Controls.Add(body);
			Controls.Add(top);
			Controls.Add(blurb);
			Controls.Add(buttons);

			Load(engine);
		}

		/// <summary>
		/// A failed scan shows an empty list in place of an error.
		/// </summary>
		private void Load(Engine engine)
		{
			Cursor = Cursors.WaitCursor;
			try { _all = RunningTasks.List(engine); }
			catch { _all = new List<RunningTask>(); }
			Cursor = Cursors.Default;
			Fill();
		}

		/// <summary>
		/// Rebuilds every row from _all. A row stays when the filter text is found in its title,
		/// process name or kind, ignoring case.
		/// </summary>
		private void Fill()
		{
			_loading = true;
			_list.BeginUpdate();
			_list.Items.Clear();
			string q = _filter.Text.Trim();
			foreach (RunningTask t in _all)
			{
				if (q.Length > 0 && t.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && t.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && t.Kind.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
					continue;
				ListViewItem li = new ListViewItem(new string[] { t.Title, t.Name, t.Kind, t.MemMB + " MB" });
				li.Tag = t;
				li.Checked = _ticked.Contains(t.Name);
				if (t.IsService)
					li.ForeColor = IconFactory.Accent;
				_list.Items.Add(li);
			}
			// With no rows, a placeholder is added that tells "nothing running" apart from
			// "nothing matches the filter".
			if (_list.Items.Count == 0)
				_list.Items.Add(new ListViewItem(new string[] { q.Length == 0 ? "(nothing that can be closed is running)" : "(nothing matches)", string.Empty, string.Empty, string.Empty }));
			_list.EndUpdate();
			_loading = false;
		}
	}
	public static class Brand
	{
		public const string Product = "EveryRig™";
		public const string Plain = "EveryRig";
		public const string Id = "EveryRig";
		public const bool Public = true;
		public const string Tagline = "Every game, tuned automatically";
		public const bool ReplaceBeast = false;
		public const bool Master = false;
		public const bool RgbFeature = false;
		public const string LicensedTo = "";
		public const bool EveryRig = true;
		public const string Site = "https://product-site.example";
		public const string Api = "https://product-site.example/api/";
		public const string Mutex = "Global\\BeastTuner_SingleInstance";

		/// <summary>
		/// True only when the build is public and has no licensee. With the values here, that makes
		/// it true.
		/// </summary>
		public static bool Licensing { get { return Public && LicensedTo.Length == 0; } }
		/// <summary>
		/// Empty unless LicensedTo is set.
		/// </summary>
		public static string CopyNotice { get { return LicensedTo.Length > 0 ? "This copy is for " + LicensedTo + " only. Personal use - please don't copy, share or redistribute it." : string.Empty; } }
		/// <summary>
		/// The title is built from Product, License.TitleTag if it isn't empty,
		/// License.DevTitleTag, then " - " and the PC name if one is given. A licensee note goes at
		/// the end when LicensedTo is set.
		/// </summary>
		public static string Title(string pcName) { string t = Product + (License.TitleTag.Length > 0 ? " " + License.TitleTag : string.Empty) + License.DevTitleTag; string n = string.IsNullOrEmpty(pcName) ? t : t + " - " + pcName; return LicensedTo.Length > 0 ? n + "   (copy for " + LicensedTo + ")" : n; }
	}
}
