using System.Drawing;
using System.Windows.Forms;
using BeastTuner;
using Xunit;

public class PaletteTests
{
    [Fact]
    public void HotkeyFormOpensWithTheDarkPalette()
    {
        // IconFactory is internal to the program: its colours are read by name.
        var palette = typeof(HotkeyForm).Assembly.GetType("BeastTuner.IconFactory");
        using (var form = new HotkeyForm(null))
        {
            form.Show();
            Application.DoEvents();
            Assert.Equal((Color)palette.GetField("Background").GetValue(null), form.BackColor);
            Assert.Equal((Color)palette.GetField("TextColor").GetValue(null), form.ForeColor);
            form.Close();
        }
    }

    // A lead row (the dashboard's mode badge beside the profile name): a label wider than half the row keeps to that
    // half, and the fill cell beside it is not covered.
    [Fact]
    public void ALongLeadLabelKeepsToHalfTheRow()
    {
        using (var form = new Form { ClientSize = new Size(400, 200) })
        {
            var stack = new VStack { Dock = DockStyle.Fill };
            form.Controls.Add(stack);
            var lead = new Label { Text = "A mode badge with a text far wider than half of this row" };
            var fill = new Label { Text = "Desktop" };
            stack.AddLead(34, 0, lead, fill);
            form.Show();
            Application.DoEvents();
            Assert.True(lead.Width <= stack.ClientSize.Width / 2, lead.Width + " of " + stack.ClientSize.Width);
            Assert.True(lead.Right < fill.Left);
            lead.Text = "DESKTOP";
            Application.DoEvents();
            Assert.Equal(lead.PreferredSize.Width, lead.Width);
            form.Close();
        }
    }
}
