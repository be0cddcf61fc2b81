using System.Windows.Forms;
using BeastTuner;
using Xunit;

public class PaletteTests
{
    [Fact]
    public void HotkeyFormOpensWithTheDarkPalette()
    {
        using (var form = new HotkeyForm(null))
        {
            form.Show();
            Application.DoEvents();
            Assert.Equal(IconFactory.Background, form.BackColor);
            Assert.Equal(IconFactory.TextColor, form.ForeColor);
            form.Close();
        }
    }
}
