/*
 * Checks text validation and normalisation rules. They cover a login:password pair that can be
 * written safely, MSI argument strings, program-name patterns, cleaning and ordering of unmatched
 * installed programs, a short stable hash, and version string comparison. Every call is static and
 * pure.
 */
namespace Lanterex.Contracts.Tests;

public class TextRulesTests
{
    [Theory]
    [InlineData("user:pass", true)]
    [InlineData(null, false)]
    [InlineData(":pass", false)]
    [InlineData("user:", false)]
    [InlineData("us;er:pass", false)]
    [InlineData("user:pa\tss", false)]
    [InlineData("user:pass ", false)]
    public void LmChzPair_WritableOnlyWithoutDistortingCharacters(string? pair, bool writable)
    {
        // Both sides of ':' must be non-empty, and ';', tabs and trailing spaces are refused.
        Assert.Equal(writable, LmChzPairRule.Writable(pair));
    }

    [Theory]
    [InlineData("", true, null)]
    [InlineData("/qn /passive /promptrestart INSTALLDIR=\"C:\\Program Files\\Acme\"", true, null)]
    [InlineData("PROP=\"a /x\"", true, null)]
    [InlineData("/x", false, "action switches")]
    [InlineData("/fomus", false, "action switches")]
    [InlineData("/\\\"x\\\"", false, "action switches")]
    [InlineData("\"/i foo\"", false, "action switches")]
    [InlineData("reinstallmode=amus", false, "maintenance")]
    [InlineData("PROP=\"a REMOVE=ALL\"", false, "maintenance")]
    [InlineData("PROP=1\u00A0/x", false, "action switches")]
    [InlineData("INSTALLDIR=\"C:\\Acme\\\"", false, "незакрытая кавычка")]
    public void MsiArguments_RejectActionSwitchesMaintenancePropertiesAndOpenQuotes(string args, bool ok, string? error)
    {
        // An action switch is found anywhere, even inside quotes, after escaped quotes or after a
        // non-breaking space. Maintenance properties are found ignoring case, even inside quoted
        // values. A backslash before the final quote leaves it open. Success leaves the message
        // empty.
        Assert.Equal(ok, MsiInstallArguments.TryValidate(args, out var message));
        if (error is null) Assert.Equal("", message);
        else Assert.Contains(error, message);
    }

    [Theory]
    [InlineData("MyKassa Pro", "Kassa", true)]
    [InlineData("MyKassa Pro", "^Kassa", false)]
    [InlineData("Kassa Pro", "^kassa", true)]
    [InlineData("Kassa Pro", "^", false)]
    [InlineData("Foo", "bar| |  FOO ", true)]
    [InlineData("", "Foo", false)]
    public void ProgramNamePattern_MatchesAlternativesCaseInsensitively(string display, string pattern, bool hit)
    {
        // The pattern splits on '|' and blank alternatives are skipped. Alternatives are trimmed
        // and matched as substrings ignoring case; a leading '^' anchors at the start. A bare "^"
        // and an empty display name never match.
        Assert.Equal(hit, ProgramNamePattern.Matches(display, pattern));
    }

    [Fact]
    public void ProgramNamePattern_AnyNeedsOneMatchingPattern()
    {
        Assert.False(ProgramNamePattern.MatchesAny("Foo", null));
        Assert.False(ProgramNamePattern.MatchesAny("Foo", []));
        Assert.True(ProgramNamePattern.MatchesAny("Foo", ["bar", "^fo"]));
    }

    /// <summary>
    /// The null-forgiving operators let tests pass null names and publishers.
    /// </summary>
    private static UnmatchedProgramDto P(string? name, string? publisher = "") => new() { Name = name!, Publisher = publisher! };

    [Fact]
    public void Clamp_CleansDeduplicatesAndClips()
    {
        var longName = new string('a', 159) + " " + new string('b', 5);

        // Control and zero-width characters are stripped and text is trimmed. Null entries and
        // names that end up empty are dropped, and a repeated name ignoring case keeps the first
        // entry ("FOO"/"Other" goes). The 165-character name is cut and trimmed to the 159 'a's,
        // and the publisher is cut to PublisherMax.
        var kept = UnmatchedPrograms.Clamp([P(" Foo\u0007 ", "Acme\u200B"), P("FOO", "Other"), P("\u0001 ", "orphan"), null!, P(longName, new string('p', 120))]);

        Assert.Equal(2, kept.Count);
        var foo = Assert.Single(kept, x => x.Name == "Foo");
        Assert.Equal("Acme", foo.Publisher);
        var clipped = Assert.Single(kept, x => x.Name != "Foo");
        Assert.Equal(new string('a', 159), clipped.Name);
        Assert.Equal(UnmatchedPrograms.PublisherMax, clipped.Publisher.Length);
    }

