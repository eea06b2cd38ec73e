/*
 * Defines the text protocol between this side and PowerShell setting scripts. Prefix supplies
 * helper functions that print either one JSON report line or a problem line. ParseReport reads the
 * script output back: it first looks for shell-written abort, truncation and timeout markers near
 * the end, then scans the lines from the end for a report. ProblemFromScript and
 * FirstMeaningfulLine pull an explanation out of the output, and Fingerprint hashes a list of
 * strings into a stable hex id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanterex.Contracts.Provisioning;

public static class ProvisioningProtocol
{
    /// <summary>
    /// Общий префикс каждого автомата.
    /// </summary>
    public const string Prefix =
@"function Lanterex-Esc($value) {
  if ($value -eq $null) { return '' }
  $t = [string]$value
  if ($t.Length -gt 400) { $t = $t.Substring(0, 400) }
  $t = $t.Replace('\', '\\').Replace('""', '\""')
  $out = ''
  foreach ($ch in $t.ToCharArray()) { if ([int]$ch -lt 32) { $out = $out + ' ' } else { $out = $out + $ch } }
  return $out
}
function Lanterex-Report($state, $actual, $expected, $reboot) {
  $r = 'false'
  if ($reboot) { $r = 'true' }
  Write-Output ('{""lanterex"":1,""state"":""' + (Lanterex-Esc $state) + '"",""actual"":""' + (Lanterex-Esc $actual) + '"",""expected"":""' + (Lanterex-Esc $expected) + '"",""rebootRequired"":' + $r + '}')
}
function Lanterex-Ok($actual, $expected) { Lanterex-Report 'ok' $actual $expected $false }
function Lanterex-Differs($actual, $expected) { Lanterex-Report 'differs' $actual $expected $false }
function Lanterex-Unknown($why) { Lanterex-Report 'unknown' $why '' $false }
function Lanterex-Problem($why) { Write-Output ('" + ProblemPrefix + @" ' + $why) }
";

    /// <summary>Причина, если сценарий остановили посреди работы.</summary>
    public const string AbortedReason = "агент остановлен — работу прервали на середине";
    /// <summary>
    /// These exit codes only count in ParseReport together with the matching marker in the output:
    /// -3 with the abort marker, -2 with the timeout marker.
    /// </summary>
    public const int AbortedExitCode = -3;
    public const int TimedOutExitCode = -2;

    /// <summary>Потолок каждого поля из скрипта.</summary>
    public const int FieldLimit = 400;

    public const string AgentGoingDown = "⛔ агент остановлен посреди настройки";

    /// <summary>Метки вывода сценария.</summary>
    public const string OutputTruncatedMarker = "[вывод усечён до";
    public const string OutputInterruptedMarker = "[прервано по таймауту";
    public const string OutputAbortedMarker = "[работу прервали: отменено вызывающим";

    public static bool WasAborted(string output)
    {
        return WrittenByShell(output, OutputAbortedMarker);
    }

    /// <summary>
    /// Метка ищется только среди двух последних непустых строк вывода.
    /// </summary>
    public static bool WrittenByShell(string output, string marker)
    {
        // Every line-break style is normalized to \n before splitting. Blank lines are skipped and
        // do not count toward the two lines checked, so a marker echoed earlier in the output is
        // not matched.
        var lines = (output ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int seen = 0, i = lines.Length - 1; i >= 0 && seen < 2; i--)
        {
            var line = lines[i].Trim();
            if (line.Length == 0) continue;
            seen++;
            if (line.StartsWith(marker, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Строка, которую скрипт отдал про себя: чего он не смог сделать.
    /// </summary>
    public const string ProblemPrefix = "Lanterex-Problem:";

    /// <summary>
    /// Returns the first "Lanterex-Problem:" line with non-empty text, cut to FieldLimit; an empty
    /// message is skipped and the scan goes on.
    /// </summary>
    public static string ProblemFromScript(string output)
    {
        foreach (var raw in (output ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith(ProblemPrefix, StringComparison.Ordinal))
            {
                var text = line[ProblemPrefix.Length..].Trim();
                if (text.Length > 0) return text.Length <= FieldLimit ? text : text[..FieldLimit];
            }
        }
        return "";
    }

    /// <summary>
    /// Первая строка вывода, хоть сколько-то похожая на объяснение. Пустая, если такой
    /// строки не было.
    /// </summary>
    public static string FirstMeaningfulLine(string output)
    {
        foreach (var raw in (output ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            // Lines containing the replacement character are skipped, as are report lines and
            // shell markers, so the first ordinary text line wins.
            if (line.Contains('�')) continue;
            if (line.Length == 0) continue;
            if (line.Contains("\"lanterex\"", StringComparison.Ordinal)) continue;
            if (line.StartsWith(OutputTruncatedMarker, StringComparison.Ordinal)) continue;
            if (line.StartsWith(OutputInterruptedMarker, StringComparison.Ordinal)) continue;
            if (line.StartsWith(OutputAbortedMarker, StringComparison.Ordinal)) continue;
            // Lines starting with + or ~, and the position, CategoryInfo and FullyQualifiedErrorId
            // lines below, are parts of a PowerShell error record, in either the English or the
            // Russian wording.
            if (line.StartsWith("+", StringComparison.Ordinal)) continue;
            if (line.StartsWith("~", StringComparison.Ordinal)) continue;
            if (line.StartsWith("At line:", StringComparison.Ordinal)) continue;
            if (line.StartsWith("строка:", StringComparison.Ordinal)) continue;
            if (line.StartsWith("В строке:", StringComparison.Ordinal)) continue;
            if (line.StartsWith("CategoryInfo", StringComparison.Ordinal)) continue;
            if (line.StartsWith("FullyQualifiedErrorId", StringComparison.Ordinal)) continue;
            return line.Length <= FieldLimit ? line : line[..FieldLimit];
        }
        return "";
    }

    /// <summary>
    /// Ищет с конца вывода строку-отчёт вида
    /// {"lanterex":1,"state":"ok","actual":"...","expected":"...","rebootRequired":false}.
    /// </summary>
    public static SettingCheckReport ParseReport(string output, int exitCode)
    {
        var o = output ?? "";
        // The order matters: abort, truncation and timeout are checked before any report is read,
        // so a report line from cut or interrupted output is never used. Truncation needs no
        // particular exit code.
        if (exitCode == AbortedExitCode && WasAborted(o))
            return new SettingCheckReport(SettingCheckState.Unknown, Problem: AbortedReason);
        if (WrittenByShell(o, OutputTruncatedMarker))
            return new SettingCheckReport(SettingCheckState.Unknown, Problem: "вывод скрипта не поместился целиком");
        if (exitCode == TimedOutExitCode && WrittenByShell(o, OutputInterruptedMarker))
            return new SettingCheckReport(SettingCheckState.Unknown, Problem: "скрипт не уложился в отведённое время");
        // Lines are scanned from the end, so when a script prints several reports, the last valid
        // one wins.
        foreach (var raw in o.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Reverse())
        {
            var report = TryParseLine(raw);
            if (report != null) return report;
        }
        // Example: no report and exit code 0 give Unknown with the plain reason, while exit code 1
        // puts the code into the reason text.
        return new SettingCheckReport(SettingCheckState.Unknown,
            Problem: exitCode == 0
                ? "скрипт не сообщил состояние"
                : $"скрипт завершился с кодом {exitCode} и не сообщил состояние");
    }

    private static SettingCheckReport? TryParseLine(string line)
    {
        var trimmed = line.Trim();
        // The report may follow other text on the same line. Everything before the first brace is
        // dropped, and the line must end with a closing brace.
        var start = trimmed.IndexOf('{');
        if (start < 0 || !trimmed.EndsWith("}", StringComparison.Ordinal)) return null;
        trimmed = trimmed[start..];
        if (!trimmed.Contains("\"lanterex\"", StringComparison.Ordinal)) return null;

        try
        {
            // Invalid JSON throws JsonException, which is caught below and turned into null so the
            // scan moves on.
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Anything but the number 1 in "lanterex" is rejected, so JSON from other tools or a
            // future version is ignored.
            if (!root.TryGetProperty("lanterex", out var tag) || tag.ValueKind != JsonValueKind.Number
                || !tag.TryGetInt32(out var version) || version != 1)
                return null;

            // The state is matched without regard to case; any other value, or a missing state,
            // counts as Unknown.
            var state = Str(root, "state").ToLowerInvariant() switch
            {
                "ok" => SettingCheckState.Ok,
                "differs" => SettingCheckState.Differs,
                _ => SettingCheckState.Unknown
            };
            // Only the JSON value true sets the flag; the string "true" or a missing field gives
            // false.
            var reboot = root.TryGetProperty("rebootRequired", out var r) && r.ValueKind == JsonValueKind.True;
            var actual = Str(root, "actual");
            // For Unknown the "actual" field carries the reason (Lanterex-Unknown passes $why
            // there), so it moves to Problem.
            return state == SettingCheckState.Unknown
                ? new SettingCheckReport(state, Expected: Str(root, "expected"), RebootRequired: reboot, Problem: actual)
                : new SettingCheckReport(state, actual, Str(root, "expected"), reboot);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Missing or non-string fields read as empty, and strings are cut to FieldLimit characters.
    /// </summary>
    private static string Str(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return "";
        var text = el.GetString() ?? "";
        return text.Length <= FieldLimit ? text : text[..FieldLimit];
    }

    public static string Fingerprint(params string[] parts)
    {
        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            var p = part ?? "";
            // Количество перед словом: иначе одна склейка равна двум.
            sb.Append(p.Length).Append(':').Append(p).Append('\u001f');
        }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
