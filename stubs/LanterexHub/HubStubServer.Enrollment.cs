// STAND-IN: the hub's device enrollment, POST /api/device/enroll (DeviceEnrollRequest ->
// DeviceEnrollReply). It keeps the codes it issued and the keys enrolled with them: a known code
// enrolls one key, which waits for the administrator's approval and then gets its short number.
// What the hub's administrator does is a test's own call here: AddCode, Approve, SetRefusal.
using System.Security.Cryptography;
using Lanterex.Contracts.Security;

namespace Lanterex.HubStub;

public sealed partial class HubStubServer
{
    public const string PendingState = "pending";
    public const string ApprovedState = "approved";

    private readonly HashSet<string> _codes = new(StringComparer.OrdinalIgnoreCase);
    // Enrolled keys by fingerprint (lower-case hex).
    private readonly Dictionary<string, EnrolledKey> _keys = new();
    private string? _nextRefusal;
    private int _lastNumber;
    private int _lastShortId;

    private sealed class EnrolledKey(string agentId, string code, int number)
    {
        public string AgentId { get; } = agentId;
        public string Code { get; } = code;
        public int Number { get; } = number;
        public int ShortId { get; set; }
    }

    /// <summary>The administrator issues a code; one key enrolls with it.</summary>
    public void AddCode(string code)
    {
        lock (Gate) _codes.Add(code);
    }

    /// <summary>The administrator approves the key with this fingerprint; it gets the next short number.</summary>
    public void Approve(string fingerprint)
    {
        lock (Gate)
        {
            var key = _keys[fingerprint.ToLowerInvariant()];
            if (key.ShortId == 0) key.ShortId = ++_lastShortId;
        }
    }

    /// <summary>The next enrollment is refused with this <see cref="DeviceEnrollRefusal"/> code.</summary>
    public void SetRefusal(string refusal)
    {
        lock (Gate) _nextRefusal = refusal;
    }

    partial void MapEnrollment() =>
        Map("POST", "/api/device/enroll", request => Enroll(ReadBody<DeviceEnrollRequest>(request)));

    // Runs under Gate, as every handler of LoopbackServer does.
    private (int Status, object? Body) Enroll(DeviceEnrollRequest? request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.AgentId)
            || !FingerprintMatches(request.PublicKey, request.Fingerprint))
        {
            return Refused(DeviceEnrollRefusal.Invalid, "The public key is not a valid key or does not match the fingerprint.", 400);
        }
        var fingerprint = request.Fingerprint.ToLowerInvariant();
        if (_nextRefusal is { } forced)
        {
            _nextRefusal = null;
            return Refused(forced, "Refused by the hub.");
        }
        if (_keys.TryGetValue(fingerprint, out var known))
        {
            // A known key asks again with its own code: the answer is its current state.
            if (known.AgentId != request.AgentId) return Refused(DeviceEnrollRefusal.FingerprintShared, "The key belongs to another agent.");
            if (!known.Code.Equals(request.Code, StringComparison.OrdinalIgnoreCase)) return Refused(DeviceEnrollRefusal.Code, "Not the code this key enrolled with.");
            return (200, Accepted(fingerprint, known));
        }
        if (!_codes.Remove(request.Code))
        {
            var holder = _keys.Values.FirstOrDefault(k => k.Code.Equals(request.Code, StringComparison.OrdinalIgnoreCase));
            return holder is { ShortId: 0 }
                ? Refused(DeviceEnrollRefusal.PendingOther, "Another key waits for approval with this code.")
                : Refused(DeviceEnrollRefusal.Code, "Unknown or used code.");
        }
        var key = new EnrolledKey(request.AgentId, request.Code, ++_lastNumber);
        _keys[fingerprint] = key;
        return (200, Accepted(fingerprint, key));
    }

    private static DeviceEnrollReply Accepted(string fingerprint, EnrolledKey key) => new()
    {
        Ok = true,
        State = key.ShortId > 0 ? ApprovedState : PendingState,
        Fingerprint = fingerprint,
        Number = key.Number,
        ShortId = key.ShortId > 0 ? key.ShortId : null,
    };

    private static (int Status, object? Body) Refused(string refusal, string reason, int status = 409) =>
        (status, new DeviceEnrollReply { Ok = false, State = "refused", Refusal = refusal, Reason = reason });

    // The fingerprint is the SHA-256 of the public key (SubjectPublicKeyInfo, Base64), which must be
    // an EC key.
    private static bool FingerprintMatches(string publicKey, string fingerprint)
    {
        try
        {
            var spki = Convert.FromBase64String(publicKey);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            return Convert.ToHexString(SHA256.HashData(spki)).Equals(fingerprint, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
