using System.Globalization;
using System.Linq;

namespace Lanterex.Contracts;

// Programs a device reported that no rule matched: names and publishers are
// cleaned and clipped, deduplicated case-insensitively and capped.
public static class UnmatchedPrograms
{
    public const int Cap = 80;
    public const int NameMax = 160;
    public const int PublisherMax = 100;

    // Control and format characters are dropped, the rest kept, then Trim().
    // Dedup folds case (first occurrence wins); the result is ordered by the
    // FNV-1a rank of the invariant-lowercased name, then Ordinal by name, and
    // cut to Cap entries.
    public static List<UnmatchedProgramDto> Clamp(IEnumerable<UnmatchedProgramDto>? items)
    {
        var result = new List<UnmatchedProgramDto>();
        if (items == null)
        {
            return result;
        }
        // Keys compare case-insensitively, so "Foo" and "FOO" collapse to one entry and the first
        // one seen keeps its spelling and publisher.
        var kept = new Dictionary<string, UnmatchedProgramDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (item == null)
            {
                continue;
            }
            var name = Clip(item.Name, NameMax);
            // A name that is empty after cleaning is dropped, even when it has a publisher.
            if (name.Length > 0)
            {
                kept.TryAdd(name, new UnmatchedProgramDto
                {
                    Name = name,
                    Publisher = Clip(item.Publisher, PublisherMax),
                });
            }
        }
        // The hash order spreads the kept names in a fixed order that does not follow the input,
        // so the same set always yields the same Cap entries; Ordinal breaks ties between hash
        // collisions.
        return kept.Values
            .OrderBy(x => Rank(x.Name))
            .ThenBy(x => x.Name, StringComparer.Ordinal)
            .Take(Cap)
            .ToList();
    }

    // Control and format characters dropped, the rest kept, then Trim();
    // a value longer than max is cut and trimmed at the end again.
    private static string Clip(string? value, int max)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        var kept = new string(value.Where(ch =>
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            return category is not (UnicodeCategory.Control or UnicodeCategory.Format);
        }).ToArray()).Trim();
        // Cutting can leave trailing spaces, and the second trim removes them, so a clipped value
        // can be shorter than max.
        return kept.Length > max ? kept[..max].TrimEnd() : kept;
    }

    // FNV-1a over UTF-16 of the invariant-lowercased name.
    private static uint Rank(string name)
    {
        // These are the standard 32-bit FNV-1a offset basis and prime; the multiply wraps silently
        // because the code is unchecked.
        uint hash = 2166136261;
        foreach (var ch in name.ToLowerInvariant())
        {
            hash ^= ch;
            hash *= 16777619;
        }
        return hash;
    }
}
