using System.Globalization;
using System.Text;

namespace Lanterex.Contracts.Security;

// Общий диалект удостоверения устройства для REST и CONNECT-запроса SignalR.
public static class DeviceAuthWire
{
    // Первая версия агента, подписывающая запросы.
    public static readonly Version MinSigningAgentVersion = new(0, 3, 20, 0);

    public static bool IsSigningVersion(string? version) =>
        Version.TryParse(version, out var v)
        && new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
           >= MinSigningAgentVersion;

    public const string CounterHeader = "X-Device-Counter";
    public const string SignatureHeader = "X-Device-Signature";

    // Заголовок с причиной отказа в удостоверении.
    public const string FailureHeader = "X-Device-Auth-Failure";

    // Серверный счётчик в ответе.
    public const string ServerCounterHeader = "X-Device-Server-Counter";

    // CONNECT к хабу несёт счётчик и подпись в токене доступа вида
    // «префикс счётчик.подпись».
    public const string HubMethod = "CONNECT";
    public const string HubPath = "/agenthub";
    public const string HubRefusedMethod = "DeviceAuthRefused";
    public const string HubTokenPrefix = "kd1.";

    public static string HubToken(long counter, string signatureBase64) =>
        HubTokenPrefix + counter.ToString(CultureInfo.InvariantCulture) + "." + signatureBase64;

    public static bool TryParseHubToken(
        string? token, out long counter, out string signatureBase64)
    {
        counter = 0;
        signatureBase64 = "";
        if (token is null || !token.StartsWith(HubTokenPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        var span = token.AsSpan(HubTokenPrefix.Length);

        var separator = span.IndexOf('.');
        // Точка обязательна и не может стоять ни первой, ни последней.
        if (separator <= 0 || separator == span.Length - 1)
        {
            return false;
        }
        // Счётчик — только цифры и больше нуля.
        if (!long.TryParse(
                span[..separator], NumberStyles.None, CultureInfo.InvariantCulture, out counter)
            || counter <= 0)
        {
            return false;
        }
        // Everything after the first dot is taken as the signature, dots included, and its Base64
        // is not checked here.
        signatureBase64 = span[(separator + 1)..].ToString();
        return true;
    }

    /// <summary>
    /// Путь, который подписывается: абсолютный путь запроса раскодируется
    /// так же, как в Kestrel (кроме %2F), и снова кодируется; строка запроса,
    /// фрагмент и точечные сегменты отвергаются.
    /// </summary>
    public static string ServerPath(string absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath) || absolutePath[0] != '/')
        {
            throw new ArgumentException(
                "Путь запроса должен начинаться с /", nameof(absolutePath));
        }
        // A literal '?' or '#' is refused, but an encoded %3F or %23 is decoded into the path and
        // later re-encoded.
        if (absolutePath.Contains('?') || absolutePath.Contains('#'))
        {
            throw new ArgumentException(
                "Строка запроса в путь подписи не входит", nameof(absolutePath));
        }
        // Точечные сегменты проверяются после раскодирования: `%2e%2e` — тоже «..».
        var decoded = DecodeLikeKestrel(absolutePath);
        foreach (var segment in decoded.Split('/'))
        {
            if (segment is "." or "..")
            {
                throw new ArgumentException(
                    "Точечный сегмент пути не подписывается", nameof(absolutePath));
            }
        }
        return EscapeLikePathString(decoded);
    }

    // Раскодирует '%XX' в байты (кроме %2F), символы вне ASCII — в UTF-8,
    // результат строго читается как UTF-8.
    private static string DecodeLikeKestrel(string path)
    {
        var bytes = new List<byte>(path.Length);

        for (var i = 0; i < path.Length; i++)
        {
            var c = path[i];
            // A '%' without two hex digits after it is copied as a plain byte; for example, "%G1"
            // stays three characters.
            if (c == '%' && i + 2 < path.Length && IsHex(path[i + 1]) && IsHex(path[i + 2]))
            {
                var b = (byte)((HexValue(path[i + 1]) << 4) | HexValue(path[i + 2]));
                if (b == '/')
                {
                    // %2F остаётся как есть и разделителем сегментов не становится.
                    bytes.AddRange(Encoding.ASCII.GetBytes(path.Substring(i, 3)));
                }
                else
                {
                    bytes.Add(b);
                }
                i += 2;
            }
            else if (c > 0x7F)
            {
                // Each UTF-16 unit is encoded alone, so a surrogate pair becomes replacement bytes
                // instead of its four-byte UTF-8 form.
                bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
            }
            else
            {
                bytes.Add((byte)c);
            }
        }

        try
        {
            // Strict decoding makes a path whose %XX bytes are not valid UTF-8 throw an
            // ArgumentException instead of turning into U+FFFD.
            var utf8Strict = new UTF8Encoding(false, throwOnInvalidBytes: true);
            return utf8Strict.GetString(bytes.ToArray());
        }
        catch (DecoderFallbackException ex)
        {
            throw new ArgumentException("Раскодированный путь — не UTF-8", nameof(path), ex);
        }
    }

    // Допустимые символы пути и готовые '%XX' остаются, остальное кодируется
    // через Uri.EscapeDataString.
    private static string EscapeLikePathString(string value)
    {
        var builder = new StringBuilder(value.Length * 3);
        var i = 0;
        while (i < value.Length)
        {
            // A '%' that survived decoding with hex after it, like the kept %2F, passes through so
            // that it is not escaped twice.
            if (IsPercentEncoded(value, i))
            {
                builder.Append(value, i, 3);
                i += 3;
                continue;
            }
            if (IsValidPathChar(value[i]))
            {
                builder.Append(value[i]);
                i++;
                continue;
            }
            var start = i;
            // The disallowed run is escaped in one piece, so a surrogate pair reaches
            // EscapeDataString intact.
            while (i < value.Length
                   && !IsValidPathChar(value[i])
                   && !IsPercentEncoded(value, i))
            {
                i++;
            }
            builder.Append(Uri.EscapeDataString(value[start..i]));
        }
        return builder.ToString();
    }

    private static bool IsPercentEncoded(string s, int i) =>
        s[i] == '%' && i < s.Length - 2 && IsHex(s[i + 1]) && IsHex(s[i + 2]);

    // Символы, которые остаются в пути без кодирования.
    private static bool IsValidPathChar(char c) => c is
        (>= 'a' and <= 'z')
        or (>= 'A' and <= 'Z')
        or (>= '0' and <= '9')
        or '$' or '+' or ',' or '-' or '.' or ';' or '='
        or '@' or '_' or '~' or '!' or '\'' or '(' or ')' or '*' or ':'
        or '&' or '/';

    private static bool IsHex(char c) =>
        c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');

    private static int HexValue(char c) =>
        c <= '9' ? c - '0' : (c | 0x20) - 'a' + 10;
}
