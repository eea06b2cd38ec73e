/*
 * Test fixtures for the client code. A module initializer points XDG_DATA_HOME at a fresh temp
 * folder before any test runs. Factory helpers then build server records for the two transport
 * kinds, loopback endpoints that either accept connects or refuse them, backend clients aimed at a
 * stub, and a stub preloaded with matching server JSON. The WindowsFact attribute runs a test only
 * on Windows.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using SyvoTia.Stubs;
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.Config;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;

namespace SyvoTia.Tests;

internal static class TestSupport
{
    /// <summary>
    /// A fixed device identifier, so every test that passes it to Client presents the same device.
    /// </summary>
    internal const string Uuid = "1f0e3dad-9990-4b3c-8a2c-2b6b7b0b1a11";

    /// <summary>Settings files go to a scratch folder, not the user's (XDG_DATA_HOME is LocalApplicationData on Linux).</summary>
    [ModuleInitializer]
    internal static void RedirectUserData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("syvotia-data-").FullName);

    /// <summary>The sing-box stand-in, copied beside the tests by its project reference.</summary>
    internal static string EnginePath => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");

    /// <summary>
    /// Each call creates a new, distinct temp folder, and nothing here deletes it.
    /// </summary>
    internal static string WorkDirectory() => Directory.CreateTempSubdirectory("syvotia-engine-").FullName;

    internal static VpnServer Reality(int port) => new($"127.0.0.1:{port}", "127.0.0.1", port,
        new RealityTransport("pk", "ab12", "www.example.com", "xtls-rprx-vision", "chrome"), "DE", "Берлин");

    internal static VpnServer ShadowTls(int port) => new($"127.0.0.1:{port}", "127.0.0.1", port,
        new ShadowTlsTransport("secret", "www.example.org"), "NL", "Амстердам");

    /// <summary>A server that is up: a loopback listener whose backlog completes every connect.</summary>
    internal static TcpListener Listening()
    {
        // Port 0 lets the OS pick a free port, which Port reads back once Start has run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    internal static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>A server that is down: a loopback port nothing listens on.</summary>
    internal static int ClosedPort() => SingBoxEngine.FreeLoopbackPorts(1)[0];

    /// <summary>
    /// Connections to this base are refused, so it can stand in for an unreachable primary or
    /// fallback.
    /// </summary>
    internal static Uri DeadBase() => new($"http://127.0.0.1:{ClosedPort()}/");

    /// <summary>
    /// Both bases default to the stub, so passing DeadBase() as primary makes the request fail over
    /// to the stub.
    /// </summary>
    internal static BackendClient Client(BackendStub stub, string deviceId, Uri? primary = null, Uri? fallback = null) =>
        new(new DeviceIdentityProvider.Result.Available(deviceId), primaryBase: primary ?? stub.BaseUri, fallbackBase: fallback ?? stub.BaseUri);

    internal static BackendStub StubWithServers()
    {
        var stub = new BackendStub();
        // The stub is started before its Servers list is filled.
        stub.Start();
        stub.Servers =
        [
            new JsonObject
            {
                // These values match Reality(8443) and ShadowTls(9443), so tests can compare
                // parsed servers with those factories.
                ["host"] = "127.0.0.1", ["port"] = 8443, ["country"] = "DE", ["city"] = "Берлин", ["transport"] = "reality",
                ["public_key"] = "pk", ["short_id"] = "ab12", ["server_name"] = "www.example.com", ["flow"] = "xtls-rprx-vision", ["fingerprint"] = "chrome"
            },
            new JsonObject
            {
                ["host"] = "127.0.0.1", ["port"] = 9443, ["country"] = "NL", ["city"] = "Амстердам", ["transport"] = "shadowtls",
                ["password"] = "secret", ["handshake"] = "www.example.org"
            }
        ];
        return stub;
    }
}

/// <summary>DPAPI exists only on Windows; elsewhere the test is reported as skipped.</summary>
internal sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        // Setting Skip makes xUnit report the test as skipped instead of running it.
        if (!OperatingSystem.IsWindows()) Skip = "DPAPI (the offline cache's protection) runs on Windows only.";
    }
}
