// STAND-IN for the SyvoTia sign-in and billing backend, which cannot be had on this machine.
// A small HTTP server on 127.0.0.1 (a free port) that answers the client's JSON contract
// (Bootstrap/BackendClient.cs): /api/auth, /api/payment, /api/promo, /api/email, /api/family.
// Every device starts unpaid: no subscription and no trial. Only a test's own call gives access
// (Grant), enables trials (TrialDays) or sets a device's fields (Device). A payment is only
// started, never completed. It is served by the shared LoopbackServer (a free loopback port; a
// request it cannot read gets 400).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Lanterex.Stubs;

namespace SyvoTia.Stubs;

public sealed class BackendStub : LoopbackServer
{
    public const int PromoDays = 7;
    public const int MaxFamilyDevices = 5;

    private readonly Dictionary<string, StubDevice> _devices = new();

    public BackendStub() : base(0)
    {
        foreach (var path in new[] { "/api/auth", "/api/payment", "/api/promo", "/api/email", "/api/family" })
            Map("POST", path, request => Answer(path, ReadBody<JsonObject>(request)));
    }

    /// <summary>The server catalog every device gets, as JSON objects of the contract.</summary>
    public JsonArray Servers { get; set; } = [];

    /// <summary>The landing page, the Telegram channel and the Windows update the auth answer carries; none until a test sets them.</summary>
    public string? LandingUrl { get; set; }
    public string? TelegramChannelUrl { get; set; }
    public int? WindowsLatestBuild { get; set; }
    public string? WindowsUrl { get; set; }

    /// <summary>The build status of the auth answer: "active", "inactive" or "expired".</summary>
    public string BuildStatus { get; set; } = "active";

    /// <summary>Trial days an e-mail registration grants; 0 (the default) grants none.</summary>
    public int TrialDays { get; set; }

    /// <summary>The request body last received, for checking what the client sent.</summary>
    public JsonObject? LastRequest { get; private set; }

