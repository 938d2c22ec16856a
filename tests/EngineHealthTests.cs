using Xunit;

namespace CareDesk.Tests;

public class EngineHealthTests
{
    const double Gb = 1 << 30;

    // The limits take the smaller of the share and the fixed size, so a large drive is judged by
    // gigabytes and a small one by its share.
    [Fact]
    public void FreeSpaceLimitsTakeTheSmallerOfShareAndSize()
    {
        Assert.Equal("warn", Engine.FreeStatus(10 * Gb, 1024 * Gb));
        Assert.Equal("ok", Engine.FreeStatus(30 * Gb, 1024 * Gb));
        Assert.Equal("bad", Engine.FreeStatus(3 * Gb, 64 * Gb));
        Assert.Equal("warn", Engine.FreeStatus(6 * Gb, 64 * Gb));
    }
}
