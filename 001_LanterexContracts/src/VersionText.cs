using System.Text.RegularExpressions;

namespace Lanterex.Contracts;

public static class VersionText
{
    // An MSI ProductVersion has at most four dot-separated fields.
    private const int WindowsVersionFields = 4;

    // Spelling-equivalent versions ("21.06.1" == "21.6.1", "0.0.13.0" ==
    // "0.0.13") compare equal. Not a semantic-version comparison: "1.10" and
    // "1.1" stay different.
    public static bool Equivalent(string? left, string? right)
        => Canonical(left) == Canonical(right);

    // All-numeric dotted values: each field parsed as a number, trailing zero
    // fields dropped. Anything else compares as the trimmed, upper-cased raw
    // text.
    private static string Canonical(string? value)
    {
        var parts = (value ?? "").Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
        // One non-numeric field, such as "1.2-beta", sends the whole value to the text comparison,
        // so it never equals a numeric spelling.
        if (parts.Length == 0 || parts.Any(p => !int.TryParse(p, out _)))
        {
            return (value ?? "").Trim().ToUpperInvariant();
        }
        var numbers = parts.Select(int.Parse).ToList();
        // At least one field is kept, so "0.0" canonicalises to "0", not to an empty string.
        while (numbers.Count > 1 && numbers[^1] == 0)
        {
            numbers.RemoveAt(numbers.Count - 1);
        }
        return string.Join('.', numbers);
    }

    // Equivalent versions, or a reported value of exactly four numeric fields
    // that equals the first four fields of a catalogue value with more than
    // four fields.
    public static bool SameWithinReportedPrecision(string? reported, string? catalogue)
    {
        if (Equivalent(reported, catalogue))
        {
            return true;
        }
        var reportedNumbers = DottedNumbers(reported);
        var catalogueNumbers = DottedNumbers(catalogue);
        if (reportedNumbers is null || catalogueNumbers is null)
        {
            return false;
        }
        // Reported has exactly four fields; the catalogue must have more.
        if (reportedNumbers.Length != WindowsVersionFields
            || catalogueNumbers.Length <= WindowsVersionFields)
        {
            return false;
        }
        for (var i = 0; i < WindowsVersionFields; i++)
        {
            if (reportedNumbers[i] != catalogueNumbers[i])
            {
                return false;
            }
        }
        return true;
    }

    // Non-negative dot-separated numbers (at least two) of the trimmed value,
    // or null.
    private static int[]? DottedNumbers(string? value)
    {
        // Empty parts are kept here, unlike Canonical, so "1..2" or a trailing dot gives null.
        var parts = (value ?? "").Trim().Split('.');
        if (parts.Length < 2)
        {
            return null;
        }
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Leading signs pass int.TryParse, so the negative check rejects values like "1.-2";
            // "+2" still parses as 2.
            if (!int.TryParse(parts[i], out numbers[i]) || numbers[i] < 0)
            {
                return null;
            }
        }
        return numbers;
    }
    /// <summary>
    /// The numeric core of a version spelling, or null when it has none:
    /// the first run of at least two dot-separated digit groups, with an
    /// optional "-N" suffix turned into one more dotted field.
    /// </summary>
    public static string? NumericCore(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0)
        {
            return null;
        }
        try
        {
            var match = NumericCoreRx.Match(text);
            if (match.Success)
            {
                return match.Value.Replace('-', '.');
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // A timed-out match counts as no core.
        }
        return null;
    }

    // True when the whole trimmed value is its own numeric core.
    public static bool IsPlainNumeric(string? value)
    {
        var trimmed = (value ?? "").Trim();
        return trimmed.Length > 0
            && NumericCore(trimmed) is { } core
            && core == trimmed.Replace('-', '.');
    }

    // Compares two dotted numeric versions field by field, with the usual
    // zero padding ("131.0" = "131.0.0"); null when either side has no
    // numeric core, so the caller never invents an order between
    // incomparable strings.
    public static int? Compare(string? left, string? right)
    {
        var leftParts = Parse(left);
        var rightParts = Parse(right);
        if (leftParts is null || rightParts is null)
        {
            return null;
        }
        for (var i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
        {
            // Missing fields count as 0, so "131" against "131.0" never reaches here as a core
            // because a single group has no numeric core.
            var leftPart = i < leftParts.Length ? leftParts[i] : 0;
            var rightPart = i < rightParts.Length ? rightParts[i] : 0;
            if (leftPart != rightPart)
            {
                return leftPart.CompareTo(rightPart);
            }
        }
        return 0;
    }

    // The numeric core split into non-negative numbers, or null.
    private static int[]? Parse(string? value)
    {
        var core = NumericCore(value);
        if (core is null)
        {
            return null;
        }
        var parts = core.Split('.');
        foreach (var t in parts)
        {
            // A group of digits too long for int fails here, so the whole version becomes
            // incomparable rather than throwing.
            if (!int.TryParse(t, out var n) || n < 0)
            {
                return null;
            }
        }
        return parts.Select(int.Parse).ToArray();
    }

    /// <summary>
    /// The two-second timeout bounds matching on long input; NumericCore treats a timeout as no
    /// core.
    /// </summary>
    private static readonly Regex NumericCoreRx = new(
        @"\d+(?:\.\d+)+(?:-\d+)?",
        RegexOptions.Compiled, TimeSpan.FromSeconds(2));
}