    [Fact]
    public void Clamp_OrdersByFnvRankOfLowercasedNameAndCaps()
    {
        // FNV-1a: "a" 0xE40C292C < "c" 0xE60C2C52 < "b" 0xE70C2DE5.
        Assert.Equal(new[] { "A", "c", "B" }, UnmatchedPrograms.Clamp([P("B"), P("c"), P("A")]).Select(x => x.Name));

        // The order comes from the hash rank, not from input order, so reversing the input must
        // give the same first Cap names.
        var many = Enumerable.Range(0, 120).Select(i => P("prog" + i)).ToList();
        var forward = UnmatchedPrograms.Clamp(many).Select(x => x.Name);
        many.Reverse();
        Assert.Equal(UnmatchedPrograms.Cap, forward.Count());
        Assert.Equal(forward, UnmatchedPrograms.Clamp(many).Select(x => x.Name));
        Assert.Empty(UnmatchedPrograms.Clamp(null));
    }

    /// <summary>
    /// The result is the first eight bytes of SHA-256 in upper-case hex; null is accepted.
    /// </summary>
    [Theory]
    [InlineData("abc", "BA7816BF8F01CFEA")]
    [InlineData(null, "E3B0C44298FC1C14")]
    public void StableHash_IsFirstEightBytesOfSha256(string? text, string expected)
    {
        Assert.Equal(expected, StableHash.Short(text!));
    }

    /// <summary>
    /// Leading zeros and trailing zero fields are ignored, as are surrounding spaces and the case
    /// of a suffix. A suffix on only one side still makes the versions differ.
    /// </summary>
    [Theory]
    [InlineData("21.06.1", "21.6.1", true)]
    [InlineData("0.0.13.0", "0.0.13", true)]
    [InlineData("0.0", "0", true)]
    [InlineData(" 1.2-beta ", "1.2-BETA", true)]
    [InlineData("1.2-beta", "1.2", false)]
    public void Equivalent_IgnoresSpellingOnly(string left, string right, bool same)
    {
        Assert.Equal(same, VersionText.Equivalent(left, right));
    }

    /// <summary>
    /// A four-field report matches any catalogue version that starts with those four fields. A
    /// shorter report must match in full, with trailing zeros allowed. Empty or negative fields
    /// never match.
    /// </summary>
    [Theory]
    [InlineData("1.2.3.4", "1.2.3.4.5", true)]
    [InlineData("1.2.3", "1.2.3.0", true)]
    [InlineData("1.2.3", "1.2.3.4.5", false)]
    [InlineData("1.2.3.4", "1.2.3.5.1", false)]
    [InlineData("1.2.3.4", "1.2..3.4.5", false)]
    [InlineData("1.-2.3.4", "1.-2.3.4.5", false)]
    public void SameWithinReportedPrecision_AcceptsFourFieldCut(string reported, string catalogue, bool same)
    {
        Assert.Equal(same, VersionText.SameWithinReportedPrecision(reported, catalogue));
    }

    /// <summary>
    /// NumericCore reads '-' between digits as a dot and needs at least one dot, so "131" gives
    /// null. IsPlainNumeric is true only when the trimmed text is the version.
    /// </summary>
    [Theory]
    [InlineData("МойСклад 2.1.0-7 (x64)", "2.1.0.7", false)]
    [InlineData(" 2.1.0-7 ", "2.1.0.7", true)]
    [InlineData("131", null, false)]
    [InlineData("  ", null, false)]
    public void NumericCore_FindsFirstDottedRun(string text, string? core, bool plain)
    {
        Assert.Equal(core, VersionText.NumericCore(text));
        Assert.Equal(plain, VersionText.IsPlainNumeric(text));
    }

    /// <summary>
    /// Fields compare as numbers (3 &lt; 10 gives -1) and trailing zeros are equal. A single-field
    /// version or a field too large to parse gives null.
    /// </summary>
    [Theory]
    [InlineData("1.6.3.2", "1.6.10", -1)]
    [InlineData("131.0", "131.0.0", 0)]
    [InlineData("131", "131.0", null)]
    [InlineData("99999999999.1", "1.0", null)]
    public void Compare_OrdersNumericVersionsOrRefuses(string left, string right, int? expected)
    {
        Assert.Equal(expected, VersionText.Compare(left, right));
    }
}
