// STAND-IN entry point: `dotnet run --project stubs/CashDesk [kktPort] [markingPort]` serves the
// fiscal register's driver bridge and the marking modules' endpoints on 127.0.0.1 (the ports of
// config/appsettings.json by default) until Enter is pressed.
using Lanterex.CashDeskStub;

using var kkt = new KktDeviceServer(args.Length > 0 ? int.Parse(args[0]) : 5081);
using var marking = new MarkingModuleServer(args.Length > 1 ? int.Parse(args[1]) : 5082);
kkt.Start();
marking.Start();
Console.WriteLine($"ККТ (драйвер): {kkt.BaseUri}; модули маркировки: {marking.EsmStatusUrl}, {marking.LmChzStatusUrl} (Enter — стоп)");
Console.ReadLine();
