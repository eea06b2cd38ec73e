// STAND-IN: the local status endpoints of the marking modules at a cash desk — ЕСМ (ТС ПИоТ: its
// registration state and licence) and ЛМ ЧЗ (readiness of the offline base of marks). The agent
// reads them through the settings Marking.EsmStatusUrl and Marking.LmChzStatusUrl. A test's own
// calls set their state; a module that is down answers 503.

using Lanterex.Stubs;

namespace Lanterex.CashDeskStub;

public sealed class MarkingModuleServer : LoopbackServer
{
    public MarkingModuleServer(int port = 0) : base(port)
    {
        Map("GET", "/esm/status", _ => EsmUp ? (200, new { regState = RegState, licenseUntil = LicenseUntil }) : (503, null));
        Map("GET", "/lmchz/status", _ => LmUp ? (200, new { status = LmStatus, dbReady = LmDbReady }) : (503, null));
    }

    public string EsmStatusUrl => new Uri(BaseUri, "esm/status").ToString();
    public string LmChzStatusUrl => new Uri(BaseUri, "lmchz/status").ToString();

    public bool EsmUp { get; set; } = true;
    /// <summary>4 — ТС ПИоТ настроена.</summary>
    public int RegState { get; set; } = 4;
    public DateTimeOffset? LicenseUntil { get; set; } = DateTimeOffset.UtcNow.AddYears(1);
    public bool LmUp { get; set; } = true;
    public string LmStatus { get; set; } = "ready";
    public bool LmDbReady { get; set; } = true;
}
