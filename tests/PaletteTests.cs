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
}
