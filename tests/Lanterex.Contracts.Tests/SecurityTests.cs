/*
 * Checks the signed device-request format. The agent version decides whether requests are signed.
 * Hub tokens have the form "kd1.counter.signature". Request paths are turned into the form the
 * server sees, and the canonical bytes join method, path, agent id, counter and body hash. A
 * release key journal entry must keep its JSON names and required fields.
 */
using System.Text;
using System.Text.Json;
using Lanterex.Contracts.Security;

namespace Lanterex.Contracts.Tests;

public class SecurityTests
{
    [Theory]
    [InlineData("0.3.20", true)]
    [InlineData("1.0", true)]
    [InlineData("0.3.19.9", false)]
    [InlineData(null, false)]
    public void IsSigningVersion_StartsAt0_3_20(string? version, bool signs)
    {
        Assert.Equal(signs, DeviceAuthWire.IsSigningVersion(version));
    }

    [Fact]
    public void HubToken_ParsesBackToCounterAndSignature()
    {
        var token = DeviceAuthWire.HubToken(42, "c2ln.Zm9v/+=");

        // The signature may contain dots, so only the first two dots separate the fields.
        Assert.Equal("kd1.42.c2ln.Zm9v/+=", token);
        Assert.True(DeviceAuthWire.TryParseHubToken(token, out var counter, out var signature));
        Assert.Equal((42L, "c2ln.Zm9v/+="), (counter, signature));
    }

    /// <summary>
    /// The prefix is case-sensitive, the signature must not be empty, and the counter must be
    /// positive with no sign. On failure the outputs are reset to 0 and "".
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("KD1.1.s")]
    [InlineData("kd1.12")]
    [InlineData("kd1.1.")]
    [InlineData("kd1.0.s")]
    [InlineData("kd1.+1.s")]
    public void HubToken_RefusesMalformedTokens(string? token)
    {
        Assert.False(DeviceAuthWire.TryParseHubToken(token, out var counter, out var signature));
        Assert.Equal((0L, ""), (counter, signature));
    }

    /// <summary>
    /// Escapes are decoded and the path is re-encoded. An encoded slash stays as written, space and
    /// UTF-8 letters are percent-encoded, and a stray '%' becomes %25.
    /// </summary>
    [Theory]
    [InlineData("/a%2fb%2F", "/a%2fb%2F")]
    [InlineData("/a b%3F", "/a%20b%3F")]
    [InlineData("/файл", "/%D1%84%D0%B0%D0%B9%D0%BB")]
    [InlineData("/a%G1", "/a%25G1")]
    public void ServerPath_DecodesLikeKestrelAndReencodes(string path, string signed)
    {
        Assert.Equal(signed, DeviceAuthWire.ServerPath(path));
    }

    /// <summary>
    /// Empty or relative paths, a query, a fragment, encoded dot segments and bytes that are not
    /// UTF-8 all throw.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("agenthub")]
    [InlineData("/a?b=1")]
    [InlineData("/a#top")]
    [InlineData("/a/%2e%2E/b")]
    [InlineData("/%FF")]
    public void ServerPath_RefusesWhatCannotBeSigned(string path)
    {
        Assert.Throws<ArgumentException>(() => DeviceAuthWire.ServerPath(path));
    }

    [Fact]
    public void Canonical_JoinsUpperMethodPathAgentCounterAndBodyHash()
    {
        var bytes = DeviceRequestSignature.Canonical("post", "/api/x", "agent-1", 7, "{}"u8);

        // The method is upper-cased and the fields are joined by '\n'. The last field is the
        // expected hex digest of the "{}" body.
        Assert.Equal("POST\n/api/x\nagent-1\n7\n44136fa355b3678a1146ad16f7e8649e94fb4fc21fe77e8310c060f61caaff8a",
            Encoding.UTF8.GetString(bytes));
    }

    [Theory]
    [InlineData("", "/p", "a", 1, "method")]
    [InlineData("GET", "/p\n", "a", 1, "path")]
    [InlineData("GET", "/p", "a", 0, "counter")]
    public void Canonical_RefusesPartsThatCouldShiftFields(string method, string path, string agentId, long counter, string param)
    {
        var error = Assert.ThrowsAny<ArgumentException>(() => DeviceRequestSignature.Canonical(method, path, agentId, counter, []));
        // ParamName tells which part was refused: an empty method, a newline in the path, or a
        // zero counter.
        Assert.Equal(param, error.ParamName);
    }

    private const string Entry = """{"keyId":"k2","pubDer":"AQID","signedBy":"k1","sig":"c2ln","signedUtc":"2025-01-01T00:00:00Z","revokes":["k0"]}""";

    [Fact]
    public void ReleaseKeyEntry_TravelsUnderItsJournalNames()
    {
        var entry = JsonSerializer.Deserialize<ReleaseKeyEntry>(Entry)!;

        Assert.Equal(("k2", "AQID", "k1", "c2ln", "2025-01-01T00:00:00Z", "k0"),
            (entry.KeyId, entry.PubDer, entry.SignedBy, entry.Sig, entry.SignedUtc, Assert.Single(entry.Revokes!)));
        // Serialising back gives the same text, so property names, order and the revokes array all
        // survive.
        Assert.Equal(Entry, JsonSerializer.Serialize(entry));
        // Leaving out sig throws, so it is required.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ReleaseKeyEntry>("""{"keyId":"k2","pubDer":"AQID","signedBy":"k1","signedUtc":"t"}"""));
    }
}
