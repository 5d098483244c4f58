using GalvaLia.ManagementUI.Models;
using Xunit;

namespace GalvaLia.Tests.UI;

public class FooterAndAttributionTests
{
    [Fact]
    public void FoldedFooterPutsTheOsLineUnderTheBadge()
    {
        Assert.Equal("Offline" + Environment.NewLine + "Windows 11 (build 22631)", FooterText.Folded("Offline", "Windows 11 (build 22631)"));
        Assert.Equal("Offline", FooterText.Folded("Offline", "  "));
    }

    [Theory]
    [InlineData(0, "written by 12 authors (")]
    [InlineData(1, "written by 12 authors and 1 GalvaLia local rule (")]
    [InlineData(3, "written by 12 authors and 3 GalvaLia local rules (")]
    public void AttributionCountsLocalRules(int localRules, string expected)
    {
        var text = AttributionText.For("2,310 rules", 12, localRules, "410 rules", 7);

        Assert.Contains(expected, text);
        Assert.Contains("YARA Forge rules (410 rules) written by 7 authors", text);
    }
}
