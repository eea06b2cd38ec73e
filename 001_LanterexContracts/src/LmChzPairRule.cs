namespace Lanterex.Contracts;

/// <summary>
/// Пара «логин:пароль» (ровно один разделитель «:» между непустыми частями) — можно ли записать её в конфиг ЛМ ЧЗ без искажения.
/// </summary>
public static class LmChzPairRule
{
    public const string RejectedText =
        "Эту пару нельзя записать в конфиг ЛМ ЧЗ без искажения: в логине и пароле недопустимы «;» и «#», " +
        "управляющие символы (перевод строки, табуляция) и пробелы в начале или конце.";

    /// <summary>Часть пары записываема без искажения: непуста, без <c>;#</c>, управляющих символов и концевых пробелов.</summary>
    public static bool PartWritable(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Control characters such as line breaks or tabs would split or damage the config line.
        if (value.Any(char.IsControl))
        {
            return false;
        }

        if (value.IndexOfAny([';', '#']) >= 0)
        {
            return false;
        }

        // Rejects leading or trailing whitespace, which the config would otherwise lose.
        return value.Trim() == value;
    }

    /// <summary>Пара разбирается на логин и пароль, и каждая часть проходит <see cref="PartWritable"/>.</summary>
    public static bool Writable(string? pair)
    {
        if (string.IsNullOrEmpty(pair))
        {
            return false;
        }

        // Splits at the first ':', so a password may contain ':' but the login cannot; "user:" and
        // ":pass" are rejected.
        int i = pair.IndexOf(':');
        return i > 0 && (i == pair.Length - 1) is false
            && PartWritable(pair[..i])
            && PartWritable(pair[(i + 1)..]);
    }
}
