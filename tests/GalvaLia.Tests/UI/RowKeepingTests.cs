using GalvaLia.ManagementUI.Models;
using Xunit;

namespace GalvaLia.Tests.UI;

public class RowKeepingTests
{
    private sealed record Row(string Key, string Text);

    [Fact]
    public void SameKeysKeepTheShownListUnchanged()
    {
        IReadOnlyList<Row> shown = [new("a", "old"), new("b", "old")];

        var (rows, changed) = RowKeeping.Keep(shown, [new("A", "new"), new("b", "new")], r => r.Key);

        Assert.False(changed);
        Assert.Same(shown, rows);
    }

    [Fact]
    public void ChangedPollKeepsSurvivingRowsInTheIncomingOrder()
    {
        var a = new Row("a", "old");
        var c = new Row("c", "new");

        var (rows, changed) = RowKeeping.Keep([a, new Row("b", "old")], [c, new Row("a", "new")], r => r.Key);

        Assert.True(changed);
        Assert.Equal(2, rows.Count);
        Assert.Same(c, rows[0]);
        Assert.Same(a, rows[1]);
    }

    [Fact]
    public void FirstPollTakesTheIncomingRows()
    {
        var (rows, changed) = RowKeeping.Keep<Row>(null, [], r => r.Key);

        Assert.True(changed);
        Assert.Empty(rows);
    }
}
