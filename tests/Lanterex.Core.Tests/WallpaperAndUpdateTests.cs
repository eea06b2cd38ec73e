/*
 * Checks the wallpaper text builder, its shrink-to-fit factor, and the updater's file-hash and
 * delete helpers. The first wallpaper test pins the exact lines for fixed inputs. The second runs
 * on the real machine, so it checks only shape: loopback and 169.254 addresses filtered out, blank
 * states omitted, version on the last line.
 */
using Lanterex.Contracts;
using Lanterex.Core.SystemIntegration;
using Lanterex.Core.Update;

namespace Lanterex.Core.Tests;

public class WallpaperAndUpdateTests
{
    [Fact]
    public void WallpaperTextNamesTheDeskAndItsState()
    {
        // Os is not shown; the OS line joins OsCaption and OsDisplayVersion.
        var system = new InventoryDto { Os = "raw", OsCaption = "Windows 10 Pro", OsDisplayVersion = "22H2" };

        var (title, lines) = SystemInfoProbe.BuildWallpaperText(7, "работает", "на связи", "1.6.3",
            system, ["10.0.0.5", "192.168.1.20"]);

        Assert.Equal("Касса № 7", title);
        Assert.Equal(new[]
        {
            "Компьютер: " + Environment.MachineName,
            "IP: 10.0.0.5, 192.168.1.20",
            "ОС: Windows 10 Pro 22H2",
            "Агент: работает",
            "Связь с сервером: на связи",
            "Lanterex 1.6.3",
        }, lines);
    }

    [Fact]
    public void WallpaperTextOfThisMachineWithoutNumberOrStates()
    {
        var ips = SystemInfoProbe.GetLocalIps();

        // Desk number 0 gives the unnumbered title; the whitespace agent state and the empty
        // connection state drop their lines.
        var (title, lines) = SystemInfoProbe.BuildWallpaperText(0, " ", "", "2.0", SystemInfoProbe.Collect(), ips);

        Assert.Equal("Касса (номер не выдан)", title);
        Assert.DoesNotContain(ips, ip => ip.StartsWith("127.") || ip.StartsWith("169.254."));
        // With no addresses the IP line still appears, carrying the no-network text.
        Assert.Contains(ips.Count > 0 ? "IP: " + string.Join(", ", ips) : "IP: нет сети", lines);
        Assert.Contains(lines, l => l.StartsWith("ОС: ") && l.Length > 4);
        Assert.DoesNotContain(lines, l => l.StartsWith("Агент") || l.StartsWith("Связь"));
        Assert.Equal("Lanterex 2.0", lines[^1]);
    }

    [Theory]
    [InlineData(500, 300, 1000, 800, 1.0)]
    [InlineData(2000, 1600, 1000, 400, 0.25)]
    [InlineData(0, 0, 1000, 800, 1.0)]
    [InlineData(500, 300, 1000, -10, 0.0)]
    public void ShrinkFactor(float boxW, float boxH, float maxW, float maxH, double expected) =>
        Assert.Equal(expected, WallpaperLayout.ShrinkFactor(boxW, boxH, maxW, maxH), 6);

    [Fact]
    public void FileHashAndSafeDelete()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "abc");

        // The expected value is the SHA-256 of the three bytes written above, in uppercase hex
        // with no separators.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", UpdateFetcher.Sha256File(path));

        UpdateFetcher.SafeDelete(path);
        Assert.False(File.Exists(path));
        UpdateFetcher.SafeDelete(path);                 // missing file: no exception
        UpdateFetcher.SafeDelete(Path.GetTempPath());   // a folder, not a file: left alone
        Assert.True(Directory.Exists(Path.GetTempPath()));
    }
}
