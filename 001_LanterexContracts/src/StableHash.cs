/*
 * First 8 SHA-256 bytes of the UTF-8 text, as 16 uppercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanterex.Contracts;

public static class StableHash
{
    public static string Short(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s ?? "")), 0, 8);
}
