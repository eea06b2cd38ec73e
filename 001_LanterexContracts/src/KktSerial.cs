/*
 * Compares two register serial numbers by their ending, so a number cut short at the front still
 * matches, and picks the longer of two as the fuller form.
 */
namespace Lanterex.Contracts;

/// <summary>Сравнение заводских номеров ККТ по окончанию строки (номер иногда усечён в начале).</summary>
public static class KktSerial
{
    public static bool Same(string? a, string? b)
    {
        a = a?.Trim();
        b = b?.Trim();
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }

        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The shorter value needs at least six characters: "12345678" and "345678" match, but
        // "678" matches only an exactly equal string.
        var (shorter, longer) =
            a.Length <= b.Length ? (a, b) : (b, a);
        return shorter.Length >= 6 && longer.EndsWith(shorter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Более длинный ЗН — короткий часто усечён.</summary>
    public static string? Longer(string? a, string? b)
    {
        a = a?.Trim();
        b = b?.Trim();
        if (string.IsNullOrEmpty(a))
        {
            return b;
        }

        if (string.IsNullOrEmpty(b))
        {
            return a;
        }

        return a.Length >= b.Length ? a : b;
    }
}
