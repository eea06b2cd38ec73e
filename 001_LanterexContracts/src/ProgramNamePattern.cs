/*
 * Matches a program display name against "|"-separated patterns, singly or from a list, and
 * returns true on the first hit.
 */
namespace Lanterex.Contracts;

/// <summary>Шаблон имени программы: варианты через «|», «^» в начале — совпадение с начала имени, иначе подстрока;
/// регистр не учитывается, пустые варианты пропускаются.</summary>
public static class ProgramNamePattern
{
    private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

    public static bool Matches(string display, string pattern)
    {
        if (string.IsNullOrEmpty(display) || string.IsNullOrEmpty(pattern))
        {
            return false;
        }

        foreach (var raw in pattern.Split('|'))
        {
            var part = raw.Trim();
            if (part.Length == 0)
            {
                continue;
            }

            bool hit;
            if (part[0] == '^')
            {
                // A lone "^" is never a hit rather than an empty prefix that would match every
                // name. "^Acme|Tools" matches "Acme Reader" and "My Tools".
                hit = part.Length > 1 &&
                      display.StartsWith(part[1..], IgnoreCase);
            }
            else
            {
                hit = display.Contains(part, IgnoreCase);
            }

            if (hit)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null list, an empty list or an empty display name all give false.
    /// </summary>
    public static bool MatchesAny(string display, IEnumerable<string>? patterns)
    {
        if (patterns is null)
        {
            return false;
        }

        foreach (var p in patterns)
        {
            if (Matches(display, p))
            {
                return true;
            }
        }

        return false;
    }
}