    public StubDevice Device(string id)
    {
        lock (Gate)
        {
            if (!_devices.TryGetValue(id, out var device))
                _devices[id] = device = new StubDevice(id, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(id)))[..4]);
            return device;
        }
    }

    public void Grant(string deviceId, int days)
    {
        var device = Device(deviceId);
        lock (Gate) device.PaidUntil = Today.AddDays(days);
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>One call of the contract; a body that is no JSON object is unreadable, a field of another type is absent.</summary>
    private (int, JsonObject) Answer(string path, JsonObject? request)
    {
        if (request is null) return Error(400, "invalid_request");
        LastRequest = request;
        string? Text(string name) => request[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        var device = Text("device_id") is { Length: > 0 } id ? Device(id) : null;
        return device is null ? Error(400, "device_required") : path switch
        {
            "/api/auth" => (200, Auth(device)),
            "/api/payment" => Payment(device, request["months"] is JsonValue months && months.TryGetValue(out int count) ? count : null),
            "/api/promo" => Promo(device, Text("code")),
            "/api/email" => Email(device, Text("email"), Text("promo")),
            _ => Family(device, Text("action"), Text("code"))
        };
    }

    private static (int, JsonObject) Error(int status, string code) => (status, new JsonObject { ["error"] = code });

    private StubDevice? Root(StubDevice device) =>
        device.RootId is { } rootId && _devices.GetValueOrDefault(rootId) is { Role: "root" } root ? root : null;

    /// <summary>The device whose own promo code this is, if any.</summary>
    private StubDevice? RefOwner(string? refId) => _devices.Values.FirstOrDefault(other => other.RefId == refId);

    /// <summary>A root device and the children joined to it.</summary>
    private int FamilySize(StubDevice root) => 1 + _devices.Values.Count(other => other.RootId == root.Id);

    private DateOnly? AccessUntil(StubDevice device) => device.Role == "child" ? Root(device)?.PaidUntil : device.PaidUntil;

    private bool HasAccess(StubDevice device) => AccessUntil(device) >= Today;

    private JsonObject Auth(StubDevice device)
    {
        var access = HasAccess(device);
        return new JsonObject
        {
            ["status"] = access ? "ready" : "no_access",
            ["xray_uuid"] = access ? new Guid(MD5.HashData(Encoding.UTF8.GetBytes(device.Id))).ToString() : null,
            ["servers"] = Servers.DeepClone(),
            ["email"] = device.Email,
            ["expires_at"] = AccessUntil(device)?.ToString("yyyy-MM-dd"),
            ["my_ref_id"] = device.RefId,
            ["ref_id_used"] = device.RefIdUsed,
            ["ref_uses_count"] = device.RefUses,
            ["landing_url"] = LandingUrl,
            ["telegram_channel_url"] = TelegramChannelUrl,
            ["windows_latest_build"] = WindowsLatestBuild,
            ["windows_url"] = WindowsUrl,
            ["build_status"] = BuildStatus,
            ["discount_final"] = 0,
            ["renewal_options"] = new JsonArray(
                new JsonObject { ["months"] = 12, ["amount"] = 1800.00m, ["list_amount"] = 2400.00m, ["period_discount"] = 25 },
                new JsonObject { ["months"] = 3, ["amount"] = 540.00m, ["list_amount"] = 600.00m, ["period_discount"] = 10 },
                new JsonObject { ["months"] = 1, ["amount"] = 200.00m, ["list_amount"] = 200.00m, ["period_discount"] = 0 }),
            ["family"] = new JsonObject
            {
                ["role"] = device.Role,
                ["available"] = device.Role != "classic" || access,
                ["family_ref_id"] = device.Role == "root" ? device.FamilyCode : null,
                ["total_devices"] = device.Role == "root" ? FamilySize(device) : null,
                ["max_devices"] = device.Role == "root" ? MaxFamilyDevices : null,
                ["broken"] = device.Role == "child" && Root(device) is null
            }
        };
    }

    private (int, JsonObject) Payment(StubDevice device, int? months)
    {
        if (months is not (1 or 3 or 12)) return Error(400, "invalid_months");
        if (device.Email is null) return Error(409, "email_required");
        return (200, new JsonObject { ["confirmation_url"] = new Uri(BaseUri, $"pay/{Guid.NewGuid():N}").AbsoluteUri });
    }

    private (int, JsonObject) Promo(StubDevice device, string? code)
    {
        var owner = RefOwner(code);
        if (owner is null) return Error(409, "invalid_promo");
        if (owner == device) return Error(409, "self_referral");
        if (device.RefIdUsed is not null) return Error(409, "already_used");
        if (!HasAccess(device)) return Error(409, "no_active_access");
        UsePromo(device, owner);
        return (200, new JsonObject { ["days_added"] = PromoDays });
    }

    private (int, JsonObject) Email(StubDevice device, string? email, string? promo)
    {
        if (email is null || !email.Contains('@')) return Error(400, "invalid_email");
        if (TrialDays <= 0 || device.TrialUsed) return Error(409, "trial_unavailable");
        device.Email = email;
        device.TrialUsed = true;
        device.PaidUntil = Today.AddDays(TrialDays);
        var owner = RefOwner(promo);
        var promoResult = promo is null ? null : owner is null ? "invalid" : owner == device ? "self" : "applied";
        if (promoResult == "applied") UsePromo(device, owner!);
        return (200, new JsonObject
        {
            ["trial_days"] = TrialDays,
            ["promo_result"] = promoResult,
            ["promo_days_added"] = promoResult == "applied" ? PromoDays : null
        });
    }

    private void UsePromo(StubDevice device, StubDevice owner)
    {
        device.RefIdUsed = owner.RefId;
        owner.RefUses++;
        device.PaidUntil = device.PaidUntil?.AddDays(PromoDays);
    }

    private (int, JsonObject) Family(StubDevice device, string? action, string? code)
    {
        switch (action)
        {
            case "enable" when device.Role == "classic":
                if (!HasAccess(device)) return Error(409, "family_access_not_convertible");
                device.Role = "root";
                device.FamilyCode = new string(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Random.Shared.Next(32)]).ToArray());
                break;
            case "disable" when device.Role == "root":
                device.Role = "classic";
                device.FamilyCode = null;
                break;
            case "join" when device.Role == "classic":
                var root = _devices.Values.FirstOrDefault(other => other.Role == "root" && other.FamilyCode == code);
                if (root is null || !HasAccess(root)) return Error(409, "family_code_invalid");
                if (FamilySize(root) >= MaxFamilyDevices) return Error(409, "family_limit_reached");
                device.Role = "child";
                device.RootId = root.Id;
                break;
            case "leave" when device.Role == "child":
                device.Role = "classic";
                device.RootId = null;
                break;
            default:
                return Error(409, "family_state_invalid");
        }
        return (200, []);
    }
}

/// <summary>What the stand-in knows of one device; tests may set any field.</summary>
public sealed class StubDevice(string id, string refId)
{
    public string Id { get; } = id;
    public string RefId { get; } = refId;
    public string? Email { get; set; }
    public DateOnly? PaidUntil { get; set; }
    public bool TrialUsed { get; set; }
    public string? RefIdUsed { get; set; }
    public int RefUses { get; set; }
    public string Role { get; set; } = "classic";
    public string? FamilyCode { get; set; }
    public string? RootId { get; set; }
}
