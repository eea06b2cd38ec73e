/*
 * Describes one field an operator fills in, and the text rules around it. A value may be one line,
 * many lines, or rows split into semicolon-separated columns. SecretCells picks out the secret
 * parts of a value by splitting it with Lines and SplitRow, the same way a value is parsed, and
 * JoinRow builds a row back. Static limits, key validation and the environment-variable name
 * complete the contract.
 */
namespace Lanterex.Contracts.Provisioning;

/// <summary>
/// Поле, которое оператор заполняет, когда сценарий применения начинается.
/// </summary>
public sealed record ProvisioningParam(
    string Key,
    string Title,
    bool Secret,
    bool Required)
{
    public bool Multiline { get; init; }

    public List<string>? Columns { get; init; }

    /// <summary>
    /// Fewer than two columns means a plain single-cell value, so a null or one-item Columns list
    /// gives 1.
    /// </summary>
    public int ColumnCount => Columns is { Count: > 1 } c ? c.Count : 1;

    public const int MaxColumns = 4;

    public List<int>? SecretColumns { get; init; }

    public bool AnySecret => Secret || (SecretColumns is { Count: > 0 });

    /// <summary>
    /// Secret marks every column as secret; otherwise only the indices listed in SecretColumns are
    /// secret.
    /// </summary>
    public bool IsSecretColumn(int index) => Secret || (SecretColumns is not null && SecretColumns.Contains(index));

    public IEnumerable<string> SecretCells(string value)
    {
        if (string.IsNullOrEmpty(value)) yield break;
        // A wholly secret value without real columns yields the whole value when single-line. When
        // multiline, it yields each trimmed non-empty line and then the full text, so both the
        // line form and the whole form can be matched.
        if (Secret && Columns is not { Count: > 1 })
        {
            if (!Multiline) { yield return value; yield break; }
            foreach (var l in Lines(value))
            {
                var t = l.Trim();
                if (t.Length > 0) yield return t;
            }
            yield return value;
            yield break;
        }
        if (!AnySecret) yield break;
        var n = ColumnCount;
        foreach (var row in Lines(value))
        {
            var cells = SplitRow(row, n);
            for (var i = 0; i < cells.Length; i++)
                if (IsSecretColumn(i) && cells[i].Length > 0) yield return cells[i];
        }
    }

    /// <summary>The first n-1 cells end at a semicolon; the last cell keeps the remainder verbatim.</summary>
    public static string[] SplitRow(string line, int columns)
    {
        // Example: SplitRow("a;b;c;d", 3) gives a, b and "c;d", while SplitRow("a", 3) gives a, ""
        // and "". A column count below 1 is treated as 1.
        var n = columns < 1 ? 1 : columns;
        var parts = new string[n];
        var rest = line ?? "";
        for (var i = 0; i < n - 1; i++)
        {
            var at = rest.IndexOf(';');
            if (at < 0) { parts[i] = rest; rest = ""; }
            else { parts[i] = rest[..at]; rest = rest[(at + 1)..]; }
        }
        parts[n - 1] = rest;
        return parts;
    }

    public static string JoinRow(IReadOnlyList<string> cells)
    {
        var parts = new List<string>();
        for (var i = 0; i < cells.Count; i++)
        {
            var c = cells[i] ?? "";
            // Semicolons are stripped from every cell but the last, so they cannot create extra
            // columns. The last cell keeps its text untouched, matching how SplitRow returns the
            // remainder.
            parts.Add(i < cells.Count - 1 ? c.Replace(";", "").Trim() : c);
        }
        while (parts.Count > 1 && parts[^1].Length == 0) parts.RemoveAt(parts.Count - 1);
        return string.Join(';', parts);
    }

    public const int MaxCount = 12;
    public const int MaxValueLength = 512;
    public const int MaxListLength = 4000;

    public const int MaxAnyValueLength = 4000;

    public static int MaxLengthFor(bool multiline)
    {
        return multiline ? MaxListLength : MaxValueLength;
    }

    public static IReadOnlyList<string> Lines(string value) =>
        (value ?? "").Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList();

    /// <summary>
    /// A key must be 1 to 40 characters of A–Z, 0–9 and underscore, and must start with a letter.
    /// </summary>
    public static bool KeyIsValid(string key) =>
        key is { Length: > 0 and <= 40 } && key[0] >= 'A' && key[0] <= 'Z' && key.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_');

    /// <summary>Parameter is passed as LANTEREX_P_&lt;KEY&gt;.</summary>
    public const string EnvPrefix = "LANTEREX_P_";

    public static string EnvName(string key) => EnvPrefix + key;
}
