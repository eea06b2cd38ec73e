/*
 * Checks both sides of the contract between provisioning scripts and the agent. Prefix is the
 * PowerShell preamble that writes a one-line JSON report tagged "lanterex":1 and problem lines.
 * ParseReport reads the run's output and exit code back into a SettingCheckReport, with helpers
 * for the problem text and the first readable line. Shell markers for truncated, interrupted or
 * aborted output override any report. The file also covers the fingerprint of setting parts, the
 * run timeout clamp, and ProvisioningParam's key rules, row splitting and the cells that must be
 * masked.
 */
using Lanterex.Contracts.Provisioning;
using static Lanterex.Contracts.Provisioning.ProvisioningProtocol;

namespace Lanterex.Contracts.Tests;

public class ProvisioningProtocolTests
{
    /// <summary>
    /// Two complete reports with different values, so a test can tell which one the parser took.
    /// </summary>
    private const string OkReport = """{"lanterex":1,"state":"ok","actual":"a","expected":"b","rebootRequired":true}""";
    private const string DiffersReport = """{"lanterex":1,"state":"differs","actual":"c","expected":"d","rebootRequired":false}""";

    [Fact]
    public void Prefix_WritesTheReportFieldsAndProblemLineTheParserReads()
    {
        // Every JSON fragment the parser looks for must appear in Prefix, so renaming a field on
        // only one side fails here.
        foreach (var part in new[] { "{\"lanterex\":1,", "\"state\":\"", "\"actual\":\"", "\"expected\":\"", "\"rebootRequired\":" })
            Assert.Contains(part, Prefix);
        Assert.Contains($"Write-Output ('{ProblemPrefix} ' + $why)", Prefix);
        // The script cuts its fields at the same FieldLimit the parser enforces.
        Assert.Contains($"$t.Length -gt {FieldLimit}", Prefix);
    }

    [Theory]
    [InlineData("1.0")]
    [InlineData("2")]
    [InlineData("\"1\"")]
    public void ParseReport_RejectsAnyTagButOne(string tag)
    {
        // The tag must be the number 1 exactly; 1.0, 2 and the string "1" all give Unknown with
        // the generic problem text.
        var report = ParseReport("{\"lanterex\":" + tag + ",\"state\":\"ok\"}", 0);
        Assert.Equal(SettingCheckState.Unknown, report.State);
        Assert.Equal("скрипт не сообщил состояние", report.Problem);
    }

    /// <summary>
    /// The last report wins over earlier ones and over noise. State names ignore case, and a
    /// non-boolean rebootRequired reads as false. For "unknown", actual becomes the problem. An
    /// unknown state or a non-string field gives Unknown with no problem. Without a report, a
    /// nonzero exit code goes into the problem. An aborted, truncated or interrupted marker after
    /// the report replaces it, while an interrupted marker before the report does not. The aborted
    /// exit code alone keeps the report.
    /// </summary>
    [Theory]
    [InlineData("log\n" + OkReport + "\r\nnoise: " + DiffersReport + "\n", 1, SettingCheckState.Differs, "c", "d", false, "")]
    [InlineData("""{"lanterex":1,"state":"OK","actual":"a","rebootRequired":"true"}""", 0, SettingCheckState.Ok, "a", "", false, "")]
    [InlineData("""{"lanterex":1,"state":"unknown","actual":"нет доступа","expected":"x"}""", 0, SettingCheckState.Unknown, "", "x", false, "нет доступа")]
    [InlineData("""{"lanterex":1,"state":"maybe","actual":7}""", 0, SettingCheckState.Unknown, "", "", false, "")]
    [InlineData("{\"lanterex\":1,\"state\":\"ok\"", 0, SettingCheckState.Unknown, "", "", false, "скрипт не сообщил состояние")]
    [InlineData("Access denied", 5, SettingCheckState.Unknown, "", "", false, "скрипт завершился с кодом 5 и не сообщил состояние")]
    [InlineData(OkReport + "\n" + OutputAbortedMarker + "]", AbortedExitCode, SettingCheckState.Unknown, "", "", false, AbortedReason)]
    [InlineData(OkReport, AbortedExitCode, SettingCheckState.Ok, "a", "b", true, "")]
    [InlineData(OkReport + "\n" + OutputTruncatedMarker + " 1 МБ]\n", 0, SettingCheckState.Unknown, "", "", false, "вывод скрипта не поместился целиком")]
    [InlineData(OkReport + "\r\n" + OutputInterruptedMarker + " 120 с]\r\n", TimedOutExitCode, SettingCheckState.Unknown, "", "", false, "скрипт не уложился в отведённое время")]
    [InlineData(OutputInterruptedMarker + "]\nx\n" + OkReport, TimedOutExitCode, SettingCheckState.Ok, "a", "b", true, "")]
    public void ParseReport_TakesTheLastReportUnlessTheShellCutTheRun(
        string output, int exitCode, SettingCheckState state, string actual, string expected, bool reboot, string problem)
    {
        Assert.Equal(new SettingCheckReport(state, actual, expected, reboot, problem), ParseReport(output, exitCode));
    }

