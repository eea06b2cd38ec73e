// STAND-IN: the Lanterex hub is a server that commands cash desks and signs devices in; it is not
// part of this repository. This is a plain stand-in that answers the agent's requests on this
// machine (127.0.0.1, a free port) so the agent's code can run. Each area of the hub's API adds its
// routes in its own part of this partial class (HubStubServer.*.cs).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Lanterex.HubStub;

public sealed partial class HubStubServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly Dictionary<(string Method, string Path), Func<HttpListenerRequest, (int Status, object? Body)>> _routes = new();

    public Uri BaseUri { get; }

    public HubStubServer(int port = 0)
    {
        if (port == 0)
        {
            // A free loopback port: bind port 0, read the number the system gave, release it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        MapEnrollment();
        MapDistributions();
    }

    // Each part of the class registers its routes: device enrollment (HubStubServer.Enrollment.cs),
    // install targets and distributions (HubStubServer.Distributions.cs).
    partial void MapEnrollment();
    partial void MapDistributions();

    private void Map(string method, string path, Func<HttpListenerRequest, (int Status, object? Body)> handler) =>
        _routes[(method, path)] = handler;

    private static T? ReadBody<T>(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        try { return JsonSerializer.Deserialize<T>(reader.ReadToEnd(), Json); }
        catch (JsonException) { return default; }
    }

    public HubStubServer Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
        return this;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            var response = context.Response;
            try
            {
                var key = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath);
                var (status, body) = _routes.TryGetValue(key, out var handler) ? handler(context.Request) : (404, null);
                response.StatusCode = status;
                if (body is not null)
                {
                    // A byte array is a file and goes as it is; anything else is JSON.
                    var bytes = body as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
                    response.ContentType = body is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
                    await response.OutputStream.WriteAsync(bytes);
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
