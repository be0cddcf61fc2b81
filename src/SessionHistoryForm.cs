/*
 * Lists saved session reports from the sessions folder under the log directory, newest first, and
 * shows either one report's text or a before/after comparison of two. The selection drives the
 * lower box: exactly one selected item shows its text, and two plus the button build a comparison.
 * Reports are loaded once, in the constructor, and each list item's Tag holds its SessionReport,
 * which is how both handlers get back to the data. Nothing is written: the form only reads files
 * and formats text.
 */
using BeastTuner.Reports;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BeastTuner
{
    public sealed class SessionHistoryForm : Form
    {
        private readonly ListView _list = new ListView();
        private readonly TextBox _report = new TextBox();
        /// <summary>
        /// The top text; LoadSessions appends the count of reports that could not be read.
        /// </summary>
        private readonly Label _scope = new Label();
        private readonly Button _compareButton = new Button();
        /// <summary>
        /// Reports that loaded, in the same order as the list items.
        /// </summary>
        private readonly List<SessionReport> _entries = new List<SessionReport>();

        public SessionHistoryForm()
        {
            IconFactory.ApplyDarkStyle(this);
            Text = "TellaVan™ - Tune history and validation";
            Icon = IconFactory.LoadAppIcon(0);
            BackColor = IconFactory.Background;
            ForeColor = IconFactory.TextColor;
            Font = new Font("Segoe UI", 10.5f);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(800, 540);
            ClientSize = new Size(980, 680);

            _scope.Text = "Choose two reports for the same game to compare. For a useful before/after test, keep the scene, resolution and game settings alike. Only saved sessions are compared; this never changes a profile or tune.";
            _scope.ForeColor = IconFactory.MutedText;
            _scope.Dock = DockStyle.Top;
            _scope.Height = 54;
            _scope.Padding = new Padding(12, 8, 12, 4);
            Controls.Add(_scope);

            _list.Dock = DockStyle.Top;
            _list.Height = 250;
            _list.View = View.Details;
            _list.FullRowSelect = true;
            // MultiSelect allows the two selections a comparison needs, and HideSelection off
            // keeps them visible while the button has focus.
            _list.MultiSelect = true;
            _list.HideSelection = false;
            _list.Columns.Add("Date", 145);
            _list.Columns.Add("Game", 260);
            _list.Columns.Add("Stage", 230);
            _list.Columns.Add("Average FPS", 110);
            _list.Columns.Add("1% low", 90);
            // Fires on every selection change; anything but a single selected item is ignored, so
            // a comparison stays shown while two items remain selected.
            _list.SelectedIndexChanged += delegate { ShowSelectedReport(); };
            Controls.Add(_list);
            _list.BringToFront();

            _compareButton.Text = "Compare selected sessions";
            _compareButton.Dock = DockStyle.Top;
            _compareButton.Height = 38;
            _compareButton.Click += delegate { CompareSelected(); };
            Controls.Add(_compareButton);
            _compareButton.BringToFront();

            _report.Dock = DockStyle.Fill;
            _report.Multiline = true;
            _report.ReadOnly = true;
            _report.ScrollBars = ScrollBars.Vertical;
            _report.BackColor = IconFactory.Surface;
            _report.ForeColor = IconFactory.TextColor;
            _report.BorderStyle = BorderStyle.FixedSingle;
            _report.Font = new Font("Consolas", 10f);
            Controls.Add(_report);
            // Docking takes the front control last, so each row is brought to the front as it is added: the top rows
            // stack in the order added and the report box fills what they leave instead of lying under them.
            _report.BringToFront();

            // Loading comes last because it writes into _report and _scope, which must already be
            // set up.
            LoadSessions();
        }

        private void LoadSessions()
        {
            string root = Path.Combine(Store.LogDir, "sessions");
            // Without the folder the list stays empty and only this message shows.
            if (!Directory.Exists(root))
            {
                _report.Text = "No saved session reports yet.";
                return;
            }

            int unreadable = 0;
            string[] files;
            try
            {
                // index.txt is left out of the list; every other .txt file is taken as a report.
                files = Directory.GetFiles(root, "*.txt").Where(delegate(string p)
                {
                    return !Path.GetFileName(p).Equals("index.txt", StringComparison.OrdinalIgnoreCase);
                })
                .OrderByDescending(File.GetLastWriteTime).Take(200).ToArray();
            }
            catch (Exception ex)
            {
                // Only the exception's type name is shown, and the list stays empty.
                _report.Text = "Session reports could not be listed: " + ex.GetType().Name;
                return;
            }
            // Bounded selection/display set only; all valid reports remain on disk.
            foreach (string file in files)
            {
                // Only IOException and UnauthorizedAccessException are counted as unreadable here;
                // any other exception from Load passes out of the constructor.
                try { _entries.Add(SessionReport.Load(file)); }
                catch (IOException) { unreadable++; }
                catch (UnauthorizedAccessException) { unreadable++; }
            }

            foreach (SessionReport entry in _entries)
            {
                ListViewItem item = new ListViewItem(entry.Played.ToString("yyyy-MM-dd HH:mm"));
                item.SubItems.Add(entry.Game);
                item.SubItems.Add(entry.Stage);
                // Values of zero or less show "-"; format "0" rounds to a whole number, so 59.6
                // shows as 60, and the invariant culture keeps the format the same on every
                // locale.
                item.SubItems.Add(entry.AvgFps > 0 ? entry.AvgFps.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "-");
                item.SubItems.Add(entry.Low1Fps > 0 ? entry.Low1Fps.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "-");
                item.Tag = entry;
                _list.Items.Add(item);
            }

            // With entries loaded the report box starts empty until one item is selected.
            if (_entries.Count == 0)
            {
                _report.Text = "No readable session reports yet. Reports are saved after games lasting at least two minutes when Session Reports is enabled.";
            }
            if (unreadable > 0)
            {
                // The count goes on the top text so it stays visible whatever the report box
                // shows.
                _scope.Text += "  (" + unreadable + " report(s) could not be read.)";
            }
        }

        private void ShowSelectedReport()
        {
            // With none or two selected nothing changes, which keeps a comparison on screen.
            if (_list.SelectedItems.Count != 1) return;
            SessionReport entry = _list.SelectedItems[0].Tag as SessionReport;
            if (entry != null) _report.Text = entry.Text;
        }

        private void CompareSelected()
        {
            if (_list.SelectedItems.Count != 2)
            {
                MessageBox.Show(this, "Select exactly two saved sessions to compare.", "TellaVan™", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SessionReport a = _list.SelectedItems[0].Tag as SessionReport;
            SessionReport b = _list.SelectedItems[1].Tag as SessionReport;
            if (a == null || b == null) return;
            // Game names are compared without case, so "Doom" and "DOOM" count as the same game.
            if (!string.Equals(a.Game, b.Game, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Choose two reports for the same game.", "TellaVan™", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
            }

            // The list runs newest first, so the first selected item is usually the newer; the
            // swap makes a the older session, and equal times keep the selection order.
            if (a.Played > b.Played) { SessionReport temp = a; a = b; b = temp; }
            _report.Text = BuildComparison(a, b);
        }

        private static string BuildComparison(SessionReport before, SessionReport after)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("GUIDED BEFORE / AFTER REVIEW");
            sb.AppendLine(before.Game + "  |  same scene/settings recommended");
            sb.AppendLine("Before: " + before.Played.ToString("yyyy-MM-dd HH:mm") + "  |  " + before.Stage + "  |  " + before.Minutes + " min");
            sb.AppendLine("After:  " + after.Played.ToString("yyyy-MM-dd HH:mm") + "  |  " + after.Stage + "  |  " + after.Minutes + " min");
            sb.AppendLine();

            AppendDelta(sb, "Average FPS", before.AvgFps, after.AvgFps, "fps");
            AppendDelta(sb, "1% low", before.Low1Fps, after.Low1Fps, "fps");
            AppendDelta(sb, "0.1% low", before.Low01Fps, after.Low01Fps, "fps");
            // zeroIsValue is set only here, since a session with no stutter spikes is a real
            // result rather than a missing one.
            AppendDelta(sb, "Stutter spikes / minute", before.SpikesPerMinute, after.SpikesPerMinute, "", true);
            AppendDelta(sb, "GPU maximum temperature", before.GpuMaxTemp, after.GpuMaxTemp, "°C");

            sb.AppendLine();
            if (before.Minutes > 0 && after.Minutes > 0)
            {
                // The caution shows when one session is under half or over twice the other; 10 and
                // 20 minutes give no caution, 10 and 25 do.
                if (after.Minutes < before.Minutes / 2 || after.Minutes > before.Minutes * 2) sb.AppendLine("Caution: session lengths differ substantially, so compare results carefully.");
            }

            // Missing FPS is checked first, so the percent checks below always work from two
            // positive averages.
            if (before.AvgFps <= 0 || after.AvgFps <= 0)
            {
                sb.AppendLine("Recommendation: no frame-rate result is available for both runs. Enable frame-rate measuring and repeat the same scene.");
            }
            else if (PercentChange(before.AvgFps, after.AvgFps) <= -3)
            {
                sb.AppendLine("Recommendation: the newer session averaged at least 3% lower FPS. Consider returning to the earlier stage, then repeat the test.");
            }
            else if (PercentChange(before.AvgFps, after.AvgFps) >= 3)
            {
                sb.AppendLine("Recommendation: average FPS improved by at least 3%. Check 1% lows, stutter and temperature before keeping the new stage.");
            }
            else
            {
                sb.AppendLine("Recommendation: average FPS changed by less than 3%. Prefer the stage with better lows, less stutter, and lower temperature.");
            }

            if (before.Advice.Length > 0 || after.Advice.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Existing session guidance:");
                if (before.Advice.Length > 0) sb.AppendLine("Before: " + before.Advice);
                if (after.Advice.Length > 0) sb.AppendLine("After:  " + after.Advice);
            }

            sb.AppendLine();
            sb.AppendLine("This comparison is informational only. It does not change any profile or hardware setting.");
            return sb.ToString();
        }

        /// <summary>
        /// Change relative to the older value: 80 fps to 88 fps gives +10; a before value of zero
        /// or less gives 0 instead of dividing by zero.
        /// </summary>
        private static double PercentChange(double before, double after)
        {
            return before <= 0 ? 0 : ((after - before) * 100d) / before;
        }

        // A value below 0 was not in the report; 0 counts only where zeroIsValue (no stutter
        // spikes), elsewhere it means nothing was measured.
        private static void AppendDelta(StringBuilder sb, string name, double before, double after, string unit, bool zeroIsValue = false)
        {
            // && binds tighter than ||, so zeros count as missing only when zeroIsValue is false:
            // spikes going from 0 to 2.5 are printed, an FPS of 0 is not.
            if (before < 0 || after < 0 || !zeroIsValue && (before == 0 || after == 0))
            {
                sb.AppendLine(name + ": not available in both reports");
                return;
            }
            double delta = after - before;
            // One decimal place, a signed delta and the unit without a space: 80 and 88 fps give
            // "Average FPS: 80.0fps -> 88.0fps (+8.0fps)"; the invariant culture keeps "." as the
            // decimal mark.
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}: {1:0.0}{2} -> {3:0.0}{2} ({4:+0.0;-0.0;0.0}{2})", name, before, unit, after, delta));
        }
    }
}