    [Fact]
    public void ScriptFields_AreCutToFieldLimit()
    {
        // Limits count string characters, so 50 characters past FieldLimit must be cut from each
        // field.
        var longText = new string('я', FieldLimit + 50);

        var report = ParseReport("{\"lanterex\":1,\"state\":\"ok\",\"actual\":\"" + longText + "\"}", 0);

        Assert.Equal(FieldLimit, report.Actual.Length);
        // Problem text and the first meaningful line are cut to the same limit as report fields.
        Assert.Equal(FieldLimit, ProblemFromScript(ProblemPrefix + " " + longText).Length);
        Assert.Equal(FieldLimit, FirstMeaningfulLine(longText).Length);
    }

    /// <summary>
    /// Blank problem lines are skipped, leading spaces before the prefix are allowed and the text
    /// is trimmed. Later problem lines are ignored, and output with no prefix gives "".
    /// </summary>
    [Theory]
    [InlineData("x\nLanterex-Problem:   \r\n  Lanterex-Problem: нет прав  \nLanterex-Problem: второе", "нет прав")]
    [InlineData("нет прав", "")]
    public void ProblemFromScript_TakesFirstNonEmptyProblemLine(string output, string expected)
    {
        Assert.Equal(expected, ProblemFromScript(output));
    }

    [Fact]
    public void FirstMeaningfulLine_SkipsReportsMarkersErrorRecordPartsAndBrokenText()
    {
        // Blank lines, report JSON, all three markers, PowerShell error-record parts in English
        // and Russian, and text with the replacement character are all skipped. The first
        // remaining line, trimmed, is the answer.
        var output = string.Join("\n", "", OkReport, OutputTruncatedMarker + " 1]", OutputInterruptedMarker + "]",
            OutputAbortedMarker + "]", "+ Set-Item", "~~~~", "At line:1 char:1", "строка:1", "В строке:1 знак:1",
            "CategoryInfo : x", "FullyQualifiedErrorId : y", "Доступ \uFFFD", "  Доступ запрещён  ", "later");

        Assert.Equal("Доступ запрещён", FirstMeaningfulLine(output));
        Assert.Equal("", FirstMeaningfulLine(null!));
    }

    [Fact]
    public void Fingerprint_LengthPrefixesEachPart()
    {
        // SHA-256 of "2:ab\u001f1:c\u001f".
        Assert.Equal("7a4cd189214a158bcfa67f609a962653efbe197fc98f4e2c5f0e79f1f8b850c1", Fingerprint("ab", "c"));
        // Length prefixes keep "ab"+"c" and "a"+"bc" apart, although their plain concatenations
        // are equal.
        Assert.NotEqual(Fingerprint("ab", "c"), Fingerprint("a", "bc"));
        // Null hashes like an empty part.
        Assert.Equal(Fingerprint("", "x"), Fingerprint(null!, "x"));
    }

    /// <summary>
    /// Differs shows actual and expected. Unknown without a problem shows expected plus "not read",
    /// and with a problem shows only the problem.
    /// </summary>
    [Theory]
    [InlineData(SettingCheckState.Differs, "1", "2", "", "сейчас: 1 · ожидается: 2")]
    [InlineData(SettingCheckState.Unknown, "", "2", "", "ожидается: 2 · состояние не прочитано")]
    [InlineData(SettingCheckState.Unknown, "", "", "нет прав", "нет прав")]
    public void CheckReportText_ShowsProblemOnlyForUnknown(SettingCheckState state, string actual, string expected, string problem, string text)
    {
        Assert.Equal(text, new SettingCheckReport(state, actual, expected, Problem: problem).Text());
    }

