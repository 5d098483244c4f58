using GalvaLia.Common.Events;
using GalvaLia.Common.Ipc;
using Xunit;

namespace GalvaLia.Tests.Common;

public class FramingTests
{
    [Fact]
    public async Task OversizedPrefixIsRefused()
    {
        var stream = new MemoryStream([0x7F, 0xFF, 0xFF, 0xFF, 1, 2]);
        await Assert.ThrowsAsync<InvalidDataException>(async () => await FrameReader.ReadFrameAsync(stream, default));
    }
}
