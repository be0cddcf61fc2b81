using BeastTuner;
using Xunit;

public class Win32Tests
{
    // The combination is held by its first owner until that owner is disposed, then it is free.
    [Fact]
    public void AHotkeyIsHeldUntilItsOwnerLetsGo()
    {
        var first = new Hotkeys();
        var second = new Hotkeys();
        try
        {
            Assert.Null(first.Add("Ctrl+Alt+Shift+F24", "free RAM", () => { }));
            Assert.Equal("Ctrl+Alt+Shift+F24 is already used by another program", second.Add("Ctrl+Alt+Shift+F24", "free RAM", () => { }));
            first.Dispose();
            Assert.Null(second.Add("Ctrl+Alt+Shift+F24", "free RAM", () => { }));
        }
        finally { first.Dispose(); second.Dispose(); }
    }
}