    [Theory]
    [InlineData(0, 5)]
    [InlineData(60, 60)]
    [InlineData(3600, SettingRunRequest.MaxTimeoutSec)]
    public void EffectiveTimeout_IsClampedToFiveThroughMax(int timeout, int effective)
    {
        // TimeoutSec is clamped: 0 becomes 5, 60 is kept, and 3600 becomes MaxTimeoutSec.
        Assert.Equal(effective, new SettingRunRequest { TimeoutSec = timeout }.EffectiveTimeoutSec);
    }

    /// <summary>
    /// Keys may hold capital letters, digits and underscores. An empty key, a leading digit or
    /// lowercase letters are refused, as is the second all-capital key.
    /// </summary>
    [Theory]
    [InlineData("PASSWORD_2AAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", true)]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", false)]
    [InlineData("", false)]
    [InlineData("1KEY", false)]
    [InlineData("Key", false)]
    public void ParamKey_IsAPlainEnvironmentName(string key, bool valid)
    {
        Assert.Equal(valid, ProvisioningParam.KeyIsValid(key));
    }

    [Fact]
    public void EnvName_PrefixesTheKey()
    {
        Assert.Equal("LANTEREX_P_PASSWORD_2", ProvisioningParam.EnvName("PASSWORD_2"));
    }

    /// <summary>
    /// Missing cells come back empty ("a" with 3 columns gives "a","",""). The last cell keeps
    /// every later ';'. With 0 columns the whole line is one cell.
    /// </summary>
    [Theory]
    [InlineData("a", 3, "a||")]
    [InlineData("a;b;c;d", 3, "a|b|c;d")]
    [InlineData("a;b", 0, "a;b")]
    public void SplitRow_LastCellKeepsTheRest(string line, int columns, string cells)
    {
        Assert.Equal(cells.Split('|'), ProvisioningParam.SplitRow(line, columns));
    }

    [Fact]
    public void JoinRow_SplitsBackIntoTheSameCells()
    {
        // JoinRow trims each cell and strips ';' from all but the last cell, so SplitRow with the
        // same column count recovers the cells. Trailing empty cells are left out of the row.
        var row = ProvisioningParam.JoinRow(["lo;gin ", " p;w ", "c;d"]);

        Assert.Equal("login;pw;c;d", row);
        Assert.Equal(new[] { "login", "pw", "c;d" }, ProvisioningParam.SplitRow(row, 3));
        Assert.Equal("a", ProvisioningParam.JoinRow(["a", "", ""]));
    }

    [Fact]
    public void Lines_DropsCarriageReturnsAndBlankLines()
    {
        // Lines splits on newlines and removes '\r' and blank lines, but keeps inner spaces; null
        // gives nothing.
        Assert.Equal(new[] { "a", " b " }, ProvisioningParam.Lines("a\r\n\n  \n b \r\n"));
        Assert.Empty(ProvisioningParam.Lines(null!));
    }

    [Theory]
    [InlineData(true, false, null, null, "p;w\nx", "p;w\nx")]
    [InlineData(true, true, null, null, " a \n\nb", "a|b| a \n\nb")]
    [InlineData(false, true, "login,pass", "1", "u1;p1\nu2;\nu3;p3;x", "p1|p3;x")]
    [InlineData(true, true, "login,pass", null, "u1;p1", "u1|p1")]
    [InlineData(false, true, "login,pass", null, "u1;p1", "")]
    public void SecretCells_YieldsWhatMustBeMasked(bool secret, bool multiline, string? columns, string? secretColumns, string value, string cells)
    {
        var param = new ProvisioningParam("K", "t", secret, true)
        {
            Multiline = multiline,
            Columns = columns?.Split(',').ToList(),
            SecretColumns = secretColumns?.Split(',').Select(int.Parse).ToList(),
        };

        Assert.Equal(cells.Length == 0 ? Array.Empty<string>() : cells.Split('|'), param.SecretCells(value));
    }
}
