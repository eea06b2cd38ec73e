using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyvoTia.Windows.Build;
using SyvoTia.Windows.Config;
using SyvoTia.Windows.Domain;

namespace SyvoTia.Windows.Bootstrap;

/// <summary>
/// The sign-in and billing backend. Every call is a JSON POST that names the device (id,
/// descriptor, build); a request the primary route cannot carry is sent once more to the
/// fallback base, and the response records which route answered. The JSON contract is defined
/// here, once: snake_case names, enums as snake_case strings, errors as 4xx with {"error": code}.
/// </summary>
internal sealed class BackendClient
{
    internal static readonly string AuthPath = SyvotiaBuildConfiguration.AuthEndpoint.AbsolutePath;
    internal const string PaymentPath = "/api/payment";
    internal const string PromoPath = "/api/promo";
    internal const string EmailPath = "/api/email";
    internal const string FamilyPath = "/api/family";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    private readonly string? _deviceId;
    private readonly string _deviceType;
    private readonly WindowsAuthOperationalCache? _cache;
    private readonly HttpClient _http = new();
    private readonly Uri _primaryBase;
    private readonly Uri _fallbackBase;

    /// <summary>
    /// The bases default to the build configuration's; the device descriptor is what
    /// WindowsDeviceMetadataProvider reads. Without a cache nothing is stored for an offline start.
    /// </summary>
    internal BackendClient(
        DeviceIdentityProvider.Result identity,
        WindowsAuthOperationalCache? cache = null,
        Uri? primaryBase = null,
        Uri? fallbackBase = null)
    {
        _deviceId = (identity as DeviceIdentityProvider.Result.Available)?.DeviceId;
        _cache = cache;
        _primaryBase = primaryBase ?? SyvotiaBuildConfiguration.AuthPrimaryBaseUri;
        _fallbackBase = fallbackBase ?? SyvotiaBuildConfiguration.AuthFallbackBaseUri;
        _deviceType = WindowsDeviceMetadataProvider.Create().GetDeviceType();
    }

    /// <summary>
    /// The device descriptor every request carries, read once.
    /// </summary>
    internal string DeviceType => _deviceType;

    /// <summary>
    /// The live account state. A Ready or NoAccess answer is also written to the cache; a device
    /// without an id gets LocalConfigurationError, an unreachable backend NetworkError, and any
    /// other answer ProtocolError.
    /// </summary>
    internal async Task<BootstrapResult> BootstrapAsync(CancellationToken cancellationToken)
    {
        if (_deviceId is null) return BootstrapResult.LocalConfigurationError();
        var response = await PostAsync(AuthPath, new BackendRequest(), cancellationToken);
        if (response.IsTransportFailure) return BootstrapResult.NetworkError();
        var result = response.IsSuccessfulHttpResponse && Read<AuthReply>(response) is { } reply ? ToResult(reply) : null;
        if (result is null) return BootstrapResult.ProtocolError();
        _cache?.Save(result);
        return result;
    }

    /// <summary>
    /// The last stored state, for a start without network; null when none is usable.
    /// </summary>
    internal BootstrapResult? LoadCached() => _cache?.Load();

    internal async Task<BackendTransportResponse> PostAsync(string path, BackendRequest request, CancellationToken cancellationToken)
    {
        if (_deviceId is null) return BackendTransportResponse.TransportFailure(usedPrimaryRoute: true);
        request = request with
        {
            DeviceId = _deviceId,
            DeviceType = _deviceType,
            Platform = "windows",
            Build = BuildInformation.AuthBuildVersion
        };
        var primary = await SendAsync(new Uri(_primaryBase, path), request, true, cancellationToken);
        return primary.IsTransportFailure
            ? await SendAsync(new Uri(_fallbackBase, path), request, false, cancellationToken)
            : primary;
    }

