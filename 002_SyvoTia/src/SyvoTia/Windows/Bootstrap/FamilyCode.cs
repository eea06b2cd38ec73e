namespace SyvoTia.Windows.Bootstrap;

/// <summary>
/// The 8-character code that joins a device to a family plan: Latin capitals and digits, shown
/// as two groups of four ("ABCD-1234").
/// </summary>
internal static class FamilyCode
{
    private const int Length = 8;
    private const int GroupLength = 4;

    /// <summary>
    /// Display form of a backend code; anything that is not a canonical code is shown as it came.
    /// </summary>
    internal static string Format(string raw) =>
        Normalize(raw) is { } code ? code[..GroupLength] + "-" + code[GroupLength..] : raw;

    /// <summary>
    /// The canonical 8-character code, or null when the text does not hold exactly one.
    /// </summary>
    internal static string? Normalize(string text)
    {
        var code = new string(text.Where(c => c != '-' && !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant).ToArray());
        return code.Length == Length && code.All(char.IsAsciiLetterOrDigit) ? code : null;
    }

    /// <summary>
    /// What the input box keeps while typing: letters and digits of any script (so a wrong
    /// keyboard layout still shows, and then fails Normalize), in capitals, at most 8, with the
    /// dash after the first group.
    /// </summary>
    internal static string FilterInput(string text)
    {
        var kept = new string(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).Take(Length).ToArray());
        return kept.Length > GroupLength ? kept[..GroupLength] + "-" + kept[GroupLength..] : kept;
    }
}
