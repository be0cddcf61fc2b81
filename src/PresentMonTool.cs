/*
 * Fetches a pinned release of the frame-rate tool into the tools folder on a background thread and
 * keeps it only when its SHA-256 matches the constant. Ready is simply whether the final file
 * exists, so callers poll it. The download lands in a .download file and is moved to ExePath only
 * after the hash matches.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace BeastTuner
{
    // Fetches Intel PresentMon, the frame-rate measurement tool, and checks it against the official release hash.
    public static class PresentMonTool
    {
        /// <summary>
        /// The same version also appears in the URL and in ExePath's file name, and the hash
        /// belongs to that file, so all of them change together.
        /// </summary>
        public const string Version = "2.6.0";
        private const string DownloadUrl = "https://github.com/GameTechDev/PresentMon/releases/download/v2.6.0/PresentMon-2.6.0-x64.exe";
        private const string Sha256 = "b2a706bc6ad475749e3b7e3409263aa1e6906d45bdcf993f6dbc0f660188f1af";

        public static string ExePath { get { return Path.Combine(Store.Dir, "tools", "PresentMon-2.6.0-x64.exe"); } }
        public static bool Ready { get { return File.Exists(ExePath); } }

        /// <summary>
        /// volatile because the download thread clears it while callers read it; while it is set,
        /// later calls return without starting another thread.
        /// </summary>
        private static volatile bool downloading;

        // Downloads PresentMon to the tools folder, if it isn't there yet.
        public static void EnsureAsync(Action<string> log)
        {
            if (Ready || downloading) return;
            downloading = true;
            var th = new System.Threading.Thread(delegate()
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ExePath));
                    string tmp = ExePath + ".download";
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    using (var wc = new WebClient()) wc.DownloadFile(DownloadUrl, tmp);
                    string hash;
                    using (var fs = File.OpenRead(tmp))
                    using (var sha = SHA256.Create())
                        hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                    if (hash != Sha256) { File.Delete(tmp); log("Frame-rate tool: the download did not match Intel's release - not used."); return; }
                    // File.Move does not overwrite, so any existing file at ExePath is removed
                    // first.
                    if (File.Exists(ExePath)) File.Delete(ExePath);
                    File.Move(tmp, ExePath);
                    log("Frame-rate measurement ready (Intel PresentMon " + Version + "). It starts with the next game.");
                }
                catch (Exception ex) { log("Frame-rate tool could not be downloaded (" + ex.Message + "). Will try again at the next game."); }
                finally { downloading = false; }
            });
            th.IsBackground = true;
            th.Start();
        }
    }
}
