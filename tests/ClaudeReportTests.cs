/*
 * Checks, through reflection on the private HeldBackSummary with a 400 limit, that a rig-check
 * line keeps its score and counts while a learned tune's clock offsets are left out.
 */
using System.Reflection;
using BeastTuner;
using Xunit;

public class ClaudeReportTests
{
    [Fact]
    public void ReportLogCutsClockFiguresButKeepsOtherNumbers()
    {
        MethodInfo summary = typeof(ClaudeReport).GetMethod("HeldBackSummary", BindingFlags.Static | BindingFlags.NonPublic);
        string text = (string)summary.Invoke(null, new object[] { new[] {
            "12-14 11:14:17  PC check: rig score 88/100, 0 to fix, 4 worth a look.",
            "12-14 11:20:00  Learned tune for Sample Game: core +90 MHz, memory +600 MHz." }, 400 });
        Assert.Contains("PC check: rig score 88/100, 0 to fix", text);
        Assert.DoesNotContain("+90", text);
        Assert.DoesNotContain("+600", text);
    }
}
