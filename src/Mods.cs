/*
 * Scans a game profile's install folder, its per-user data folders and some known tool locations
 * for mods, and builds a ModScan whose Found list holds ModInfo entries and whose Warnings list
 * receives advice. Scan resolves the game folder, then runs ScanFolder, ScanUserFolders and
 * ScanTools, each guarded so that one failure does not stop the others, and finally Warn reads
 * everything collected. Every detector except the DLSS version note goes through Add, which drops
 * an entry whose name is already present, so the first detector to report a mod fixes its kind and
 * injects flag. The kind strings "injector", "upscaler", "loader", "addons" and "info" drive both
 * the unknown-DLL check and the warnings. Diff compares two "; "-joined summaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BeastTuner
{
	public static class Mods
	{
		/// <summary>
		/// DLL names looked for directly beside the game executable, and only there. A file with
		/// one of these names is identified from its version resource rather than from its name.
		/// </summary>
		internal static readonly string[] ProxyDlls = new string[]
		{
			"dxgi.dll",
			"d3d11.dll",
			"d3d12.dll",
			"d3d9.dll",
			"d3d8.dll",
			"dinput8.dll",
			"winmm.dll",
			"version.dll",
			"opengl32.dll",
			"nvngx.dll",
			"dsound.dll",
			"xinput1_3.dll",
			"winhttp.dll"
		};
		/// <summary>
		/// Same as the two-argument overload with notRunning set to false.
		/// </summary>
		public static ModScan Scan(Profile p)
		{
			return Mods.Scan(p, false);
		}
		/// <summary>
		/// The launcher's folder comes first. When GameConfigs.RealExe returns a path, that path's
		/// directory replaces the launcher's folder. User folders and tools are scanned even when
		/// no folder resolved, in which case ScanTools receives null. Warn must run last because it
		/// reads every entry added before it.
		/// </summary>
		public static ModScan Scan(Profile p, bool notRunning)
		{
			ModScan scan = new ModScan();
			scan.Game = p.Name;
			string exe = null;
			string folder = null;
			try
			{
				// When this throws, the assignment never happens, so folder stays null and exe is
				// reset to null.
				folder = Launcher.GameFolder(p, out exe, notRunning);
			}
			catch
			{
				exe = null;
			}
			try
			{
				// RealExe receives exe even when it is null. A non-null result wins over the
				// launcher's folder.
				string realExe = GameConfigs.RealExe(p, exe);
				if (realExe != null)
				{
					folder = System.IO.Path.GetDirectoryName(realExe);
				}
			}
			catch
			{
			}
			// When the folder is missing, scan.Folder stays unset and the in-folder checks,
			// including the proxy DLL check, are skipped.
			if (folder != null && System.IO.Directory.Exists(folder))
			{
				scan.Folder = folder;
				Mods.ScanFolder(scan, folder);
			}
			try
			{
				Mods.ScanUserFolders(scan, p);
			}
			catch
			{
			}
			try
			{
				Mods.ScanTools(scan, p, folder);
			}
			catch
			{
			}
			Mods.Warn(scan, GameDb.For(p));
			return scan;
		}
		/// <summary>
		/// Any exception, for example from invalid path characters in Combine, counts as the file
		/// being absent, so callers can chain checks without their own try blocks.
		/// </summary>
		private static bool FileExists(string folder, string name)
		{
			bool exists;
			try
			{
				exists = System.IO.File.Exists(System.IO.Path.Combine(folder, name));
			}
			catch
			{
				exists = false;
			}
			return exists;
		}
		private static bool DirExists(string folder, string name)
		{
			bool exists;
			try
			{
				exists = System.IO.Directory.Exists(System.IO.Path.Combine(folder, name));
			}
			catch
			{
				exists = false;
			}
			return exists;
		}
		/// <summary>
		/// The name comparison is exact and case-sensitive. Names that carry counts, such as "Mods
		/// folder: 5", only collide when the counts match, and an entry found a second time keeps
		/// the kind and flag of the first.
		/// </summary>
		private static void Add(ModScan scan, string name, string kind, bool injects)
		{
			if (scan.Found.Any(m => m.Name == name))
			{
				return;
			}
			List<ModInfo> found = scan.Found;
			ModInfo modInfo = new ModInfo();
			modInfo.Name = name;
			modInfo.Kind = kind;
			modInfo.Injects = injects;
			found.Add(modInfo);
		}
		/// <summary>
		/// Joins product name, file description and company name with spaces and lowercases the
		/// result, treating missing fields as empty. On any failure it returns an empty string, so
		/// every Contains check made on the result comes out false.
		/// </summary>
		internal static string VersionText(string path)
		{
			string result;
			try
			{
				System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
				result = ((versionInfo.ProductName ?? string.Empty) + " " + (versionInfo.FileDescription ?? string.Empty) + " " + (versionInfo.CompanyName ?? string.Empty)).ToLowerInvariant();
			}
			catch
			{
				result = string.Empty;
			}
			return result;
		}
		/// <summary>
		/// Checks each candidate folder for marker files and folders, then checks proxy DLLs and
		/// the DLSS file in gameDir alone. Example for the extra folder:
		/// C:\Games\X\Proj\Binaries\Win64 adds C:\Games\X, three levels up.
		/// </summary>
		private static void ScanFolder(ModScan scan, string gameDir)
		{
			List<string> folders = new List<string>();
			folders.Add(gameDir);
			try
			{
				System.IO.DirectoryInfo parent = System.IO.Directory.GetParent(gameDir);
				// Path.Combine builds the suffix with the platform's separator. Both the
				// grandparent and the great-grandparent must exist before the root folder is
				// added.
				if (parent != null && gameDir.EndsWith(System.IO.Path.Combine("Binaries", "Win64"), System.StringComparison.OrdinalIgnoreCase) && parent.Parent != null && parent.Parent.Parent != null)
				{
					folders.Add(parent.Parent.Parent.FullName);
				}
			}
			catch
			{
			}
			foreach (string dir in folders)
			{
				if (Mods.FileExists(dir, "ReShade.ini") || Mods.FileExists(dir, "ReShade.log") || Mods.DirExists(dir, "reshade-shaders"))
				{
					Mods.Add(scan, "ReShade", "injector", true);
				}
				// The nvngx pair only counts when both the .ini and the .dll are present.
				if (Mods.FileExists(dir, "OptiScaler.ini") || (Mods.FileExists(dir, "nvngx.ini") && Mods.FileExists(dir, "nvngx.dll")))
				{
					Mods.Add(scan, "OptiScaler (upscaler mod)", "upscaler", true);
				}
				// GetFiles sits in its own try block because, unlike the helpers, it can throw for
				// unreadable folders.
				try
				{
					if (System.IO.Directory.Exists(dir) && System.IO.Directory.GetFiles(dir, "dlssg_to_fsr3*.dll").Length > 0)
					{
						Mods.Add(scan, "DLSS-to-FSR3 frame generation mod", "upscaler", true);
					}
				}
				catch
				{
				}
				if (Mods.DirExists(dir, "OptiShadeData") || Mods.FileExists(dir, "nvngx_dlssnr.dll"))
				{
					Mods.Add(scan, "OptiShade (DLSS 5 / neural rendering)", "upscaler", true);
				}
				if (Mods.FileExists(dir, "LuminaXP.ini") || Mods.FileExists(dir, "LuminaXP.dll") || Mods.DirExists(dir, "LuminaXP"))
				{
					Mods.Add(scan, "LuminaXP (DLSS / DLAA / frame gen for X-Plane)", "upscaler", true);
				}
				if (Mods.FileExists(dir, "PDPerfPlugin.dll") || Mods.FileExists(dir, "PureDark.ini"))
				{
					Mods.Add(scan, "PureDark upscaler mod", "upscaler", true);
				}
				if (Mods.FileExists(dir, "SpecialK64.dll") || Mods.FileExists(dir, "SpecialK.ini") || Mods.FileExists(dir, "SpecialK64.ini"))
				{
					Mods.Add(scan, "Special K", "injector", true);
				}
				try
				{
					if (System.IO.Directory.Exists(dir) && System.IO.Directory.GetFiles(dir, "*renodx*.addon*").Length > 0)
					{
						Mods.Add(scan, "RenoDX (HDR mod)", "injector", true);
					}
				}
				catch
				{
				}
				if (Mods.FileExists(dir, "enbseries.ini") || Mods.FileExists(dir, "enblocal.ini"))
				{
					Mods.Add(scan, "ENB", "injector", true);
				}
				if (Mods.FileExists(dir, "dxvk.conf"))
				{
					Mods.Add(scan, "DXVK", "injector", true);
				}
				if (Mods.DirExists(dir, "BepInEx"))
				{
					Mods.Add(scan, "BepInEx mod loader", "loader", false);
				}
				if (Mods.DirExists(dir, "MelonLoader"))
				{
					Mods.Add(scan, "MelonLoader mod loader", "loader", false);
				}
				if (Mods.FileExists(dir, "skse64_loader.exe"))
				{
					Mods.Add(scan, "SKSE script extender", "loader", false);
				}
				if (Mods.FileExists(dir, "f4se_loader.exe"))
				{
					Mods.Add(scan, "F4SE script extender", "loader", false);
				}
				// The second condition looks for a config two folders deep,
				// Data\NVSE\nvse_config.ini.
				if (Mods.FileExists(dir, "nvse_loader.exe") || Mods.FileExists(dir, System.IO.Path.Combine("Data", System.IO.Path.Combine("NVSE", "nvse_config.ini"))))
				{
					Mods.Add(scan, "NVSE script extender", "loader", false);
				}
				if (Mods.FileExists(dir, "ScriptHookV.dll"))
				{
					Mods.Add(scan, "Script Hook V", "loader", true);
				}
				if (Mods.DirExists(dir, System.IO.Path.Combine("plugins", "cyber_engine_tweaks")) || Mods.DirExists(dir, System.IO.Path.Combine("bin", System.IO.Path.Combine("x64", System.IO.Path.Combine("plugins", "cyber_engine_tweaks")))))
				{
					Mods.Add(scan, "Cyber Engine Tweaks", "loader", true);
				}
				// Requires both the extension folder and dwrite.dll. The version read from the
				// manifest goes into the label, and weather add-ons are looked for only in this
				// case.
				if (Mods.DirExists(dir, "extension") && Mods.FileExists(dir, "dwrite.dll"))
				{
					string cspVersion = Mods.CspVersion(dir);
					Mods.Add(scan, (cspVersion == null) ? "Custom Shaders Patch (Assetto Corsa)" : ("Custom Shaders Patch " + cspVersion), "injector", true);
					Mods.ScanCspWeather(scan, dir);
				}
				// Needs acs.exe plus either the separate launcher executable or "content manager"
				// in the main executable's version text.
				if (Mods.FileExists(dir, "acs.exe") && (Mods.FileExists(dir, "Content Manager.exe") || Mods.VersionText(System.IO.Path.Combine(dir, "AssettoCorsa.exe")).Contains("content manager")))
				{
					Mods.Add(scan, "Content Manager", "loader", false);
				}
				// Sums .asi files in the folder and in its scripts subfolder, for example 2 + 3
				// giving "ASI plugins: 5". An exception in either count leaves asiCount at 0.
				int asiCount = 0;
				try
				{
					asiCount = System.IO.Directory.GetFiles(dir, "*.asi").Length + (Mods.DirExists(dir, "scripts") ? System.IO.Directory.GetFiles(System.IO.Path.Combine(dir, "scripts"), "*.asi").Length : 0);
				}
				catch
				{
				}
				if (asiCount > 0)
				{
					Mods.Add(scan, "ASI plugins: " + asiCount, "loader", true);
				}
				// On a case-insensitive file system, "mods" and "Mods" are the same folder, so
				// both calls yield the same label and count and Add keeps a single entry.
				Mods.CountFolder(scan, System.IO.Path.Combine(dir, "mods"), "Mods folder");
				Mods.CountFolder(scan, System.IO.Path.Combine(dir, "Mods"), "Mods folder");
				Mods.CountFolder(scan, System.IO.Path.Combine(dir, System.IO.Path.Combine("archive", System.IO.Path.Combine("pc", "mod"))), "archive mods");
			}
			foreach (string dll in Mods.ProxyDlls)
			{
				string dllPath = System.IO.Path.Combine(gameDir, dll);
				if (!System.IO.File.Exists(dllPath))
				{
					continue;
				}
				string info = Mods.VersionText(dllPath);
				// Files whose version text mentions microsoft are skipped unless the text also
				// mentions dxvk.
				if (info.Contains("microsoft") && !info.Contains("dxvk"))
				{
					continue;
				}
				// The branches are ordered and the first match wins. Text containing both
				// "reshade" and "enb" is reported only as the first.
				if (info.Contains("reshade"))
				{
					Mods.Add(scan, "ReShade", "injector", true);
				}
				else if (info.Contains("optiscaler"))
				{
					Mods.Add(scan, "OptiScaler (upscaler mod)", "upscaler", true);
				}
				else if (info.Contains("special k"))
				{
					Mods.Add(scan, "Special K", "injector", true);
				}
				else if (info.Contains("dxvk"))
				{
					Mods.Add(scan, "DXVK", "injector", true);
				}
				else if (info.Contains("enb"))
				{
					Mods.Add(scan, "ENB", "injector", true);
				}
				else if (info.Contains("asi loader"))
				{
					Mods.Add(scan, "ASI loader", "loader", true);
				}
				else if (!scan.Found.Any(m => m.Kind != "addons" && m.Kind != "info"))
				{
					Mods.Add(scan, "Unknown " + dll + " next to the game (a mod or overlay loader)", "injector", true);
				}
			}
			// Added directly, bypassing Add, with kind "info" and Injects left at its default. A
			// null FileVersion leaves the label ending in "version ".
			try
			{
				string dlssPath = System.IO.Path.Combine(gameDir, "nvngx_dlss.dll");
				if (System.IO.File.Exists(dlssPath))
				{
					System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(dlssPath);
					List<ModInfo> found = scan.Found;
					ModInfo modInfo = new ModInfo();
					modInfo.Name = "DLSS file version " + versionInfo.FileVersion;
					modInfo.Kind = "info";
					found.Add(modInfo);
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Reads extension\config\data_manifest.ini, skipping files over 524288 bytes and lines
		/// after the first 500. A key named exactly SHADERS_PATCH or VERSION returns at once.
		/// Otherwise the first key that contains either word supplies a fallback. Returns null when
		/// there is no match, or when the file is missing, too large or unreadable.
		/// </summary>
		private static string CspVersion(string gameDir)
		{
			string result;
			try
			{
				string manifest = System.IO.Path.Combine(gameDir, System.IO.Path.Combine("extension", System.IO.Path.Combine("config", "data_manifest.ini")));
				if (!System.IO.File.Exists(manifest) || new System.IO.FileInfo(manifest).Length > 524288L)
				{
					result = null;
				}
				else
				{
					string fallback = null;
					foreach (string line in System.IO.File.ReadAllLines(manifest).Take(500))
					{
						// Group 1 is a key made of letters and underscores; group 2 is the version
						// after an optional "v". For example, "SHADERS_PATCH = v0.2.3-preview1"
						// gives key SHADERS_PATCH and version 0.2.3-preview1.
						System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(line, "^\\s*([A-Za-z_]+)\\s*=\\s*v?(\\d+\\.\\d+(?:\\.\\d+)?[\\w\\.\\-]*)");
						if (match.Success)
						{
							string key = match.Groups[1].Value.ToUpperInvariant();
							string version = match.Groups[2].Value;
							// Keeps at most 30 characters so an odd manifest value cannot inflate
							// the label.
							if (version.Length > 30)
							{
								version = version.Substring(0, 30);
							}
							if (key == "SHADERS_PATCH" || key == "VERSION")
							{
								result = version;
								return result;
							}
							if (fallback == null && (key.Contains("VERSION") || key.Contains("SHADERS_PATCH")))
							{
								fallback = version;
							}
						}
					}
					result = fallback;
				}
			}
			catch
			{
				result = null;
			}
			return result;
		}
		/// <summary>
		/// Looks at the subfolder names under extension\weather and extension\weather-controllers,
		/// compared in lowercase. Any name containing "pure" matches the first add-on. The second
		/// needs the exact name "sol" or that word followed by _, - or a space, so "solar" does not
		/// match. Add collapses several matching folders into one entry.
		/// </summary>
		private static void ScanCspWeather(ModScan scan, string gameDir)
		{
			string[] subFolders = new string[]
			{
				"weather",
				"weather-controllers"
			};
			for (int i = 0; i < subFolders.Length; i++)
			{
				string path = subFolders[i];
				try
				{
					string weatherDir = System.IO.Path.Combine(gameDir, System.IO.Path.Combine("extension", path));
					if (System.IO.Directory.Exists(weatherDir))
					{
						string[] directories = System.IO.Directory.GetDirectories(weatherDir);
						for (int j = 0; j < directories.Length; j++)
						{
							string name = System.IO.Path.GetFileName(directories[j]).ToLowerInvariant();
							if (name.Contains("pure"))
							{
								Mods.Add(scan, "Pure", "addons", false);
							}
							else if (name == "sol" || name.StartsWith("sol_") || name.StartsWith("sol-") || name.StartsWith("sol "))
							{
								Mods.Add(scan, "Sol", "addons", false);
							}
						}
					}
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// Collects directories in gameDir whose names begin with Prism, plus a Prism folder under
		/// local and roaming app data. A null or missing gameDir just skips the first step.
		/// Duplicates are removed ignoring case.
		/// </summary>
		public static List<string> PrismDirs(string gameDir)
		{
			List<string> list = new List<string>();
			try
			{
				if (gameDir != null && System.IO.Directory.Exists(gameDir))
				{
					list.AddRange(System.IO.Directory.GetDirectories(gameDir, "Prism*"));
				}
			}
			catch
			{
			}
			System.Environment.SpecialFolder[] folders = new System.Environment.SpecialFolder[]
			{
				System.Environment.SpecialFolder.LocalApplicationData,
				System.Environment.SpecialFolder.ApplicationData
			};
			for (int i = 0; i < folders.Length; i++)
			{
				System.Environment.SpecialFolder folder = folders[i];
				try
				{
					string prismDir = System.IO.Path.Combine(System.Environment.GetFolderPath(folder), "Prism");
					if (System.IO.Directory.Exists(prismDir))
					{
						list.Add(prismDir);
					}
				}
				catch
				{
				}
			}
			return list.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList<string>();
		}
		/// <summary>
		/// Gathers candidate install and data folders from both program-files locations, the
		/// running process's folder and four folder names under both app-data roots. If both
		/// program-files paths are the same, the case-insensitive Distinct removes the repeat. The
		/// Where filter drops the empty string MapEnhancementProcessDir returns when it found the
		/// process but could not read its path.
		/// </summary>
		public static List<string> MapEnhancementDirs()
		{
			List<string> list = new List<string>();
			List<string> programDirs = new List<string>();
			try
			{
				programDirs.Add(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86));
			}
			catch
			{
			}
			try
			{
				programDirs.Add(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
			}
			catch
			{
			}
			foreach (string programDir in programDirs)
			{
				try
				{
					string installDir = System.IO.Path.Combine(programDir, "MSFS Map Enhancement");
					if (System.IO.Directory.Exists(installDir))
					{
						list.Add(installDir);
					}
				}
				catch
				{
				}
			}
			string processDir = Mods.MapEnhancementProcessDir();
			if (processDir != null)
			{
				list.Add(processDir);
			}
			System.Environment.SpecialFolder[] folders = new System.Environment.SpecialFolder[]
			{
				System.Environment.SpecialFolder.ApplicationData,
				System.Environment.SpecialFolder.LocalApplicationData
			};
			for (int i = 0; i < folders.Length; i++)
			{
				System.Environment.SpecialFolder folder = folders[i];
				string[] names = new string[]
				{
					"MSFS Map Enhancement",
					"MapEnhancement",
					"MSFSMapEnhancement",
					"msfs2020-map-enhancement"
				};
				for (int j = 0; j < names.Length; j++)
				{
					string path = names[j];
					try
					{
						string dataDir = System.IO.Path.Combine(System.Environment.GetFolderPath(folder), path);
						if (System.IO.Directory.Exists(dataDir))
						{
							list.Add(dataDir);
						}
					}
					catch
					{
					}
				}
			}
			return list.Where(dir => !string.IsNullOrEmpty(dir)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList<string>();
		}
		/// <summary>
		/// Returns the folder of the first process whose name, with spaces removed and lowercased,
		/// contains "mapenhancement". Returns null when there is no match or processes cannot be
		/// listed, and an empty string when the module path cannot be read. Every process handle is
		/// disposed in finally, matched or not.
		/// </summary>
		private static string MapEnhancementProcessDir()
		{
			string result = null;
			System.Diagnostics.Process[] processes;
			try
			{
				processes = System.Diagnostics.Process.GetProcesses();
			}
			catch
			{
				return null;
			}
			for (int i = 0; i < processes.Length; i++)
			{
				System.Diagnostics.Process process = processes[i];
				try
				{
					if (result == null && process.ProcessName.Replace(" ", string.Empty).ToLowerInvariant().Contains("mapenhancement"))
					{
						// Set before reading the module so that a failed read still marks the
						// process as found and stops later matches.
						result = string.Empty;
						try
						{
							result = System.IO.Path.GetDirectoryName(process.MainModule.FileName);
						}
						catch
						{
						}
					}
				}
				catch
				{
				}
				finally
				{
					process.Dispose();
				}
			}
			return result;
		}
		/// <summary>
		/// Detects external tools from the profile's executable names, normalised by SystemOps.Norm
		/// into a case-insensitive set. gameDir may be null here.
		/// </summary>
		private static void ScanTools(ModScan scan, Profile p, string gameDir)
		{
			HashSet<string> exes = new HashSet<string>(p.Exes.Select(exe => SystemOps.Norm(exe)), System.StringComparer.OrdinalIgnoreCase);
			string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			// Needs both a matching executable name and the launcher's data folder under local app
			// data.
			if ((exes.Contains("acs") || exes.Contains("assettocorsa") || exes.Contains("content manager")) && System.IO.Directory.Exists(System.IO.Path.Combine(localAppData, "AcTools Content Manager")))
			{
				Mods.Add(scan, "Content Manager", "loader", false);
			}
			if (exes.Contains("assettocorsaevo"))
			{
				bool hasPrism = Mods.PrismDirs(gameDir).Count > 0;
				try
				{
					if (!hasPrism && gameDir != null && System.IO.Directory.Exists(gameDir))
					{
						hasPrism = (System.IO.Directory.GetFiles(gameDir, "Prism*.exe").Length > 0);
					}
				}
				catch
				{
				}
				if (hasPrism)
				{
					Mods.Add(scan, "Prism", "loader", false);
				}
			}
			if (exes.Any(exe => exe.StartsWith("flightsimulator")))
			{
				// The second call matters when the process was found but its path was unreadable.
				// MapEnhancementDirs filters out that empty string and may return no folders,
				// while the direct call still returns a non-null empty string and counts as found.
				if (Mods.MapEnhancementDirs().Count > 0 || Mods.MapEnhancementProcessDir() != null)
				{
					Mods.Add(scan, "Map Enhancement", "loader", false);
				}
			}
		}
		/// <summary>
		/// Counts only top-level files and subfolders and adds "label: N" as an addons entry. A
		/// missing or empty folder adds nothing, and errors are ignored.
		/// </summary>
		private static void CountFolder(ModScan scan, string dir, string label)
		{
			try
			{
				if (System.IO.Directory.Exists(dir))
				{
					int count = System.IO.Directory.GetFileSystemEntries(dir).Length;
					if (count > 0)
					{
						Mods.Add(scan, label + ": " + count, "addons", false);
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// The exe names are joined with spaces and lowercased, so each check is a substring test
		/// across all of them. For example, "flightsimulator2024" passes both the flightsimulator
		/// and the 2024 tests.
		/// </summary>
		private static void ScanUserFolders(ModScan scan, Profile p)
		{
			string exes = string.Join(" ", p.Exes.ToArray()).ToLowerInvariant();
			string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
			string userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
			if (exes.Contains("flightsimulator"))
			{
				bool is2024 = exes.Contains("2024");
				string[] configs = (!is2024) ? new string[]
				{
					System.IO.Path.Combine(appData, "Microsoft Flight Simulator\\UserCfg.opt"),
					System.IO.Path.Combine(localAppData, "Packages\\Microsoft.FlightSimulator_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt")
				} : new string[]
				{
					System.IO.Path.Combine(appData, "Microsoft Flight Simulator 2024\\UserCfg.opt"),
					System.IO.Path.Combine(localAppData, "Packages\\Microsoft.Limitless_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt")
				};
				// Tries each config in turn. It stops at the first config that has a quoted
				// InstalledPackagesPath line, even if the Community folder there turns out empty.
				// A missing file, a missing line or an exception moves on to the next config.
				for (int i = 0; i < configs.Length; i++)
				{
					string config = configs[i];
					try
					{
						if (!System.IO.File.Exists(config))
						{
							continue;
						}
						string packagesLine = System.IO.File.ReadAllLines(config).FirstOrDefault(line => line.TrimStart().StartsWith("InstalledPackagesPath", System.StringComparison.OrdinalIgnoreCase));
						if (packagesLine == null)
						{
							continue;
						}
						int first = packagesLine.IndexOf('"');
						int last = packagesLine.LastIndexOf('"');
						// Two distinct quotes are needed. For example, InstalledPackagesPath
						// "D:\Sim" yields D:\Sim, and then D:\Sim\Community is counted.
						if (first < 0 || last <= first)
						{
							continue;
						}
						Mods.CountFolder(scan, System.IO.Path.Combine(packagesLine.Substring(first + 1, last - first - 1), "Community"), "MSFS Community add-ons");
					}
					catch
					{
						continue;
					}
					break;
				}
			}
			// Both variant folders are checked, and each of the four mod subfolders gets its own
			// label.
			if (exes.Contains("dcs"))
			{
				string[] variants = new string[]
				{
					"DCS",
					"DCS.openbeta"
				};
				for (int j = 0; j < variants.Length; j++)
				{
					string variant = variants[j];
					string savedGames = System.IO.Path.Combine(userProfile, "Saved Games\\" + variant);
					string[] modKinds = new string[]
					{
						"aircraft",
						"tech",
						"terrains",
						"services"
					};
					for (int k = 0; k < modKinds.Length; k++)
					{
						string modKind = modKinds[k];
						Mods.CountFolder(scan, System.IO.Path.Combine(savedGames, "Mods\\" + modKind), "DCS Saved Games mods (" + modKind + ")");
					}
					if (System.IO.File.Exists(System.IO.Path.Combine(savedGames, "Scripts\\Export.lua")))
					{
						Mods.Add(scan, "DCS Export.lua (telemetry tools)", "loader", false);
					}
				}
			}
			if (exes.Contains("eurotrucks2"))
			{
				Mods.CountFolder(scan, System.IO.Path.Combine(documents, "Euro Truck Simulator 2\\mod"), "ETS2 mods");
			}
			if (exes.Contains("amtrucks"))
			{
				Mods.CountFolder(scan, System.IO.Path.Combine(documents, "American Truck Simulator\\mod"), "ATS mods");
			}
			// Each pair holds an exe-name token and the local app data folder that contains that
			// game's plugins.txt.
			string[][] pluginGames = new string[][]
			{
				new string[]
				{
					"skyrimse",
					"Skyrim Special Edition"
				},
				new string[]
				{
					"skyrimvr",
					"Skyrim VR"
				},
				new string[]
				{
					"fallout4",
					"Fallout4"
				},
				new string[]
				{
					"falloutnv",
					"FalloutNV"
				},
				new string[]
				{
					"fallout3",
					"Fallout3"
				},
				new string[]
				{
					"starfield",
					"Starfield"
				}
			};
			for (int l = 0; l < pluginGames.Length; l++)
			{
				string[] game = pluginGames[l];
				if (exes.Contains(game[0]))
				{
					try
					{
						string pluginsFile = System.IO.Path.Combine(localAppData, game[1] + "\\plugins.txt");
						if (System.IO.File.Exists(pluginsFile))
						{
							// Blank lines and lines starting with # are ignored. Lines starting
							// with * count as active. When no line has a *, every remaining line
							// counts: "*A", "*B", "C" gives 2, while "A", "B" gives 2 as well.
							List<string> plugins = System.IO.File.ReadAllLines(pluginsFile).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).ToList<string>();
							int active = plugins.Count(line => line.StartsWith("*"));
							if (active == 0)
							{
								active = plugins.Count;
							}
							if (active > 0)
							{
								Mods.Add(scan, "Active plugins: " + active, "addons", false);
							}
						}
					}
					catch
					{
					}
				}
			}
		}
		/// <summary>
		/// Parses the number after the last colon, for example "MSFS Community add-ons: 180" gives
		/// 180. No colon or a non-numeric tail gives 0.
		/// </summary>
		private static int TrailingCount(string name)
		{
			int colon = name.LastIndexOf(':');
			int result;
			return (colon < 0 || !int.TryParse(name.Substring(colon + 1).Trim(), out result)) ? 0 : result;
		}
		/// <summary>
		/// Case-insensitive keyword test that treats a null name as empty.
		/// </summary>
		private static bool IsFrameGen(string name)
		{
			string text = (name ?? string.Empty).ToLowerInvariant();
			return text.Contains("frame gen") || text.Contains("framegen") || text.Contains("optishade") || text.Contains("luminaxp") || text.Contains("dlss-to-fsr") || text.Contains("optiscaler") || text.Contains("optimfg");
		}
		/// <summary>
		/// Builds warnings from the finished Found list and the title's database entry. A null
		/// title or a null ac field counts as no anti-cheat.
		/// </summary>
		private static void Warn(ModScan scan, DbTitle title)
		{
			List<ModInfo> injecting = scan.Found.Where(m => m.Injects).ToList<ModInfo>();
			string antiCheat = (title != null) ? (title.ac ?? "none") : "none";
			if (injecting.Count > 0 && antiCheat != "none" && antiCheat != string.Empty)
			{
				scan.Warnings.Add(string.Join(" + ", injecting.Select(m => m.Name).ToArray<string>()) + " in a game with anti-cheat (" + antiCheat.ToUpperInvariant() + "): the anti-cheat may block the game or flag the account. Only keep it if the game's rules allow it.");
			}
			// Upscalers, two named hooks and any unknown proxy DLL count as graphics hooks. Two or
			// more of them raise the conflict warning.
			List<ModInfo> hooks = injecting.Where(m => m.Kind == "upscaler" || m.Name == "ReShade" || m.Name == "Special K" || m.Name.StartsWith("Unknown")).ToList<ModInfo>();
			if (hooks.Count >= 2)
			{
				scan.Warnings.Add("Two graphics hooks at once (" + string.Join(" + ", hooks.Select(m => m.Name).ToArray<string>()) + "): they can crash or fight each other - load one through the other (their guides explain how) or remove one.");
			}
			// The test for "dlss" in title.up is case-sensitive.
			if (injecting.Any(m => m.Kind == "upscaler") && title != null && !string.IsNullOrEmpty(title.up) && title.up.Contains("dlss"))
			{
				scan.Warnings.Add("An upscaler mod in a game that already has DLSS - check the mod is still needed after game updates; game patches often break these mods.");
			}
			// Unlike the checks above, this one looks at every entry, including ones that do not
			// inject.
			if (scan.Found.Any(m => Mods.IsFrameGen(m.Name)))
			{
				scan.Warnings.Add("A frame-generation mod is active (" + string.Join(" + ", scan.Found.Where(m => Mods.IsFrameGen(m.Name)).Select(m => m.Name).ToArray<string>()) + "): the fps counter counts generated frames, so a big jump can be the mod rather than a tune gain. Judge smoothness by feel and 1% lows, keep GPU headroom with steady cool clocks, and make sure the real (base) frame rate stays healthy before leaning on frame gen.");
			}
			// The thresholds read the count back out of the label: 150 or more for the Community
			// add-ons entry and 200 or more for active plugins.
			foreach (ModInfo current in scan.Found.Where(m => m.Kind == "addons"))
			{
				int count = Mods.TrailingCount(current.Name);
				if (current.Name.StartsWith("MSFS") && count >= 150)
				{
					scan.Warnings.Add(count + " Community add-ons: long loading and more memory / VRAM. If loading or stutter got worse, test with fewer (an add-on manager can switch them off without deleting).");
				}
				if (current.Name.StartsWith("Active plugins") && count >= 200)
				{
					scan.Warnings.Add(count + " active plugins: a large load order - crashes after updates usually come from out-of-date plugins.");
				}
			}
		}
		/// <summary>
		/// Treats each input as a set of "; "-separated items, with null read as empty. For
		/// example, before "A; B" and now "B; C" gives "new: C; gone: A". Identical inputs give an
		/// empty string.
		/// </summary>
		public static string Diff(string before, string now)
		{
			HashSet<string> beforeSet = new HashSet<string>((before ?? string.Empty).Split(new string[]
			{
				"; "
			}, System.StringSplitOptions.RemoveEmptyEntries));
			HashSet<string> nowSet = new HashSet<string>((now ?? string.Empty).Split(new string[]
			{
				"; "
			}, System.StringSplitOptions.RemoveEmptyEntries));
			string[] added = nowSet.Where(s => !beforeSet.Contains(s)).ToArray<string>();
			string[] removed = beforeSet.Where(s => !nowSet.Contains(s)).ToArray<string>();
			List<string> list = new List<string>();
			if (added.Length > 0)
			{
				list.Add("new: " + string.Join(", ", added));
			}
			if (removed.Length > 0)
			{
				list.Add("gone: " + string.Join(", ", removed));
			}
			return string.Join("; ", list.ToArray());
		}
	}
}