    internal static T? Read<T>(BackendTransportResponse response) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(response.Body, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The error code of a 4xx answer, or null for any other outcome.
    /// </summary>
    internal static string? ErrorCode(BackendTransportResponse response) =>
        !response.IsTransportFailure && (int)response.StatusCode is >= 400 and < 500
            ? Read<ErrorReply>(response)?.Error
            : null;

    private async Task<BackendTransportResponse> SendAsync(Uri uri, BackendRequest request, bool primary, CancellationToken cancellationToken)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(RequestTimeout);
        try
        {
            using var response = await _http.PostAsJsonAsync(uri, request, Json, attempt.Token);
            var body = await response.Content.ReadAsStringAsync(attempt.Token);
            return new BackendTransportResponse(response.StatusCode, body, primary, IsTransportFailure: false);
        }
        // A timeout of this attempt is a route failure; the caller's own cancellation is not.
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return BackendTransportResponse.TransportFailure(primary);
        }
        catch (HttpRequestException)
        {
            return BackendTransportResponse.TransportFailure(primary);
        }
    }

    private static BootstrapResult? ToResult(AuthReply reply)
    {
        if (reply.Status is not (BootstrapState.Ready or BootstrapState.NoAccess)) return null;
        var servers = new List<VpnServer>();
        foreach (var item in reply.Servers ?? [])
            if (ToServer(item) is { } server) servers.Add(server);
            else return null;
        if (!TryUri(reply.LandingUrl, out var landing) || !TryUri(reply.ApkUrl, out var apk) || !TryUri(reply.DmgUrl, out var dmg)
            || !TryUri(reply.WindowsUrl, out var windows) || !TryUri(reply.TelegramChannelUrl, out var telegram))
            return null;
        // Without access the backend hands out no connection identity.
        var uuid = reply.Status == BootstrapState.Ready ? reply.XrayUuid : null;
        return new BootstrapResult(
            reply.Status, uuid, servers, reply.Email, reply.ExpiresAt, landing, reply.MyRefId, reply.RefIdUsed,
            reply.RefUsesCount, reply.WindowsLatestBuild, reply.BuildStatus, apk, dmg, windows, telegram,
            reply.DiscountFinal, reply.RenewalOptions, reply.Family);
    }

    private static VpnServer? ToServer(ServerReply item)
    {
        VpnTransport? transport = item.Transport switch
        {
            "reality" when item is { PublicKey: { } key, ShortId: { } shortId, ServerName: { } name, Flow: { } flow, Fingerprint: { } fingerprint } =>
                new RealityTransport(key, shortId, name, flow, fingerprint),
            "shadowtls" when item is { Password: { } password, Handshake: { } handshake } =>
                new ShadowTlsTransport(password, handshake),
            _ => null
        };
        if (transport is null || string.IsNullOrWhiteSpace(item.Host) || item.Country is null || item.City is null) return null;
        return new VpnServer($"{item.Host}:{item.Port}", item.Host, item.Port, transport, item.Country, item.City);
    }

    private static bool TryUri(string? value, out Uri? uri)
    {
        uri = null;
        return value is null || Uri.TryCreate(value, UriKind.Absolute, out uri);
    }

    /// <summary>
    /// One request shape for every call; the client fills the device fields, each call its own.
    /// </summary>
    internal sealed record BackendRequest
    {
        public string? DeviceId { get; init; }
        public string? DeviceType { get; init; }
        public string? Platform { get; init; }
        public string? Build { get; init; }
        public int? Months { get; init; }
        public string? Code { get; init; }
        public string? Email { get; init; }
        public string? Promo { get; init; }
        public FamilyMutation? Action { get; init; }
    }

    private sealed record AuthReply(
        BootstrapState Status, string? XrayUuid, List<ServerReply>? Servers, string? Email, DateOnly? ExpiresAt,
        string? LandingUrl, string? MyRefId, string? RefIdUsed, int RefUsesCount, int? WindowsLatestBuild,
        WindowsBuildStatus? BuildStatus, string? ApkUrl, string? DmgUrl, string? WindowsUrl, string? TelegramChannelUrl,
        int DiscountFinal, List<RenewalOption>? RenewalOptions, FamilySnapshot? Family);

    private sealed record ServerReply(
        string? Host, int Port, string? Country, string? City, string? Transport, string? PublicKey, string? ShortId,
        string? ServerName, string? Flow, string? Fingerprint, string? Password, string? Handshake);

    internal sealed record PaymentReply(string? ConfirmationUrl);

    internal sealed record PromoReply(int DaysAdded);

    internal sealed record RegistrationReply(int TrialDays, string? PromoResult, int? PromoDaysAdded);

    private sealed record ErrorReply(string? Error);
}
