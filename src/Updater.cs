using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BeastTuner
{
	/// <summary>
	/// Checks for a newer version in the background and, on request, downloads the installer, checks
	/// its SHA-256 and starts it.
	/// </summary>
	public static class Updater
	{
		/// <summary>
		/// These fields are written on the timer thread and read from the UI.
		/// </summary>
		public static string NewVersion = string.Empty; // empty = nothing newer known (or check in flight)
		public static string Notes = string.Empty;
		public static string Url = string.Empty;
		public static string Sha = string.Empty;

		public static bool Available { get { return NewVersion.Length > 0; } }

		public static event Action Found;

		/// <summary>
		/// 24 MiB, which is 25,165,824 bytes.
		/// </summary>
		const int downloadLimit = 24 * 1024 * 1024;
		static string announcedDb = string.Empty;
		/// <summary>
		/// Held in a static field so the timer stays referenced for the life of the process.
		/// </summary>
		static System.Threading.Timer pollTimer;

		public static void Start(Action<string> log)
		{
			// First check after 30 s, then every 12 h for the rest of the run.
			pollTimer = new System.Threading.Timer(delegate { pollOnce(log); }, null, 30000, 12 * 60 * 60 * 1000);
		}

		// Best-effort checks only - never crash on network, parse or timing trouble.
		static void pollOnce(Action<string> log)
		{
			try
			{
				var info = Api.Latest();
				if (info == null)
					return;
				// Database version first.
				try
				{
					// A missing "tv" counts as 0. A value that fails to convert is ignored, so the
					// app version check still runs.
					int remoteDb = info.ContainsKey("tv") ? Convert.ToInt32(info["tv"]) : 0;
					BaseTune.SeenDbv(remoteDb);
				}
				catch
				{
				}
				if (!info.ContainsKey("version"))
					return;
				string remote = Convert.ToString(info["version"]);
				Version rv, lv = Assembly.GetExecutingAssembly().GetName().Version;
				// Stops when the version is unparseable, not newer than the running assembly, or
				// already announced as the same string.
				if (!Version.TryParse(remote, out rv) || rv <= lv || remote == NewVersion)
					return;
				// The response includes the hash of the setup file.
				string advertisedHash = info.ContainsKey("sha256") ? Convert.ToString(info["sha256"]) : string.Empty;
				// A SHA-256 value must be exactly 64 hex characters (32 bytes); anything else
				// means the update is never offered.
				if (!isSha256(advertisedHash))
				{
					log("An update is available, but its verification data is invalid - it will not be offered.");
					return;
				}
				NewVersion = remote;
				Notes = info.ContainsKey("notes") ? Convert.ToString(info["notes"]) : string.Empty;
				// The download address is always built from the version, never taken from the
				// response.
				Url = trustedSetupUrl(remote).AbsoluteUri;
				Sha = advertisedHash;
				log("EveryRig™ " + remote + " is available - click Update on the dashboard (or Settings / the tray menu).");
				// Found is raised on the timer thread, so handlers that touch controls must
				// marshal to the UI thread.
				var ev = Found;
				if (ev != null)
					ev();
			}
			catch
			{
			}
		}

		static bool isSha256(string value)
		{
			return value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
		}

		/// <summary>
		/// The update host: EVERYRIG_DOWNLOADS replaces the built-in one, e.g. with a local stand-in.
		/// </summary>
		static string downloads
		{
			get
			{
				string d = Environment.GetEnvironmentVariable("EVERYRIG_DOWNLOADS");
				return string.IsNullOrEmpty(d) ? "https://downloads.example" : d.TrimEnd('/');
			}
		}

		static Uri trustedSetupUrl(string version)
		{
			// The address is fixed to the update host and HTTPS.
			var origin = new Uri(downloads, UriKind.Absolute);
			// The version is escaped so it stays a single path segment under /download/. The check
			// below confirms that the scheme, host and port still match the origin.
			var uri = new Uri(origin, "/download/" + Uri.EscapeDataString(version));
			if (origin.Scheme != Uri.UriSchemeHttps || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(origin.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
				|| origin.Port != uri.Port)
				throw new InvalidOperationException("The update download address is not trusted.");
			return uri;
		}

		static void downloadFixedUrl(Uri uri, string destination)
		{
			var req = (HttpWebRequest)WebRequest.Create(uri);
			req.Method = "GET";
			req.Timeout = 30000;
			req.ReadWriteTimeout = 30000;
			// A redirect away from the narrowly trusted HTTPS URL is not accepted.
			req.AllowAutoRedirect = false;
			req.UserAgent = "EveryRig/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
			using (var resp = (HttpWebResponse)req.GetResponse())
			{
				if (resp.StatusCode != HttpStatusCode.OK)
					throw new InvalidDataException("The update server did not return the installer.");
				// ContentLength is -1 when the server sends no length, which passes this check;
				// the read loop enforces the limit in that case.
				if (resp.ContentLength > downloadLimit)
					throw new InvalidDataException("The installer exceeded the size limit.");
				using (var s = resp.GetResponseStream())
				using (var f = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					if (s == null)
						throw new InvalidDataException("The update response was empty.");
					var buffer = new byte[81920];
					long total = 0;
					int n;
					while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
					{
						total += n;
						// The limit is checked before writing, so the file on disk never grows
						// past downloadLimit.
						if (total > downloadLimit)
							throw new InvalidDataException("The installer exceeded the size limit.");
						f.Write(buffer, 0, n);
					}
				}
			}
		}

		public static void Install(IWin32Window owner, Action exitApp)
		{
			if (!Available)
				return;
			// An update whose advertised hash failed validation is never offered by the background
			// check, so Available is false. This is defence in depth for direct calls of Install.
			if (!isSha256(Sha))
			{
				MessageBox.Show(owner, "The update does not have a valid SHA-256 verification value, so it will not be installed.",
					"EveryRig™");
				return;
			}
			if (MessageBox.Show(owner,
					"EveryRig™ " + NewVersion + " is available." + (Notes.Length > 0 ? "\n\nWhat's new:\n" + Notes : string.Empty)
					+ "\n\nDownload and install it now?\n\nHow it goes:\n1. The new version downloads and is checked against the published file.\n"
					+ "2. EveryRig™ closes (GPU and CPU go back to stock) and the installer opens.\n3. Read the read me, click I accept, then Update. Your profiles and settings are kept.\n"
					+ "4. EveryRig™ starts again by itself. If it doesn't, start it from the Start menu or the desktop shortcut (or restart the PC if Start with Windows is on).",
					"EveryRig™ update", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
				return;
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
			if (!Directory.Exists(dir))
				dir = Path.GetTempPath();
			// FileMode.Create overwrites an earlier download of the same version.
			string dest = Path.Combine(dir, "EveryRig-Setup-" + NewVersion + ".exe");
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				// TLS 1.2 for the download (some machines still default to older protocols).
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				downloadFixedUrl(trustedSetupUrl(NewVersion), dest);
				// Check it's really what we advertised before running it.
				var sum = new StringBuilder();
				using (var fs = File.OpenRead(dest))
				using (var sha = SHA256.Create())
					foreach (byte b in sha.ComputeHash(fs))
						sum.Append(b.ToString("x2"));
				// The computed sum is lowercase hex; the comparison ignores case because the
				// advertised value may be uppercase.
				if (!string.Equals(sum.ToString(), Sha, StringComparison.OrdinalIgnoreCase))
				{
					File.Delete(dest);
					MessageBox.Show(owner, "The download didn't match the published file - not installed. Try again later.", "EveryRig™");
					return;
				}
			}
			catch (Exception e)
			{
				// A partial or unverified file is removed so it cannot be run later by mistake.
				try { if (File.Exists(dest)) File.Delete(dest); } catch { }
				MessageBox.Show(owner, "The update couldn't be downloaded or verified (" + e.Message + "). You can get it from " + downloads + "/download.",
					"EveryRig™");
				return;
			}
			finally
			{
				// This also runs on the early returns inside the try.
				Cursor.Current = Cursors.Default;
			}
			// Log last-known-good + recovery instructions; close so nothing runs under the installer.
			Store.SnapshotBeforeChange("update-to-" + NewVersion);
			try
			{
				var psi = new ProcessStartInfo(dest);
				psi.UseShellExecute = true;
				Process.Start(psi);
				// The app exits only after Process.Start has returned without throwing.
				exitApp();
			}
			catch (Exception e)
			{
				// Never close the app unless the installer actually started - otherwise it would be gone
				// with nothing happening.
				MessageBox.Show(owner, "EveryRig™ " + NewVersion + " was downloaded and checked, but Windows wouldn't start the installer (" + e.Message
					+ ").\n\nIt is saved in " + dir + " as " + Path.GetFileName(dest)
					+ " - the folder opens now. Exit EveryRig™ from the tray menu, then double-click the file to install.",
					"EveryRig™ update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				try { Process.Start("explorer.exe", "/select,\"" + dest + "\""); }
				catch { }
			}
		}
	}
}
