using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BeastTuner {

    /// <summary>
    /// The client of EveryRig's web service: one JSON request per call, synchronous. A refusal or a
    /// failure comes back as null/false with the reason in the out text.
    /// </summary>
    public static class Api {
        private static volatile string status = "Server: not checked yet";

        /// <summary>
        /// The one setting: EVERYRIG_API replaces the built-in address, e.g. with a local stand-in.
        /// </summary>
        private static string Base {
            get {
                string b = Environment.GetEnvironmentVariable("EVERYRIG_API");
                if (string.IsNullOrEmpty(b)) b = Brand.Api;
                return b.EndsWith("/") ? b : b + "/";
            }
        }

        /// <summary>
        /// The outcome of the last call with its time as (HH:mm). A failure never says
        /// "reachable", which the PC check looks for.
        /// </summary>
        public static string ConnectionStatus {
            get { return status; }
        }

        /// <summary>Activates or renews a key for this PC; the signed license code, or null.</summary>
        public static string Activate(string key, out string err) {
            return Field(Call("activate", new Dictionary<string, object> { { "key", key }, { "machine", License.MachineCode } }, out err), "token", ref err);
        }

        /// <summary>Reissues a license code made for the old machine code for the current one.</summary>
        public static string Migrate(string token, out string err) {
            return Field(Call("migrate", new Dictionary<string, object> { { "token", token }, { "machine", License.MachineCode }, { "old", License.OldMachineCode } }, out err), "token", ref err);
        }

        /// <summary>Frees this PC's slot of a keyed license.</summary>
        public static bool Release(string token, out string err) {
            return Call("release", new Dictionary<string, object> { { "token", token }, { "machine", License.MachineCode } }, out err) != null;
        }

        /// <summary>The license code of a purchase made with this nonce, or null while it is unpaid.</summary>
        public static string Claim(string nonce, out string err) {
            return Field(Call("claim", new Dictionary<string, object> { { "nonce", nonce }, { "machine", License.MachineCode } }, out err), "token", ref err);
        }

        /// <summary>The trial start the server keeps for this machine code (the first it saw).</summary>
        public static bool TrialStart(out DateTime start) {
            start = DateTime.MaxValue;
            string err;
            long seconds;
            if (!long.TryParse(Field(Call("trial", new Dictionary<string, object> { { "machine", License.MachineCode } }, out err), "start", ref err), out seconds)) return false;
            start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            return true;
        }

        /// <summary>The newest release: version, sha256 and notes of its setup file, and tv, the tune database version.</summary>
        public static Dictionary<string, object> Latest() {
            string err;
            return Call("latest", null, out err);
        }

        /// <summary>
        /// A game's base tune from the tune database. Only the name and the exe stems are sent.
        /// code is the HTTP status (0 without an answer) and note the reason of a failure.
        /// </summary>
        public static Dictionary<string, object> Tune(string name, List<string> exes, int dbv, out int code, out string note) {
            return Call("tune", new Dictionary<string, object> { { "name", name }, { "exes", exes.Select(SystemOps.Norm).ToList() }, { "dbv", dbv } }, out code, out note);
        }

        /// <summary>Sends a shared result in the background; only a failure is logged.</summary>
        public static void ShareAsync(string path, string kind, Dictionary<string, object> data, Action<string> log) {
            var body = new Dictionary<string, object> { { "kind", kind }, { "machine", License.MachineCode }, { "version", Version }, { "data", data } };
            new Thread(() => {
                string err;
                if (Call(path, body, out err) == null) log("Couldn't share the " + kind + " result (" + err + ").");
            }) { IsBackground = true }.Start();
        }

        /// <summary>Sends a problem report (zip is the base64 of the logs, or null); the new report id, or null.</summary>
        public static string Report(string what, string email, string zip, string note, out string err) {
            var body = new Dictionary<string, object> { { "what", what }, { "email", email }, { "zip", zip }, { "note", note }, { "machine", License.MachineCode }, { "version", Version } };
            return Field(Call("report", body, out err), "id", ref err);
        }

        /// <summary>A helper link explaining these games and this hardware, or null with the reason.</summary>
        public static string AssistLink(List<Dictionary<string, object>> games, Dictionary<string, object> hw, out string why) {
            return Field(Call("assist", new Dictionary<string, object> { { "games", games }, { "hw", hw }, { "version", Version } }, out why), "link", ref why);
        }

        private static string Version {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        private static string Field(Dictionary<string, object> answer, string name, ref string err) {
            if (answer == null) return null;
            if (answer.ContainsKey(name) && answer[name] != null) return Convert.ToString(answer[name]);
            err = "the server's answer has no " + name;
            return null;
        }

        private static Dictionary<string, object> Call(string path, Dictionary<string, object> body, out string err) {
            int code;
            return Call(path, body, out code, out err);
        }

        /// <summary>POSTs body (GET when null) and returns the JSON answer; a refusal's reason is its "error".</summary>
        private static Dictionary<string, object> Call(string path, Dictionary<string, object> body, out int code, out string err) {
            code = 0;
            err = string.Empty;
            var json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
            string text;
            try {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(Base + path);
                req.Method = body == null ? "GET" : "POST";
                req.Timeout = 20000;
                req.ReadWriteTimeout = 60000;
                req.UserAgent = "EveryRig/" + Version;
                if (body != null) {
                    byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                    req.ContentType = "application/json";
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                HttpWebResponse resp;
                try {
                    resp = (HttpWebResponse)req.GetResponse();
                } catch (WebException ex) when (ex.Response != null) {
                    // A refusal still carries its reason in the body.
                    resp = (HttpWebResponse)ex.Response;
                }
                using (resp)
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    code = (int)resp.StatusCode;
                    text = r.ReadToEnd();
                }
            } catch (Exception ex) {
                status = "Server: no answer at the last check (" + DateTime.Now.ToString("HH:mm") + ")";
                err = "no answer from the server: " + ex.Message;
                return null;
            }
            status = "Server: reachable (" + DateTime.Now.ToString("HH:mm") + ")";
            Dictionary<string, object> answer = null;
            try { answer = json.Deserialize<Dictionary<string, object>>(text); } catch { }
            if (code != 200) {
                err = answer != null && answer.ContainsKey("error") ? Convert.ToString(answer["error"]) : "the server answered HTTP " + code;
                return null;
            }
            if (answer == null) err = "the server's answer was unreadable";
            return answer;
        }
    }
}
