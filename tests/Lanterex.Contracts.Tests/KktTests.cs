/*
 * Checks how a cash register's status and clock readings are interpreted. It covers the label for
 * the channel the register was reached by, the clock drift in seconds between register and PC
 * (from full timestamps or from separate date and time parts the driver returns), the plausibility
 * filter on drift, and how serial numbers are compared and merged. Each helper is a pure static
 * call on plain values, so the tests feed inputs straight in and compare results.
 */
using static Lanterex.Contracts.KktClockDrift;

namespace Lanterex.Contracts.Tests;

public class KktTests
{
    /// <summary>
    /// QueriedVia wins over ConnectionType when set: "dkktList", "eot", "usb" and "poscenter" each
    /// give their own label. COM is matched case-insensitively. A "poscenter" connection with no
    /// QueriedVia gives an empty label.
    /// </summary>
    [Theory]
    [InlineData("COM", "", "COM3", "COM-порт COM3")]
    [InlineData("com", "", "", "COM-порт")]
    [InlineData("Ethernet", "", "192.168.0.9", "Ethernet/RNDIS 192.168.0.9")]
    [InlineData("", "dkktList", "COM3", "dkktList (через ЕСМ, порт не занимаем)")]
    [InlineData(null, "eot", "", "локальный (gRPC-сервис ДТО10)")]
    [InlineData("poscenter", "usb", "", "USB (через atol-grpc-service)")]
    [InlineData("poscenter", "poscenter", "10.0.0.5", "прямой 10.0.0.5")]
    [InlineData("poscenter", "", "COM3", "")]
    [InlineData("bluetooth", "", "AA:BB", "bluetooth AA:BB")]
    public void ChannelLabel_NamesTheChannelTheRegisterWasReachedBy(string? connection, string queriedVia, string address, string expected)
    {
        // The null-forgiving operator lets the null row reach ConnectionType, so that row checks
        // the label still comes from QueriedVia.
        var kkt = new KktStatusDto { ConnectionType = connection!, QueriedVia = queriedVia, Address = address };

        Assert.Equal(expected, kkt.ChannelLabel());
    }

    /// <summary>
    /// Drift is register minus PC. 14:59:00 at +03:00 is 11:59:00 UTC, one minute before the PC's
    /// 12:00:00 UTC, so the result is -60. A gap of a year and a second falls outside the sane
    /// range and gives null, as does the row with identical readings.
    /// </summary>
    [Theory]
    [InlineData("2024-06-01T14:59:00+03:00", "2024-06-01T12:00:00Z", -60)]
    [InlineData("2025-06-02T12:00:01Z", "2024-06-01T12:00:00Z", null)]
    [InlineData("1999-12-31T23:59:59Z", "1999-12-31T23:59:59Z", null)]
    public void FromReadings_IsRegisterMinusPcWithinSaneRange(string kkt, string pc, int? expected)
    {
        Assert.Equal(expected, FromReadings(DateTimeOffset.Parse(kkt), DateTimeOffset.Parse(pc)));
    }

    /// <summary>
    /// -SaneMaxSec is kept, so the bound is inclusive; int.MinValue is dropped.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData(-SaneMaxSec, -SaneMaxSec)]
    [InlineData(int.MinValue, null)]
    public void Sane_KeepsOnlyPlausibleDrift(int? drift, int? expected)
    {
        Assert.Equal(expected, Sane(drift));
    }

    /// <summary>
    /// Built from a Local-kind DateTime, so its offset is this machine's. The driver rows are then
    /// read as PC-local wall time and pass in any time zone.
    /// </summary>
    private static readonly DateTimeOffset PcNoon = new(new DateTime(2024, 6, 1, 12, 0, 0, DateTimeKind.Local));

    [Theory]
    [InlineData("1999-06-01", "12:00:30", null, ClockRead.EmptyDate)]
    [InlineData("2024-06-01", null, null, ClockRead.EmptyTime)]
    [InlineData("2024-06-01", "12:00:30", 30, ClockRead.Measured)]
    [InlineData("2020-06-01", "12:00:00", null, ClockRead.OutOfRange)]
    public void FromDriverParts_ReadsDateAndTimeAsPcLocal(string date, string? time, int? drift, ClockRead read)
    {
        // default(DateTime) equals DateTime.MinValue, so a missing time arrives as the bare
        // minimum value and only the time of day of timePart carries data.
        var timePart = time is null ? default : DateTime.MinValue + TimeSpan.Parse(time);

        // 12:00:30 against PC noon gives 30 seconds Measured. A null time gives EmptyTime, the
        // oldest date gives EmptyDate, and a date years away gives OutOfRange.
        Assert.Equal((drift, read), FromDriverParts(DateTime.Parse(date), timePart, PcNoon));
    }

    [Fact]
    public void FromDriverStamp_TreatsAnyKindAsPcLocal()
    {
        // The Utc kind is ignored: 12:00:30 is read as local wall time, so the drift is still 30.
        Assert.Equal((30, ClockRead.Measured), FromDriverStamp(new DateTime(2024, 6, 1, 12, 0, 30, DateTimeKind.Utc), PcNoon));
        Assert.Equal((null, ClockRead.EmptyDate), FromDriverStamp(default, PcNoon));
    }

    /// <summary>
    /// Serials match on their ending after trimming and ignoring case, so leading zeros do not
    /// matter ("0000123456" equals "123456"). The five-digit ending "12345" does not count as a
    /// match, and null never matches.
    /// </summary>
    [Theory]
    [InlineData("0000123456", "123456", true)]
    [InlineData(" abc123 ", "ABC123", true)]
    [InlineData("0000012345", "12345", false)]
    [InlineData("1234567", "7654321", false)]
    [InlineData(null, "123456", false)]
    public void Same_MatchesSerialsByTheirEnding(string? a, string? b, bool same)
    {
        Assert.Equal(same, KktSerial.Same(a, b));
        // Swapping the arguments must give the same answer, so Same is symmetric.
        Assert.Equal(same, KktSerial.Same(b, a));
    }

    /// <summary>
    /// Values are trimmed and null or empty loses. The longer serial wins, e.g. "0000123" over
    /// "123". With equal lengths the first argument is kept.
    /// </summary>
    [Theory]
    [InlineData(null, "x", "x")]
    [InlineData(" a ", "", "a")]
    [InlineData("123", " 0000123 ", "0000123")]
    [InlineData("abc", "xyz", "abc")]
    public void Longer_PrefersTheUntruncatedSerial(string? a, string? b, string expected)
    {
        Assert.Equal(expected, KktSerial.Longer(a, b));
    }
}
