using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BeastTuner
{
    public class PcHealthForm : Form
    {
        private readonly Engine eng;
        private readonly Panel list;
        private readonly Label heading;
        private readonly ToolTip tips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 450 };

        public PcHealthForm(Engine e)
        {
            Ui.FitToScreen(this);
            eng = e;
            Text = "TellaVan™ - PC check";
            this.Icon = IconFactory.LoadAppIcon(0);
            AutoScaleMode = AutoScaleMode.None;
            var s = Ui.DpiScale(this);
            var wa = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(Math.Min((int)(900 * s), (int)(wa.Width * 0.92)), Math.Min((int)(760 * s), (int)(wa.Height * 0.90)));
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor;
            Font = new Font("Segoe UI", 11.5f);

            var foot = new Panel { Dock = DockStyle.Bottom, Height = (int)(72 * s), BackColor = IconFactory.Background };

            var recheck = new BigButton("Check again", "↻") { Dock = DockStyle.None, FontPt = 12f };

            var fix = new BigButton("Fix Windows settings", "⚙") { Dock = DockStyle.None, FontPt = 12f };

            var close = new BigButton("Close") { Dock = DockStyle.None, FontPt = 12f };
            foot.Controls.Add(recheck); foot.Controls.Add(fix); foot.Controls.Add(close);
            foot.Layout += (a, b) =>
            {
                int bw = (int)(230 * s), bh = (int)(48 * s), m = (int)(18 * s);
                int top = (foot.Height - bh) / 2;
                close.SetBounds(foot.Width - m - bw, top, bw, bh);
                fix.SetBounds(foot.Width - m - 2 * bw - (int)(12 * s), top, bw, bh);
                recheck.SetBounds(m, top, bw, bh);
            };
            tips.SetToolTip(recheck, "Run every check again.");
            tips.SetToolTip(fix, "Opens the Windows fixes with the recommended ones already switched on - review them, then Save changes. Each can be switched back (Undo all).");

            heading = new Label { Dock = DockStyle.Top, Height = (int)(40 * s), ForeColor = IconFactory.MutedText, Padding = new Padding((int)(18 * s), (int)(12 * s), 0, 0), Text = "Checking this PC..." };
            list = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = IconFactory.Background };
            Controls.Add(list);
            Controls.Add(heading);
            Controls.Add(foot);

            recheck.Click += (a, b) => Run();
            fix.Click += (a, b) => { using (var tf = new TweaksForm(eng, true)) tf.ShowDialog(this); Run(); };
            close.Click += (a, b) => Close();
            Shown += (a, b) => Run();
            tips.Active = e.Cfg.Settings.ShowTooltips;
        }

        private void Run()
        {
            heading.Text = "Checking this PC (a few seconds)...";
            // Clearing alone does not dispose the old rows: each is disposed, a label with its font.
            foreach (Control old in list.Controls.Cast<Control>().ToArray()) { if (old is Label) old.Font.Dispose(); old.Dispose(); }
            list.Controls.Clear();
            var th = new System.Threading.Thread(() =>
            {
                List<HealthItem> items;
                try { items = PcHealth.Run(eng); }
                catch (Exception ex) { items = new List<HealthItem> { new HealthItem { Level = 1, Title = "Check failed", Detail = ex.Message } }; }
                try { this.BeginInvoke(new Action(() => ShowItems(items))); } catch { }
            }) { IsBackground = true };
            th.Start();
        }

        private void ShowItems(List<HealthItem> items)
        {
            float s = Ui.DpiScale(this);
            list.SuspendLayout();
            foreach (Control old in list.Controls.Cast<Control>().ToArray()) { if (old is Label) old.Font.Dispose(); old.Dispose(); }
            list.Controls.Clear();
            int y = (int)(6 * s);
            int innerW = list.ClientSize.Width - (int)(40 * s);
            foreach (var it in items.OrderByDescending(i => i.Level))
            {
                Color c = it.Level == 2 ? IconFactory.Danger : it.Level == 1 ? IconFactory.Warning : IconFactory.Good;
                var dot = new Label { Text = it.Level == 0 ? "✓" : "!", ForeColor = c, Font = new Font("Segoe UI Symbol", 15f, FontStyle.Bold), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
                dot.SetBounds((int)(14 * s), y, (int)(30 * s), (int)(30 * s));
                var title = new Label { Text = it.Title, Font = new Font("Segoe UI Semibold", 12f), AutoSize = false, ForeColor = IconFactory.TextColor };
                int tw = innerW - (int)(60 * s) - (it.ActionText == null ? 0 : (int)(170 * s));
                title.SetBounds((int)(52 * s), y, tw, (int)(26 * s));
                var det = new Label { Text = it.Detail, ForeColor = IconFactory.MutedText, AutoSize = false, Font = new Font("Segoe UI", 10.5f) };
                int dh = TextRenderer.MeasureText(it.Detail, det.Font, new Size(tw, 1000), TextFormatFlags.WordBreak).Height + (int)(4 * s);
                det.SetBounds((int)(52 * s), y + (int)(26 * s), tw, dh);
                list.Controls.Add(dot); list.Controls.Add(title); list.Controls.Add(det);
                if (it.ActionText != null)
                {
                    var btn = new BigButton(it.ActionText) { Dock = DockStyle.None, FontPt = 10.5f };
                    btn.SetBounds(innerW - (int)(150 * s), y + (int)(4 * s), (int)(160 * s), (int)(36 * s));
                    btn.Click += (a, b) =>
                    {
                        if (it.Action != null) it.Action();
                        else if (it.ActionUrl != null) Launcher.OpenUrl(it.ActionUrl);
                    };
                    list.Controls.Add(btn);
                }
                y += Math.Max((int)(40 * s), (int)(28 * s) + dh) + (int)(12 * s);
            }
            list.ResumeLayout();
            int bad = items.Count(i => i.Level == 2), warn = items.Count(i => i.Level == 1);
            int score = Math.Max(0, 100 - bad * 10 - warn * 3);
            heading.Text = "Rig score " + score + "/100     " +
                (bad + warn == 0 ? "- all good, nothing to fix." :
                "- " + (bad > 0 ? bad + " to fix, " : "") + warn + " worth a look. Clear the red items and check again to raise it.");
            heading.ForeColor = score >= 90 ? IconFactory.Good : score >= 70 ? IconFactory.Warning : IconFactory.Danger;
            eng.Log("PC check: rig score " + score + "/100, " + bad + " to fix, " + warn + " worth a look.");
        }
    }
}
