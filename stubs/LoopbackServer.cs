// STAND-IN helper: a small JSON server on 127.0.0.1 for the stand-ins (the hub's HubStubServer, the
// cash desk's KktDeviceServer and MarkingModuleServer, SyvoTia's BackendStub), compiled into each
// stand-in project. Routes are exact method + path pairs.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Lanterex.Stubs;

public abstract class LoopbackServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly Dictionary<(string Method, string Path), Func<HttpListenerRequest, (int Status, object? Body)>> _routes = new();

    /// <summary>State changes from the tests and the requests of the agent go one at a time.</summary>
    protected readonly object Gate = new();

    public Uri BaseUri { get; }

    protected LoopbackServer(int port)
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
    }

    protected void Map(string method, string path, Func<HttpListenerRequest, (int Status, object? Body)> handler) =>
        _routes[(method, path)] = handler;

    protected static T? ReadBody<T>(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        try { return JsonSerializer.Deserialize<T>(reader.ReadToEnd(), Json); }
        catch (JsonException) { return default; }
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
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
                (int Status, object? Body) answer = (404, null);
                if (_routes.TryGetValue(key, out var handler))
                {
                    lock (Gate) answer = handler(context.Request);
                }
                response.StatusCode = answer.Status;
                if (answer.Body is not null)
                {
                    // A byte array is a file and goes as it is; anything else is JSON.
                    var bytes = answer.Body as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(answer.Body, answer.Body.GetType(), Json);
                    response.ContentType = answer.Body is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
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
