/*
 * A dialog that shows each Windows tweak as a switch beside a live state label and its
 * explanation, and writes back only the switches the user changed. Each row keeps the Windows
 * state it last read or applied. Every preview and every save compares the switch against that
 * stored state. The body panel's Layout handler places the intro, the group headings, the rows and
 * the closing note by measuring wrapped text, so the form can be resized freely. Save and Undo all
 * both persist engine.State and rewrite the restore batch file afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;

namespace BeastTuner
{
	/// <summary>
	/// Windows Tweaks dialog: each optimization and each optional service change is a switch with its
	/// explanation. Save changes applies the switches that changed; Undo all puts back every setting
	/// that was changed.
	/// </summary>
	public class TweaksForm : Form
	{
		/// <summary>
		/// Supplies the shared State that tweaks are backed up into and the Log that each applied
		/// change is written to.
		/// </summary>
		private readonly Engine engine;
		/// <summary>
		/// Sorted as recommended, then optional, then services; the body layout depends on this
		/// order to place each group heading once.
		/// </summary>
		private readonly List<Row> rows = new List<Row>();

		/// <summary>
		/// Links one tweak to its controls; the Label, Why and Reboot properties pass through to
		/// the tweak.
		/// </summary>
		private class Row
		{
			public WinTweak Tweak;
			public CheckBox Switch;
			public Label State;
			/// <summary>
			/// The Windows state last read or last applied successfully. A row counts as changed
			/// exactly when Switch.Checked differs from this.
			/// </summary>
			public bool WasOn;
			public string Label { get { return Tweak.Label; } }
			public string Why { get { return Tweak.Why; } }
			public bool Reboot { get { return Tweak.Reboot; } }
		}

		public TweaksForm(Engine e)
			: this(e, false)
		{
		}

		/// <summary>
		/// In recommended mode, recommended tweaks that are off start ticked, so they show as
		/// pending "will turn ON" until Save changes is pressed.
		/// </summary>
		public TweaksForm(Engine e, bool recommendedMode)
		{
			Ui.FitToScreen(this);
			engine = e;
			Text = "Windows optimizations";
			Icon = IconFactory.LoadAppIcon(0);

			AutoScaleMode = AutoScaleMode.None;
			float baseScale = Ui.DpiScale(this);
			Rectangle workArea = Screen.PrimaryScreen.WorkingArea;
			// The size is capped at 92% of the work area; at 1.5 scale on a 1920-wide area the
			// width is min(1500, 1766) = 1500.
			ClientSize = new Size(Math.Min((int)(1000f * baseScale), (int)(workArea.Width * 0.92)),
				Math.Min((int)(840f * baseScale), (int)(workArea.Height * 0.92)));
			MinimumSize = new Size((int)(640f * baseScale), (int)(480f * baseScale));
			FormBorderStyle = FormBorderStyle.Sizable;
			MaximizeBox = true;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			BackColor = IconFactory.Background;
			ForeColor = IconFactory.TextColor;
			Font = new Font("Segoe UI", 12f);

			// Recommended fixes first, then the optional ones, then the services.
			foreach (WinTweak t in WinTune.Available.OrderBy(w => w.Svc != null ? 2 : w.Recommended ? 0 : 1))
				rows.Add(new Row { Tweak = t });

			var footer = new Panel { Dock = DockStyle.Bottom, Height = (int)(76f * baseScale), BackColor = IconFactory.Background };
			var save = new BigButton("Save changes", "✓") { Primary = true, Dock = DockStyle.None, FontPt = 13f };
			var close = new BigButton("Close", string.Empty) { Dock = DockStyle.None, FontPt = 13f };
			var undo = new BigButton("Undo all", "↶") { Dock = DockStyle.None, FontPt = 13f };
			footer.Controls.Add(save);
			footer.Controls.Add(close);
			footer.Controls.Add(undo);
			footer.Layout += (s, ev) =>
			{
				// At scale 1 in a 1000-wide footer, Close sits at x=780 and Save at 1000-20-400-12
				// = 568, with Undo at the left margin.
				int bw = (int)(200f * baseScale), bh = (int)(50f * baseScale), m = (int)(20f * baseScale);
				int y = (footer.Height - bh) / 2;
				close.SetBounds(footer.Width - m - bw, y, bw, bh);
				save.SetBounds(footer.Width - m - bw * 2 - (int)(12f * baseScale), y, bw, bh);
				undo.SetBounds(m, y, bw, bh);
			};
			undo.Click += delegate { Undo_Click(null, EventArgs.Empty); };

			var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = IconFactory.Background };
			Controls.Add(body);
			Controls.Add(footer); // added last = Dock order gives the footer the bottom strip
			var intro = new Label
			{
				ForeColor = IconFactory.MutedText,
				Font = new Font("Segoe UI", 12f),
				Text = (recommendedMode
					? "The recommended fixes are already switched on below - read them, untick any you don't want, then press Save changes. Further down are other options, each with a trade-off: read them before switching one on.\n\n"
					: string.Empty)
					+ "A switch that is on means that optimization is applied. Change anything, then press Save changes. "
					+ "Switching one off puts that setting back the way it was before EveryRig™ changed it; Undo all "
					+ "puts back every setting EveryRig™ changed. A restore file is also kept in Documents\\EveryRig backup "
					+ "(Restore-Windows-settings.bat) - it works even after EveryRig™ is uninstalled.",
			};
			body.Controls.Add(intro);
			// Section headings make the groups explicit; a separate group lists the optional services.
			var firstHeading = new Label { ForeColor = IconFactory.TextColor, Font = new Font("Segoe UI Semibold", 14f) };
			firstHeading.Text = "Recommended - safe, reversible gaming fixes";
			var optionalHeading = new Label { ForeColor = IconFactory.TextColor, Font = new Font("Segoe UI Semibold", 14f) };
			optionalHeading.Text = "Other options - each has a trade-off, read before switching on";
			body.Controls.Add(firstHeading);
			body.Controls.Add(optionalHeading);

			// Kept parallel to rows by index; the layout loop reads whyLabels[i] for rows[i].
			var whyLabels = new List<Label>();
			foreach (Row t in rows)
			{
				// Read from Windows before the switch exists, so the first preview compares
				// against live state.
				t.WasOn = IsOnNow(t);
				t.Switch = new ToggleSwitch(t.Label)
				{
					Dock = DockStyle.None,
					BackColor = IconFactory.Background,
					Font = new Font("Segoe UI Semibold", 13.5f),
					Checked = t.WasOn || (recommendedMode && t.Tweak.Recommended),
				};
				t.State = new Label { Font = new Font("Segoe UI", 12f), TextAlign = ContentAlignment.MiddleRight };
				// Redraws the switch and refreshes the state label on every toggle, so the preview
				// tracks pending changes.
				t.Switch.CheckedChanged += delegate 
				{ 
					t.Switch.Invalidate(); // Ensure thumb redraw
					this.ShowPreview(t); 
				};
				// Called directly because Checked was set in the initializer, before this handler
				// was attached.
				ShowPreview(t);
				Label why = new Label
				{
					ForeColor = (!t.Tweak.Recommended && t.Tweak.Svc == null) ? IconFactory.Warning : IconFactory.MutedText,
					Font = new Font("Segoe UI", 12f),
					Text = t.Why,
				};
				body.Controls.Add(t.Switch);
				body.Controls.Add(t.State);
				body.Controls.Add(why);
				whyLabels.Add(why);
			}
			var servicesHeading = new Label { ForeColor = IconFactory.TextColor, Font = new Font("Segoe UI Semibold", 14f) };
			servicesHeading.Text = "Windows services (optional - each one separately; switch on = that service is turned off and stopped)";
			body.Controls.Add(servicesHeading);
			var note = new Label { ForeColor = IconFactory.Warning, Font = new Font("Segoe UI", 12f),
				Text = "Not automated on purpose: page file size and the network cable / link speed - see PC check. Security, network, audio, driver and Windows Update services are never listed." };
			body.Controls.Add(note);

			// Recomputes every position on each layout pass. y starts shifted by
			// AutoScrollPosition.Y, which is negative when scrolled, so the controls move with the
			// scroll position.
			body.Layout += (s, ev) =>
			{
				int pad = (int)(24f * baseScale), rowW = body.ClientSize.Width - pad * 2;
				int y = (int)(18f * baseScale) + body.AutoScrollPosition.Y;
				// Measures the label's word-wrapped height at the reduced width, indents it by
				// reduceW, places it at the current y and returns that height.
				Func<Label, int, int> place = (lbl, reduceW) =>
				{
					int h = TextRenderer.MeasureText(lbl.Text, lbl.Font, new Size(rowW - reduceW, int.MaxValue),
						TextFormatFlags.WordBreak).Height + (int)(4f * baseScale);
					lbl.SetBounds(pad + reduceW, y, rowW - reduceW, h);
					return h;
				};
				y += place(intro, 0) + (int)(14f * baseScale);
				int switchW = (int)(280f * baseScale);
				int rowH = (int)(44f * baseScale);
				int whyReduce = (int)(60f * baseScale);
				// Each flag places its group's heading once, just before the first row of that
				// group.
				bool hadService = false, hadRec = false, hadOpt = false;
				for (int i = 0; i < rows.Count; i++)
				{
					Row t = rows[i];
					if (t.Tweak.Svc == null && t.Tweak.Recommended && !hadRec)
					{
						hadRec = true;
						y += place(firstHeading, 0) + (int)(12f * baseScale);
					}
					if (t.Tweak.Svc == null && !t.Tweak.Recommended && !hadOpt)
					{
						hadOpt = true;
						y += (int)(10f * baseScale);
						y += place(optionalHeading, 0) + (int)(12f * baseScale);
					}
					if (t.Tweak.Svc != null && !hadService)
					{
						hadService = true;
						y += (int)(10f * baseScale);
						y += place(servicesHeading, 0) + (int)(12f * baseScale);
					}
					// The switch takes the row width minus switchW, and the state label fills the
					// right-hand switchW strip.
					t.Switch.SetBounds(pad, y, rowW - switchW, rowH);
					t.State.SetBounds(pad + rowW - switchW, y, switchW, rowH);
					y += rowH;
					y += place(whyLabels[i], whyReduce) + (int)(18f * baseScale);
				}
				// Headings for groups with no rows are hidden, since they were never positioned.
				if (!hadService)
					servicesHeading.Visible = false;
				if (!hadRec)
					firstHeading.Visible = false;
				if (!hadOpt)
					optionalHeading.Visible = false;
				y += place(note, 0) + (int)(12f * baseScale);
				// Subtracts the scroll offset again so the minimum size is the full content
				// height, not the visible remainder.
				body.AutoScrollMinSize = new Size(0, y - body.AutoScrollPosition.Y);
			};
			save.Click += delegate { Apply_Click(null, EventArgs.Empty); };
			close.Click += delegate { Close(); };
		}

		private bool IsOnNow(Row t)
		{
			return WinTune.IsOn(t.Tweak);
		}

		/// <summary>
		/// Compares the switch with WasOn; for example WasOn false and Checked true gives "now OFF
		/// -&gt;  will turn ON" in the accent colour.
		/// </summary>
		private void ShowPreview(Row t)
		{
			bool changed = t.Switch.Checked != t.WasOn;
			t.State.Text = (t.WasOn ? "now ON" : "now OFF") + (!changed ? string.Empty
				: t.Switch.Checked ? "  ->  will turn ON" : "  ->  will turn OFF");
			t.State.ForeColor = !changed ? (t.WasOn ? IconFactory.Good : IconFactory.MutedText) : IconFactory.Accent;
		}

		/// <summary>
		/// Only rows whose switch differs from WasOn are sent to Windows. A failed row keeps its
		/// old WasOn, so it stays pending and is tried again on the next save.
		/// </summary>
		private void Apply_Click(object sender, EventArgs e)
		{
			bool reboot = false;
			int applied = 0;
			var failed = new List<string>();
			foreach (Row t in rows)
			{
				if (t.Switch.Checked == t.WasOn)
					continue; // unchanged
				// TurnOn and TurnOff receive engine.State, which is saved straight after this
				// loop.
				bool ok = !t.Switch.Checked ? WinTune.TurnOff(t.Tweak, engine.State) : WinTune.TurnOn(t.Tweak, engine.State);
				engine.Log("Windows: " + t.Label + " -> " + (!t.Switch.Checked ? "OFF" : "ON") + (ok ? string.Empty : " (FAILED)"));
				if (ok)
				{
					applied++;
					reboot = reboot || t.Reboot;
					// Updating WasOn only on success makes the preview drop the arrow for applied
					// rows.
					t.WasOn = t.Switch.Checked;
					ShowPreview(t);
				}
				else
				{
					failed.Add(t.Label);
				}
			}
			// State and the restore file are written even when no row changed.
			Store.SaveState(engine.State);
			WinTune.WriteRestoreBat(engine.State);
			// "Nothing changed." appears only when no row was attempted; if every attempt failed
			// the message reads "0 setting(s) saved." followed by the failures.
			string msg = (applied > 0 || failed.Count > 0) ? (applied + " setting(s) saved.") : "Nothing changed.";
			if (reboot)
				msg += " Restart Windows for GPU scheduling / memory integrity to take effect.";
			if (failed.Count > 0)
				msg += " Could not change: " + string.Join(", ", failed.ToArray()) + ".";
			MessageBox.Show(this, msg, "EveryRig™");
		}

		// Restore everything EveryRig has ever changed - no need to open each switch.
		private void Undo_Click(object sender, EventArgs e)
		{
			// An empty backup means no setting was recorded as changed, so there is nothing to
			// restore.
			if (engine.State.TweakBackup.Count == 0)
			{
				MessageBox.Show(this, "Nothing to undo - EveryRig™ hasn't changed any Windows settings.", "EveryRig™");
				return;
			}
			if (MessageBox.Show(this, "Put these back to how they were before EveryRig™ changed them?\n\n"
					+ WinTune.Changed(engine.State).Replace(", ", "\n"), "EveryRig™",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;
			// Taken from the backup keys before UndoAll runs; a key with no matching tweak does
			// not require a restart.
			bool reboot = engine.State.TweakBackup.Keys.Any(k => { WinTweak x = WinTune.Find(k); return x != null && x.Reboot; });
			List<string> failed = WinTune.UndoAll(engine.State, engine.Log);
			Store.SaveState(engine.State);
			WinTune.WriteRestoreBat(engine.State);
			// Every row is re-read from Windows. Setting Checked fires CheckedChanged, and
			// ShowPreview then runs again explicitly.
			foreach (Row t in rows)
			{
				// Every row is re-read whether or not some restores failed, so the switches match
				// Windows afterwards.
				t.WasOn = IsOnNow(t);
				t.Switch.Checked = t.WasOn;
				ShowPreview(t);
			}
			MessageBox.Show(this, failed.Count == 0
					? "Done - Windows settings are back to how they were." + (reboot ? " Restart Windows for GPU scheduling to change." : "")
					: "Could not change: " + string.Join(", ", failed.ToArray()) + ".",
				"EveryRig™");
		}
	}
}
