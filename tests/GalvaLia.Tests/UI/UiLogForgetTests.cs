using GalvaLia.Engine.Contract;
using GalvaLia.ManagementUI.Services;
using Xunit;

namespace GalvaLia.Tests.UI;

public class UiLogForgetTests
{
    [Fact]
    public void EntriesNamingAForgottenFileGoWithTheirContinuationLines()
    {
        var at = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
        var log = Path.Combine(Path.GetTempPath(), $"ui-forget-{Guid.NewGuid():N}.log");
        File.WriteAllLines(log,
        [
            $"{at.AddMinutes(-2):O}  Tray alert: High detection det-7, Eicar on C:\\Drop\\a.exe.",
            "    continued: quarantined",
            $"{at.AddMinutes(-1):O}  Window: shown; C:\\Drop\\a.exe.config kept.",
            $"{at.AddMinutes(1):O}  Tray alert: High detection det-7 again.",
        ]);
        try
        {
            var removed = UiLogForget.Apply(log, [new ForgottenFile { At = at, Path = @"C:\Drop\a.exe", Ids = ["det-7"] }]);

            Assert.Equal(1, removed);
            var kept = File.ReadAllLines(log);
            Assert.Equal(2, kept.Length);
            Assert.EndsWith("a.exe.config kept.", kept[0]);
            Assert.EndsWith("det-7 again.", kept[1]);
        }
        finally
        {
            File.Delete(log);
        }
    }
}
