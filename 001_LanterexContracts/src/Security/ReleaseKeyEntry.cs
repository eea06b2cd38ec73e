using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Lanterex.Contracts.Security;

// Запись журнала ключей подписи релизов.
public sealed class ReleaseKeyEntry
{
    [JsonPropertyName("keyId")]
    public required string KeyId { get; set; }
    [JsonPropertyName("pubDer")]
    public required string PubDer { get; set; }
    // Кем подписана запись.
    [JsonPropertyName("signedBy")]
    public required string SignedBy { get; set; }
    // Подпись записи.
    [JsonPropertyName("sig")]
    public required string Sig { get; set; }
    [JsonPropertyName("signedUtc")]
    public required string SignedUtc { get; set; }
    // KeyId отозванных ключей.
    [JsonPropertyName("revokes")]
    public string[]? Revokes { get; set; }

    // Личность записи: KeyId, подписавший, SHA-256 ключа (или сам ключ,
    // если он не base64), отсортированные отозванные ключи и время подписи.
    internal string Identity
    {
        get
        {
            string pubFingerprint;
            try
            {
                // A null key is treated as empty text, which decodes to zero bytes and gives the
                // SHA-256 of empty input.
                var der = Convert.FromBase64String(PubDer ?? "");
                pubFingerprint = Convert.ToHexString(SHA256.HashData(der));
            }
            catch (FormatException)
            {
                // Не-base64 ключ входит в личность как есть.
                pubFingerprint = "raw:" + PubDer;
            }
            // Sorting makes the order of revoked ids irrelevant to the identity; null and an empty
            // array give the same text.
            var revokes = string.Join(",", (Revokes ?? Array.Empty<string>()).Order(StringComparer.Ordinal));
            // The parts are joined with '|' without escaping, so a '|' inside a field could make
            // two different entries produce the same identity.
            return $"{KeyId}|{SignedBy}|{pubFingerprint}|{revokes}|{SignedUtc}";
        }
    }
}
