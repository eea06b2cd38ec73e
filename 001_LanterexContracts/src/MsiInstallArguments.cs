/*
 * Rejects msiexec argument strings from settings that carry action switches or maintenance
 * properties. TryValidate tokenizes the text twice, once splitting only on space and tab as
 * Windows argv parsing does and once on any whitespace. It fails on an unclosed quote in either
 * pass. Every token of both lists then goes through IsForbidden, which strips leading quotes and
 * whitespace and checks the switch body and each whitespace-separated segment.
 */
namespace Lanterex.Contracts;

/// <summary>Проверка аргументов msiexec из настроек: запрещены action-свитчи и maintenance-свойства.</summary>
public static class MsiInstallArguments
{
    private static readonly string[] ActionSwitches =
    [
        "x", "i", "a", "j", "uninstall", "package", "update", "p"
    ];

    /// <summary>
    /// These are checked for exact equality before the prefix rules, because otherwise passive and
    /// promptrestart would be caught by the "p" prefix and forcerestart by the "f" prefix;
    /// "/passive2" is still rejected.
    /// </summary>
    private static readonly string[] AllowedExactOptions =
    [
        "passive",
        "promptrestart",
        "forcerestart"
    ];

    private static readonly string[] MaintenanceProperties =
    [
        "REMOVE", "REINSTALL", "REINSTALLMODE"
    ];

    public static bool TryValidate(string configuredArgs, out string error)
    {
        var value = configuredArgs ?? "";
        // Both tokenizations are checked because the two passes can split the same string
        // differently: a newline inside a value separates tokens only in the loose pass.
        if (!TryTokenize(value, argvExact: true, out var tokens) ||
            !TryTokenize(value, argvExact: false, out var looseTokens))
        {
            error =
                "в настройках MSI незакрытая кавычка — разбор аргументов неоднозначен. " +
                "Частая причина: обратный слэш перед закрывающей кавычкой (`INSTALLDIR=\"C:\\Acme\\\"`) — " +
                "Windows считает такую кавычку частью значения. Уберите хвостовой слэш";
            return false;
        }

        if (tokens.Any(IsForbidden) || looseTokens.Any(IsForbidden))
        {
            error = "в настройках MSI запрещены статические maintenance-свойства и конфликтующие action switches";
            return false;
        }

        error = "";
        return true;
    }

    private static bool IsForbidden(string token)
    {
        var trimmed = TrimLeadingNoise(token);
        if (trimmed.Length < 2)
        {
            return false;
        }

        if (trimmed[0] is '-' or '/')
        {
            // Drops quotes or spaces between the switch character and its body, so "/'x" becomes
            // "/x".
            trimmed = trimmed[0] + TrimLeadingNoise(trimmed[1..]);
        }

        if (trimmed.Length >= 2 && trimmed[0] is '-' or '/')
        {
            var switchBody = trimmed[1..];
            // Only the text before the first whitespace is the switch name; whitespace stays
            // inside a token when it was quoted, or when it is a newline in the exact pass.
            var whitespace = Array.FindIndex(switchBody.ToCharArray(), char.IsWhiteSpace);
            if (whitespace >= 0)
            {
                switchBody = switchBody[..whitespace];
            }

            if (IsForbiddenSwitchBody(switchBody))
            {
                return true;
            }
        }

        if (IsMaintenanceProperty(trimmed))
        {
            return true;
        }

        // In a token that starts as a switch, later segments are also checked as switches, as in a
        // quoted "/qn /x". In a plain token only maintenance properties are looked for, so a
        // quoted "TARGET=a /x" passes.
        var switchesAllowed = trimmed[0] is '-' or '/';

        foreach (var segment in trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (IsMaintenanceProperty(segment))
            {
                return true;
            }

            if (switchesAllowed && IsForbiddenSwitch(segment))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsForbiddenSwitch(string segment)
    {
        var trimmed = TrimLeadingNoise(segment);
        if (trimmed.Length < 2 || trimmed[0] is not ('-' or '/'))
        {
            return false;
        }

        return IsForbiddenSwitchBody(trimmed[1..]);
    }

    private static bool IsForbiddenSwitchBody(string body)
    {
        if (AllowedExactOptions.Any(s => body.Equals(s, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Any body beginning with f is rejected, which covers the repair forms such as "fa" or
        // "fvomus".
        if (body.StartsWith("f", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ActionSwitches.Any(s => body.StartsWith(s, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Пропускает пробелы, кавычки и апострофы в начале слова, чтобы свитч или свойство в кавычках тоже распознавались.</summary>
    private static string TrimLeadingNoise(string value)
    {
        var start = 0;
        while (start < value.Length)
        {
            if (char.IsWhiteSpace(value[start]) || value[start] is '"' or '\'')
            {
                start++;
                continue;
            }
            break;
        }

        return value[start..];
    }

    private static bool IsMaintenanceProperty(string value)
    {
        // A value of 0 or less excludes both a missing "=" and one in first position. The name is
        // trimmed, so "REMOVE =ALL" also counts.
        var equals = value.IndexOf('=');
        if (equals <= 0)
        {
            return false;
        }

        var name = value[..equals].Trim();
        return MaintenanceProperties.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>argvExact — токены делятся только пробелом и табуляцией, иначе любым пробельным символом.
    /// Обратные слэши перед кавычкой обрабатываются по правилам командной строки Windows. false — незакрытая кавычка.</summary>
    private static bool TryTokenize(string value, bool argvExact, out List<string> tokens)
    {
        tokens = [];
        var current = new System.Text.StringBuilder();
        bool hasToken = false, quoted = false;
        var backslashes = 0;

        void FlushBackslashes(int count)
        {
            current.Append('\\', count);
        }

        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                hasToken = true;
                continue;
            }

            // Windows argv rule: 2n backslashes before a quote give n backslashes and toggle
            // quoted mode, while 2n+1 give n backslashes and a literal quote. Backslashes that are
            // not before a quote are kept as they are.
            if (c == '"')
            {
                FlushBackslashes(backslashes / 2);
                if (backslashes % 2 == 1)
                {
                    current.Append('"');
                }
                else
                {
                    quoted = !quoted;
                }
                backslashes = 0;
                // Marks that a token was started even if nothing is appended, so "" yields one
                // empty token.
                hasToken = true;
                continue;
            }

            FlushBackslashes(backslashes);
            backslashes = 0;

            bool splits = argvExact
                ? c is '\t' or ' '
                : char.IsWhiteSpace(c);
            if (!quoted && splits)
            {
                if (hasToken)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    hasToken = false;
                }
                continue;
            }

            current.Append(c);
            hasToken = true;
        }

        FlushBackslashes(backslashes);
        if (hasToken)
        {
            tokens.Add(current.ToString());
        }

        // An odd number of unescaped quotes leaves quoted set, which TryValidate reports as
        // ambiguous.
        return !quoted;
    }
}
