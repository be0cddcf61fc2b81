// Stand-in for the program's web service (Brand.Api in src/BeastTuner.cs), which can't be had here.
// Start: mono WebService.exe <port> <data folder>. It listens on http://127.0.0.1:<port>/ and, with the certificate
// cert.sh made, https://127.0.0.1:<port + 1000>/ only, and answers the calls src/Api.cs makes (JSON in, JSON out) and
// the update download from what it is sent and what it keeps in the data folder:
//   POST trial   the trial start it first saw for a machine code (kept in trials.json)
//   GET  latest  the newest EveryRig-Setup-<version>.exe put in the data folder: version, its sha256 and the notes
//                from the .txt of the same name; tv is the version of the tune database
//   POST tune    a game's base tune from tunes.json, the small tune database shipped beside this program
//   POST share   appends each shared result to shared.jsonl
//   POST report  keeps the report as reports/<id>.json (logs as <id>.zip) and answers the new id
//   POST assist  keeps the games and hardware it is sent as assist/<id>.json and answers a link to GET assist/<id>,
//                a page of those games with their base tunes
//   GET  download/<version>  the file EveryRig-Setup-<version>.exe
// As a licence server it always refuses (activate, migrate, release); as a store it answers unpaid (claim).
// A refusal or failure answers a 4xx status with {"error": "..."}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class WebService
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static string data;

    static int Main(string[] args)
    {
        int port;
        if (args.Length != 2 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: mono WebService.exe <port> <data folder>");
            return 2;
        }
        data = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(data);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        // Mono's HttpListener takes the certificate of an HTTPS port from <port>.cer and .pvk in this folder when it
        // starts; they are removed again once it listens.
        string certs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
        string[] exts = { ".cer", ".pvk" };
        foreach (string ext in exts)
            File.Copy(Path.Combine(certs, "127.0.0.1" + ext), Path.Combine(certs, (port + 1000) + ext), true);
        listener.Prefixes.Add("https://127.0.0.1:" + (port + 1000) + "/");
        listener.Start();
        foreach (string ext in exts)
            File.Delete(Path.Combine(certs, (port + 1000) + ext));
        Console.WriteLine("EveryRig web service stand-in on " + string.Join(" and ", listener.Prefixes) + " - data in " + data);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            string call = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath.Trim('/');
            int status = 200;
            object answer;
            try
            {
                var body = new Dictionary<string, object>();
                if (ctx.Request.HttpMethod == "POST")
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        body = Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd()) ?? body;
                answer = Answer(call, body, ctx.Request.Url, ref status);
            }
            catch (Exception ex)
            {
                status = 400;
                answer = Error("bad request: " + ex.Message);
            }
            // A string answer is a page, bytes are a file; everything else goes out as JSON.
            byte[] bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? Json.Serialize(answer));
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = answer is byte[] ? "application/octet-stream" : (answer is string ? "text/plain" : "application/json") + "; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + call + " -> " + status);
        }
    }

    static object Answer(string call, Dictionary<string, object> body, Uri url, ref int status)
    {
        switch (call)
        {
            case "POST activate":
                status = 403;
                return Error("unknown key");
            case "POST migrate":
            case "POST release":
                status = 403;
                return Error("unknown license");
            case "POST claim":
                status = 402;
                return Error("not paid");
            case "POST trial":
                string machine = Text(body, "machine");
                if (machine.Length == 0)
                {
                    status = 400;
                    return Error("no machine code sent");
                }
                var trials = File.Exists(Store("trials.json")) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Store("trials.json"))) : new Dictionary<string, object>();
                // The first start seen is kept for good: asking again never moves it.
                if (!trials.ContainsKey(machine))
                {
                    trials[machine] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    File.WriteAllText(Store("trials.json"), Json.Serialize(trials));
                }
                return new Dictionary<string, object> { { "start", trials[machine] } };
            case "GET latest":
                return Latest();
            case "POST tune":
                return Tune(Text(body, "name"), body.ContainsKey("exes") ? (IList)body["exes"] : new ArrayList());
            case "POST share":
                File.AppendAllText(Store("shared.jsonl"), Json.Serialize(body) + "\n");
                return new Dictionary<string, object> { { "ok", true } };
            case "POST report":
                string id = NextId("reports");
                string zip = Text(body, "zip");
                if (zip.Length > 0) File.WriteAllBytes(Store("reports", id + ".zip"), Convert.FromBase64String(zip));
                body.Remove("zip");
                File.WriteAllText(Store("reports", id + ".json"), Json.Serialize(body));
                return new Dictionary<string, object> { { "id", id } };
            case "POST assist":
                var games = body.ContainsKey("games") ? body["games"] as IList : null;
                if (games == null || games.Count == 0)
                {
                    status = 400;
                    return Error("no games sent");
                }
                string page = NextId("assist");
                File.WriteAllText(Store("assist", page + ".json"), Json.Serialize(body));
                return new Dictionary<string, object> { { "link", url.GetLeftPart(UriPartial.Authority) + "/assist/" + page } };
        }
        if (call.StartsWith("GET assist/") && File.Exists(Store("assist", call.Substring(11) + ".json")))
            return AssistPage(Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Store("assist", call.Substring(11) + ".json"))));
        if (call.StartsWith("GET download/") && File.Exists(Store("EveryRig-Setup-" + call.Substring(13) + ".exe")))
            return File.ReadAllBytes(Store("EveryRig-Setup-" + call.Substring(13) + ".exe"));
        status = 404;
        return Error("no such call: " + call);
    }

    static Dictionary<string, object> Latest()
    {
        var answer = new Dictionary<string, object> { { "tv", TuneDb()["dbv"] } };
        Version v;
        // "EveryRig-Setup-" is 15 characters; files whose rest is no version are left out.
        var newest = Directory.GetFiles(data, "EveryRig-Setup-*.exe")
            .Select(f => Path.GetFileNameWithoutExtension(f).Substring(15))
            .Where(s => Version.TryParse(s, out v))
            .OrderByDescending(s => Version.Parse(s)).FirstOrDefault();
        if (newest == null) return answer;
        string setup = Store("EveryRig-Setup-" + newest + ".exe"), notes = Path.ChangeExtension(setup, ".txt");
        answer["version"] = newest;
        using (var sha = SHA256.Create())
        using (var s = File.OpenRead(setup))
            answer["sha256"] = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", string.Empty).ToLowerInvariant();
        answer["notes"] = File.Exists(notes) ? File.ReadAllText(notes).Trim() : string.Empty;
        return answer;
    }

    // A game matches an entry by any exe stem, or by the letters and digits of its name.
    static Dictionary<string, object> Tune(string name, IList exes)
    {
        var db = TuneDb();
        var stems = exes.Cast<object>().Select(Stem).ToList();
        foreach (Dictionary<string, object> g in (IList)db["games"])
        {
            if (!((IList)g["exes"]).Cast<object>().Any(e => stems.Contains(Stem(e))) && Letters(g["title"]) != Letters(name)) continue;
            var tune = new Dictionary<string, object>(g);
            tune.Remove("exes");
            tune["found"] = true;
            tune["dbv"] = db["dbv"];
            return tune;
        }
        return new Dictionary<string, object> { { "found", false }, { "title", name }, { "dbv", db["dbv"] } };
    }

    static string AssistPage(Dictionary<string, object> sent)
    {
        var hw = sent.ContainsKey("hw") ? sent["hw"] as Dictionary<string, object> : null;
        var sb = new StringBuilder("EveryRig helper page\n\n");
        if (hw != null) sb.Append("Hardware: GPU " + Text(hw, "gpu") + ", " + Text(hw, "vram") + " GB VRAM; CPU " + Text(hw, "cpu") + "\n\n");
        sb.Append("Games and their base tunes:\n");
        foreach (Dictionary<string, object> game in (IList)sent["games"])
        {
            var exes = game.ContainsKey("exes") ? (IList)game["exes"] : new ArrayList();
            var tune = Tune(Text(game, "name"), exes);
            sb.Append("- " + Text(game, "name") + " (" + string.Join(", ", exes.Cast<object>()) + "): "
                + ((bool)tune["found"] ? "stage " + tune["stage"] + ", CPU " + tune["cpu"] + ", VR " + tune["vrstage"] + ", " + tune["policy"] : "not in the tune database - everyday stage") + "\n");
        }
        return sb.ToString();
    }

    static Dictionary<string, object> TuneDb()
    {
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tunes.json")));
    }

    // Ids count up from 1 in each folder.
    static string NextId(string folder)
    {
        Directory.CreateDirectory(Store(folder));
        int n;
        return (Directory.GetFiles(Store(folder), "*.json").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
    }

    static string Store(params string[] parts)
    {
        return Path.Combine(new[] { data }.Concat(parts).ToArray());
    }

    static string Stem(object exe)
    {
        string s = Convert.ToString(exe).ToLowerInvariant();
        s = s.Substring(s.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        return s.EndsWith(".exe") ? s.Substring(0, s.Length - 4) : s;
    }

    static string Letters(object text)
    {
        return new string(Convert.ToString(text).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    static string Text(Dictionary<string, object> d, string key)
    {
        return d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key]) : string.Empty;
    }

    static Dictionary<string, object> Error(string text)
    {
        return new Dictionary<string, object> { { "error", text } };
    }
}
