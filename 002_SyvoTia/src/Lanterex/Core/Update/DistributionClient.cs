using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lanterex.Core.Update;

/// <summary>Дистрибутив ПО для этой кассы, как его отдаёт сервер.</summary>
public sealed class Distribution
{
    public string Key { get; set; } = "";
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>Откуда скачать файл: абсолютный адрес или путь на сервере.</summary>
    public string Url { get; set; } = "";
    /// <summary>
    /// Аргументы установщика от сервера; «{login}» и «{password}» агент заменяет частями пары кредов.
    /// </summary>
    public string Arguments { get; set; } = "";
    /// <summary>Пара кредов «логин:пароль» по secretsRef; null — сервер её не дал.</summary>
    public string? Secret { get; set; }
}

/// <summary>
/// Сервер Lanterex (Hub.BaseUrl): целевые версии ПО этой кассы («Целевые версии ПО») и дистрибутивы.
/// </summary>
public sealed class DistributionClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(20);
    private readonly HttpClient _http;
    private readonly Uri? _base;

    /// <param name="http">Клиент без общего тайм-аута: скачивание большого дистрибутива идёт долго.</param>
    public DistributionClient(HttpClient http, string baseUrl)
    {
        _http = http;
        _base = Uri.TryCreate(baseUrl, UriKind.Absolute, out var u) ? u : null;
    }

    /// <summary>Ключ ПО → целевая версия. Сервер не задан — пусто; недоступен — исключение.</summary>
    public async Task<Dictionary<string, string>> GetTargetsAsync(CancellationToken ct)
    {
        if (_base is null)
        {
            return new();
        }
        using var limit = Limit(ct);
        var reply = await _http.GetFromJsonAsync<TargetsReply>(new Uri(_base, "api/agent/install-targets"), Json, limit.Token);
        return new(reply?.Targets ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Дистрибутив ключа <paramref name="key"/> версии <paramref name="version"/>; null — сервер его не даёт.</summary>
    public async Task<Distribution?> GetDistributionAsync(string key, string version, string? secretsRef, CancellationToken ct)
    {
        if (_base is null)
        {
            return null;
        }
        var query = $"api/agent/distribution?key={Uri.EscapeDataString(key)}&version={Uri.EscapeDataString(version)}"
                    + (string.IsNullOrEmpty(secretsRef) ? "" : "&secretsRef=" + Uri.EscapeDataString(secretsRef));
        using var limit = Limit(ct);
        using var response = await _http.GetAsync(new Uri(_base, query), limit.Token);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Distribution>(Json, limit.Token);
    }

    /// <summary>Скачивает файл дистрибутива в <paramref name="path"/>.</summary>
    public async Task DownloadAsync(Distribution distribution, string path, CancellationToken ct)
    {
        var url = new Uri(_base ?? throw new InvalidOperationException("адрес сервера не задан (Hub.BaseUrl)."), distribution.Url);
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file, ct);
    }

    private static CancellationTokenSource Limit(CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(QueryTimeout);
        return cts;
    }

    private sealed class TargetsReply
    {
        public Dictionary<string, string>? Targets { get; set; }
    }
}
