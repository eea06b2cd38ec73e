// STAND-IN: the fiscal register (KKT) with its vendor drivers (АТОЛ, POScenter) and their test
// driver, as the agent reaches them through the driver's HTTP bridge (setting Kkt.DriverUrl). One
// register; a test's own calls set whether it is there, who holds its channel and whether a receipt
// is open. The test driver's "piot-ready" sets the ТС ПИоТ licence and the «20. ЕС ПИоТ» flag and reboots it.
using Lanterex.Contracts;
using Lanterex.Stubs;

namespace Lanterex.CashDeskStub;

public sealed class KktDeviceServer : LoopbackServer
{
    public KktDeviceServer(int port = 0) : base(port)
    {
        Map("POST", "/kkt/list", _ => (200, !Present
            ? new { found = false }
            : new
            {
                found = true, vendor = Vendor, model = Model, serialNumber = SerialNumber,
                connectionType = ConnectionType, address = Address,
                held = Holder is not null, holder = Holder, receiptOpen = ReceiptOpen,
            }));
        Map("POST", "/kkt/read", request =>
        {
            var ask = ReadBody<ReadRequest>(request) ?? new ReadRequest();
            // A vendor's driver talks only to its own registers and only on the channel it is wired to.
            if (!Present || !string.Equals(ask.Vendor, Vendor, StringComparison.OrdinalIgnoreCase)
                || (ask.Channel != "find" && !string.Equals(ask.Channel, ConnectionType, StringComparison.OrdinalIgnoreCase)))
            {
                return (200, new { ok = false, error = $"нет связи по каналу {ask.Channel}" });
            }
            if (Holder is not null)
            {
                return (200, new { ok = false, busy = true, holder = Holder, error = "канал занят" });
            }
            return (200, new
            {
                ok = true,
                device = new KktStatusDto
                {
                    Vendor = Vendor, Model = Model, SerialNumber = SerialNumber, ConnectionType = ConnectionType,
                    Address = Address, OrgName = OrgName, Inn = Inn, Presence = KktPresence.Working,
                    PiotLicenseState = PiotLicensed ? "active" : "none",
                },
            });
        });
        Map("POST", "/kkt/test-driver", request =>
        {
            var action = ReadBody<TestDriverRequest>(request)?.Action;
            if (action != "piot-ready") return (200, new { ok = false, error = $"тест-драйвер не знает действия «{action}»" });
            if (!Present || !string.Equals(Vendor, "poscenter", StringComparison.OrdinalIgnoreCase))
                return (200, new { ok = false, error = "тест-драйвер POScenter не нашёл ККТ" });
            if (Holder is not null) return (200, new { ok = false, busy = true, holder = Holder, error = "канал занят" });
            PiotLicensed = true;
            EsPiotFlag = true;
            Reboots++;
            return (200, new { ok = true, message = "Лицензия ИТС активна, «20. ЕС ПИоТ» включён, ККТ перезагружена." });
        });
    }

    public bool Present { get; set; } = true;
    public string Vendor { get; set; } = "atol";
    public string Model { get; set; } = "АТОЛ 30Ф";
    public string SerialNumber { get; set; } = "00106700000001";
    public string ConnectionType { get; set; } = "usb";
    public string Address { get; set; } = "";
    public string OrgName { get; set; } = "ООО «Ромашка»";
    public string Inn { get; set; } = "7700000000";
    /// <summary>Process that holds the register's channel (the cash app, a test driver); null — free.</summary>
    public string? Holder { get; set; }
    /// <summary>An open receipt; null — the register does not tell.</summary>
    public bool? ReceiptOpen { get; set; } = false;
    public bool PiotLicensed { get; private set; }
    public bool EsPiotFlag { get; private set; }
    public int Reboots { get; private set; }

    private sealed class ReadRequest
    {
        public string Vendor { get; set; } = "";
        public string Channel { get; set; } = "";
    }

    private sealed class TestDriverRequest
    {
        public string? Action { get; set; }
    }
}
