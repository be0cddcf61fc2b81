/*
 * Shows free system RAM, the GPU shader cache size and a per-program list of graphics memory use,
 * with buttons to free RAM, clear the cache and refresh. Slow work (the VRAM list, freeing RAM,
 * deleting cache files) runs off the UI thread through RunInBackground or Engine.FreeRamAsync.
 * Every result comes back through OnUi, which posts to the UI thread only while the form still
 * exists. Each button is disabled while its work runs and re-enabled in the posted update, so the
 * same action never runs twice at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace BeastTuner
{
    // "VRAM & cache": which programs hold graphics memory, free RAM now, and the GPU shader cache.
    // VRAM is only listed (nothing can free it); Free RAM empties Windows' standby cache in system RAM.
    public class MemoryForm : Form
    {
        readonly Engine eng;
        readonly ListView list = new ListView();
        readonly Label ramLine = new Label(), cacheLine = new Label(), status = new Label();
        /// <summary>
        /// Each action button sits beside the line it updates: Free RAM by the RAM line, Clear by
        /// the cache line and Refresh by the status line.
        /// </summary>
        readonly BigButton freeBtn = new BigButton("Free RAM", "♻"), clearBtn = new BigButton("Clear shader cache", "✕"), refreshBtn = new BigButton("Refresh", "↻");

        public MemoryForm(Engine e)
        {
            eng = e;
            Text = "EveryRig™ - VRAM, RAM and shader cache";
            Icon = IconFactory.LoadAppIcon(0);
            AutoScaleMode = AutoScaleMode.None; float f = Ui.DpiScale(this);
            ClientSize = new Size((int)(780 * f), (int)(600 * f));
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 10.5f);
            Ui.FitToScreen(this);

            // The text lines fill the left column and the 220-wide right column holds the buttons.
            // The rows are the header, the list taking all spare height, then the RAM, cache and
            // status lines.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding((int)(14 * f)), ColumnCount = 2, RowCount = 5, BackColor = IconFactory.Background };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220 * f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64 * f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48 * f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48 * f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48 * f));
            Controls.Add(root);

            Label head = new Label { Dock = DockStyle.Fill, ForeColor = IconFactory.MutedText,
                Text = "Graphics memory (VRAM) is the card's own memory: what a game holds there doesn't touch system RAM, and nothing can free it - it is only listed here. Close a program to give its VRAM back." };
            root.Controls.Add(head, 0, 0); root.SetColumnSpan(head, 2);

            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true; list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            list.BackColor = Ui.InputBack; list.ForeColor = IconFactory.TextColor; list.BorderStyle = BorderStyle.None;
            list.Columns.Add("Program", (int)(360 * f)); list.Columns.Add("PID", (int)(90 * f)); list.Columns.Add("VRAM", (int)(140 * f));
            root.Controls.Add(list, 0, 1); root.SetColumnSpan(list, 2);

            ramLine.Dock = cacheLine.Dock = status.Dock = DockStyle.Fill;
            ramLine.TextAlign = cacheLine.TextAlign = status.TextAlign = ContentAlignment.MiddleLeft;
            status.ForeColor = IconFactory.Accent; status.UseMnemonic = false;   // "VRAM & cache window" in the Free RAM line is text, not a shortcut
            foreach (BigButton b in new[] { freeBtn, clearBtn, refreshBtn }) b.FontPt = 10.5F;
            root.Controls.Add(ramLine, 0, 2); root.Controls.Add(freeBtn, 1, 2);
            root.Controls.Add(cacheLine, 0, 3); root.Controls.Add(clearBtn, 1, 3);
            root.Controls.Add(status, 0, 4); root.Controls.Add(refreshBtn, 1, 4);

            freeBtn.Click += delegate
            {
                freeBtn.Enabled = false;
                status.Text = "Freeing RAM...";
                // The callback may arrive on another thread, so it goes through OnUi before
                // re-enabling the button, showing the message and re-reading free RAM.
                eng.FreeRamAsync("VRAM & cache window", delegate(string msg) { OnUi(delegate { freeBtn.Enabled = true; status.Text = msg; ShowRam(); }); });
            };
            clearBtn.Click += delegate
            {
                // Nothing is cleared unless the user answers Yes.
                if (MessageBox.Show(this, "Clear the GPU shader cache? It is safe: each game rebuilds what it needs, so its next start loads a little slower.",
                        "EveryRig™", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                clearBtn.Enabled = false;
                status.Text = "Clearing the shader cache...";
                RunInBackground(delegate
                {
                    string msg;
                    // The value from Clear is divided by 1048576 to show megabytes, so 52428800
                    // shows as ~50 MB. Any exception becomes the status message instead.
                    try { msg = "Shader cache cleared (~" + (ShaderCache.Clear(eng.Log) / 1048576L) + " MB). Each game's next start loads a little slower."; }
                    catch (Exception ex) { msg = "Clearing the shader cache failed: " + ex.Message; }
                    // Re-reads the cache size so the line shows what is left after clearing.
                    OnUi(delegate { clearBtn.Enabled = true; status.Text = msg; ShowCache(); });
                });
            };
            refreshBtn.Click += delegate { RefreshAll(); };
            // The first refresh waits for Shown, so the window appears before the VRAM list is
            // gathered.
            Shown += delegate { RefreshAll(); };
        }

        void RefreshAll()
        {
            // Refresh stays disabled until the list is rebuilt, so two refreshes never fill the
            // list at the same time.
            refreshBtn.Enabled = false;
            // The RAM and cache lines are read right here on the UI thread; only the VRAM list is
            // gathered in the background.
            ShowRam();
            ShowCache();
            RunInBackground(delegate
            {
                string error;
                // error is set when per-program VRAM can't be read; whatever users holds is still
                // listed.
                List<MemTools.VramUser> users = MemTools.VramUsers(out error);
                OnUi(delegate
                {
                    // BeginUpdate and EndUpdate hold off repainting while the list is cleared and
                    // refilled.
                    list.BeginUpdate();
                    list.Items.Clear();
                    foreach (MemTools.VramUser u in users)
                        list.Items.Add(new ListViewItem(new[] { u.Name, u.Pid.ToString(), u.MB >= 1024 ? (u.MB / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " GB" : u.MB.ToString("0", CultureInfo.InvariantCulture) + " MB" }));
                    // The error replaces whatever the status line held, such as the last Free RAM
                    // result.
                    if (error != null) status.Text = "VRAM per program can't be read here: " + error;
                    list.EndUpdate();
                    refreshBtn.Enabled = true;
                });
            });
        }

        void ShowRam()
        {
            double free = MemTools.FreeRamGB();
            // A negative value from FreeRamGB is shown as unknown.
            ramLine.Text = "System RAM free now: " + (free < 0 ? "unknown" : free.ToString("0.0", CultureInfo.InvariantCulture) + " GB");
        }

        void ShowCache()
        {
            cacheLine.Text = "GPU shader cache: " + ShaderCache.SizeText();
        }

        // Work that can take seconds (performance counters, deleting files) runs off the UI thread.
        static void RunInBackground(ThreadStart work)
        {
            Thread t = new Thread(work);
            // A background thread won't keep the process running if the window closes while the
            // work is still going.
            t.IsBackground = true;
            t.Start();
        }

        // Results come back only while the window is still open.
        void OnUi(MethodInvoker update)
        {
            // An update for a form that was disposed before the work ended is dropped; the catch
            // also swallows the failure if the handle goes away between the check and BeginInvoke.
            try { if (!IsDisposed) BeginInvoke(update); }
            catch { }
        }
    }
}
