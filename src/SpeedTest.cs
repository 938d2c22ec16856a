using System.Diagnostics;
using System.Net.Http;

namespace CareDesk;

/// <summary>What a speed test measured: megabits per second each way and the response time in milliseconds, or Error saying why there are no figures.</summary>
public class SpeedResult
{
    public double DownMbps, UpMbps, PingMs;
    public string? Error;
}

/// <summary>The toolbox's internet speed test, against Cloudflare's public speed test service.</summary>
public static class SpeedTest
{
    const string Down = "https://speed.cloudflare.com/__down?bytes=", Up = "https://speed.cloudflare.com/__up";

    /// <summary>
    /// Measures the response time, then the download and upload speeds, calling progress with a short
    /// line before each stage. Never throws: a failure or a cancel comes back as Error.
    /// </summary>
    public static async Task<SpeedResult> Run(Action<string> progress, CancellationToken token)
    {
        var result = new SpeedResult();
        try
        {
            // An already stopped test makes no request at all.
            token.ThrowIfCancellationRequested();
            using var http = new HttpClient();
            progress("Measuring the response time...");
            // The first request also sets up the connection, so the quickest of five is the
            // response time itself.
            var times = new List<double>();
            for (int i = 0; i < 5; i++)
            {
                var sw = Stopwatch.StartNew();
                await http.GetByteArrayAsync(Down + 0, token);
                times.Add(sw.Elapsed.TotalMilliseconds);
            }
            result.PingMs = times.Min();
            progress("Measuring the download speed...");
            result.DownMbps = await Measure(size => http.GetByteArrayAsync(Down + size, token));
            progress("Measuring the upload speed...");
            var body = new byte[MaxSize];
            result.UpMbps = await Measure(async size =>
            {
                using var reply = await http.PostAsync(Up, new ByteArrayContent(body, 0, size), token);
                reply.EnsureSuccessStatusCode();
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            result.Error = "The speed test was stopped before it finished.";
        }
        catch (Exception e)
        {
            result.Error = "The speed test could not finish. Check that this PC is connected to the internet, then try again. The reason given: " + e.Message;
        }
        return result;
    }

    const int MaxSize = 25_000_000;

    // Transfers ever larger amounts, 250 KB, then 500 KB, 1 MB and so on up to 25 MB each, until
    // 8 seconds have passed, and returns megabits per second over all of them. A slow line is not
    // kept waiting on one large transfer, and a fast one still runs long enough to be measured.
    static async Task<double> Measure(Func<int, Task> transfer)
    {
        long bytes = 0;
        var sw = Stopwatch.StartNew();
        for (int size = 250_000; sw.Elapsed.TotalSeconds < 8; size = Math.Min(size * 2, MaxSize))
        {
            await transfer(size);
            bytes += size;
        }
        return bytes * 8 / sw.Elapsed.TotalSeconds / 1_000_000;
    }
}
