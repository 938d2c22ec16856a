/*
 * Checks that SpeedTest.Run, given an already cancelled token, returns a stop message and reports
 * no progress lines.
 */
using Xunit;

namespace CareDesk.Tests;

public class SpeedTestTests
{
    [Fact]
    public async Task AStoppedTestComesBackWithAReasonAndNoFigures()
    {
        var lines = new List<string>();
        var result = await SpeedTest.Run(lines.Add, new CancellationToken(true));
        Assert.Equal("The speed test was stopped before it finished.", result.Error);
        Assert.Empty(lines);
    }
}
