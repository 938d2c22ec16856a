using System.Text;
using Xunit;

namespace CareDesk.Tests;

public class MinidumpTests
{
    // A small kernel dump in the layout Minidump.Read expects: the header, a driver list of two
    // entries and a stack whose values point into both drivers, the Microsoft one first.
    static string WriteDump(string microsoftDriver)
    {
        var b = new byte[16384];
        Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(b, 0);
        BitConverter.GetBytes(0xD1u).CopyTo(b, 0x38);
        void U(int at, uint v) => BitConverter.GetBytes(v).CopyTo(b, at);
        const int stack = 0x3000, list = 0x3100, names = 0x3400, entry = 108;
        U(0x2000 + 10 * 4, stack); U(0x2000 + 11 * 4, 24); U(0x2000 + 12 * 4, list); U(0x2000 + 13 * 4, 2); U(0x2000 + 14 * 4, list + 2 * entry);
        string[] drivers = { microsoftDriver, "acmefilter.sys" };
        int at = names;
        for (int i = 0; i < 2; i++)
        {
            int e = list + i * entry;
            U(e, (uint)at);
            BitConverter.GetBytes(0xFFFFF80000000000UL + (ulong)i * 0x100000).CopyTo(b, e + 8 + 48);
            U(e + 8 + 64, 0x100000);
            U(at, (uint)drivers[i].Length);
            Encoding.Unicode.GetBytes(drivers[i]).CopyTo(b, at + 4);
            at += 4 + drivers[i].Length * 2 + 4;
        }
        // The stack holds a value outside every driver, then one in each.
        BitConverter.GetBytes(0x1234UL).CopyTo(b, stack);
        BitConverter.GetBytes(0xFFFFF80000000010UL).CopyTo(b, stack + 8);
        BitConverter.GetBytes(0xFFFFF80000100020UL).CopyTo(b, stack + 16);
        var path = Path.Combine(Setup.NewHome(), "test.dmp");
        File.WriteAllBytes(path, b);
        return path;
    }

    [Fact]
    public void TheSuspectIsTheFirstDriverOnTheStackNotMadeByMicrosoft()
    {
        // A file whose version information names Microsoft as its maker, reached through the
        // \??\ form of a path that dumps use.
        var microsoft = typeof(object).Assembly.Location;
        var c = Minidump.Read(WriteDump(@"\??\" + microsoft));
        Assert.Null(c.Error);
        Assert.Equal(0xD1u, c.Code);
        Assert.Equal(new[] { Path.GetFileName(microsoft), "acmefilter.sys" }, c.OnStack);
        Assert.Equal("acmefilter.sys", c.Suspect);
        Assert.Equal("Maker unknown (the driver file is no longer on the PC)", c.SuspectDetail);
    }

    [Fact]
    public void AShortOrForeignFileIsAnError()
    {
        var dir = Setup.NewHome();
        File.WriteAllBytes(Path.Combine(dir, "short.dmp"), Encoding.ASCII.GetBytes("PAGEDU64"));
        File.WriteAllBytes(Path.Combine(dir, "other.dmp"), new byte[20000]);
        Assert.NotNull(Minidump.Read(Path.Combine(dir, "short.dmp")).Error);
        Assert.NotNull(Minidump.Read(Path.Combine(dir, "other.dmp")).Error);
    }
}
