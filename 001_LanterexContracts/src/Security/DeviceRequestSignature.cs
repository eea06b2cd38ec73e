/*
 * Builds the bytes a device signs. Canonical first checks each part through Require, then
 * upper-cases the method and reduces the body to a lowercase hex SHA-256. It joins the five parts
 * with newlines and encodes them as UTF-8.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Lanterex.Contracts.Security;

// Канон подписи запроса устройства: метод, путь, агент, счётчик и SHA-256
// тела, по строке на каждую часть, в UTF-8.
public static class DeviceRequestSignature
{
    public static byte[] Canonical(
        string method, string path, string agentId, long counter, ReadOnlySpan<byte> body)
    {
        Require(method, nameof(method));
        Require(path, nameof(path));
        Require(agentId, nameof(agentId));
        if (counter <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(counter), "Счётчик подписи начинается с 1");
        }
        // An empty body still hashes, so the last line is always 64 hex characters.
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        return Encoding.UTF8.GetBytes(string.Join('\n',
            method.ToUpperInvariant(),
            path,
            agentId,
            counter.ToString(CultureInfo.InvariantCulture),
            bodyHash));
    }

    // Часть канона не пуста и без управляющих символов.
    private static void Require(string? value, string name)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException("Часть канона подписи пуста", name);
        }
        foreach (var ch in value)
        {
            // Rejecting control characters keeps '\n' out of every part, so no part can shift the
            // line boundaries of the joined canon.
            if (char.IsControl(ch))
            {
                throw new ArgumentException("Управляющий символ в части канона подписи", name);
            }
        }
    }
}
