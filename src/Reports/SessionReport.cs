using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;

namespace BeastTuner.Reports {
    // One finished session, as laid down in a report file.
    // The file is the gamer's own log - we read it, we never own it - so this parses defensively:
    // anything that isn't there comes back empty / -1.
    internal sealed class SessionReport {
        public SessionReport() {
        }

        public static SessionReport Load(string file) {
            string text = File.ReadAllText(file);
            SessionReport report = new SessionReport();
            report.FilePath = file;
            report.Text = text;
            report.Played = File.GetLastWriteTime(file);
            // The file name is the fallback when there is no "Game:" line; a later "Game:" line
            // overrides it.
            report.Game = Path.GetFileNameWithoutExtension(file);

            // CRLF is normalised first so that a stray "\r" doesn't end up in the trimmed values.
            foreach (string line in text.Replace("\r\n", "\n").Split('\n')) {
                if (line.StartsWith("Game:", StringComparison.OrdinalIgnoreCase)) {
                    report.Game = line.Substring(5).Trim();
                } else if (line.StartsWith("Stage:", StringComparison.OrdinalIgnoreCase)) {
                    report.Stage = line.Substring(6).Trim();
                } else if (line.StartsWith("Advice:", StringComparison.OrdinalIgnoreCase)) {
                    report.Advice = line.Substring(7).Trim();
                } else if (line.StartsWith("Played:", StringComparison.OrdinalIgnoreCase)) {
                    Match minutes = Regex.Match(line, "for\\s+(\\d+)\\s+min", RegexOptions.IgnoreCase);

                    if (minutes.Success) {
                        // If this fails, Minutes stays at 0, not -1.
                        int.TryParse(minutes.Groups[1].Value, out report.Minutes);
                    }

                    Match stamp = Regex.Match(line, "(\\d{4}-\\d{2}-\\d{2}\\s+\\d{2}:\\d{2})");
                    DateTime value;

                    // Parsed exactly in the invariant culture; a line without a stamp keeps the
                    // file's write time.
                    if (stamp.Success && DateTime.TryParseExact(stamp.Groups[1].Value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out value)) {
                        report.Played = value;
                    }
                } else if (line.StartsWith("Frames:", StringComparison.OrdinalIgnoreCase)) {
                    Match frames = FramesRx.Match(line);

                    if (frames.Success) {
                        // A group that doesn't parse becomes -1 rather than throwing.
                        report.AvgFps = ParseNumber(frames.Groups[1].Value);
                        report.Low1Fps = ParseNumber(frames.Groups[2].Value);
                        report.Low01Fps = ParseNumber(frames.Groups[3].Value);
                        report.SpikesPerMinute = ParseNumber(frames.Groups[4].Value);
                    }
                } else if (line.StartsWith("GPU:", StringComparison.OrdinalIgnoreCase)) {
                    Match gpu = GpuRx.Match(line);

                    if (gpu.Success) {
                        report.GpuMaxTemp = ParseNumber(gpu.Groups[1].Value);

                        // Temperatures in Fahrenheit are turned into Celsius: 176 °F becomes 80.
                        if (gpu.Groups[2].Value.Equals("°F", StringComparison.OrdinalIgnoreCase)) {
                            report.GpuMaxTemp = (report.GpuMaxTemp - 32.0) * 5.0 / 9.0;
                        }
                    }
                }
            }

            return report;
        }

        static double ParseNumber(string text) {
            double value;
            return !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? -1.0 : value;
        }

        /// <summary>
        /// The capture groups also allow commas, but ParseNumber uses the invariant culture, so
        /// "1,5" gives -1.
        /// </summary>
        static readonly Regex FramesRx = new Regex("avg\\s+([\\d.,]+)\\s+fps\\s+1%\\s+low\\s+([\\d.,]+)\\s+0\\.1%\\s+low\\s+([\\d.,]+).*?stutter\\s+spikes\\s+\\d+\\s+\\(([\\d.,]+)\\s+per\\s+minute\\)", RegexOptions.IgnoreCase);
        static readonly Regex GpuRx = new Regex("GPU:\\s+temp\\s+avg.*?/\\s*max\\s+([\\d.,]+)\\s*(\\u00B0[FC])?", RegexOptions.IgnoreCase);

        public DateTime Played;
        public int Minutes;
        public string Game = string.Empty;
        public string Stage = string.Empty;
        public string Advice = string.Empty;
        public string Text = string.Empty;
        public string FilePath = string.Empty;
        /// <summary>
        /// -1 marks a value that wasn't found; Summary treats anything not above 0 as missing.
        /// </summary>
        public double AvgFps = -1.0;
        public double Low1Fps = -1.0;
        public double Low01Fps = -1.0;
        public double SpikesPerMinute = -1.0;
        public double GpuMaxTemp = -1.0;

        public string Summary {
            get {
                return Played.ToString("yyyy-MM-dd HH:mm") + "  " + Game + "  |  " + (Stage.Length != 0 ? Stage : "stage n/a") + "  |  " + (!(AvgFps > 0.0) ? "FPS n/a" : AvgFps.ToString("0", CultureInfo.InvariantCulture) + " fps");
            }
        }
    }
}
