// STAND-IN entry point: `dotnet run --project stubs/LanterexHub [port]` serves the hub stand-in on
// 127.0.0.1 until Enter is pressed.
using Lanterex.HubStub;

using var hub = new HubStubServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
hub.Start();
Console.WriteLine($"Lanterex hub stand-in: {hub.BaseUri} (Enter — стоп)");
Console.ReadLine();
