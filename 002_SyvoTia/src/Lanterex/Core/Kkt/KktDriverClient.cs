using System.Net.Http.Json;
using System.Text.Json;
using Lanterex.Contracts;

namespace Lanterex.Core.Kkt;

/// <summary>
/// Драйвер кассового аппарата (ДТО10 АТОЛ, DrvFR POScenter/Штрих и их тест-драйверы) через его
/// HTTP-мост по адресу Kkt.DriverUrl. Три операции: список устройств (dkktList — через ЕСМ, порт
/// не занимает), прямой опрос по каналу и действие тест-драйвера. Недоступный мост — ответ с Error,
/// а не исключение.
/// </summary>
public sealed class KktDriverClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri? _base;

    public KktDriverClient(HttpClient http, string driverUrl)
    {
        _http = http;
        _base = Uri.TryCreate(driverUrl, UriKind.Absolute, out var u) ? u : null;
    }

    /// <summary>Безопасный зонд: есть ли ККТ, кто держит её порт, открыт ли чек.</summary>
    public async Task<KktListReply> ListAsync(CancellationToken ct) =>
        await PostAsync<KktListReply>("kkt/list", new { }, e => new KktListReply { Error = e }, ct);

    /// <summary>
    /// Прямой опрос драйвером вендора по каналу ("usb", "ethernet", "eot", "com"; "find" — автопоиск
    /// драйвера). Занятый другим клиентом канал — Busy.
    /// </summary>
    public async Task<KktReadReply> ReadAsync(string vendor, string channel, string? address, CancellationToken ct) =>
        await PostAsync<KktReadReply>("kkt/read", new { vendor, channel, address }, e => new KktReadReply { Error = e }, ct);

    /// <summary>Действие тест-драйвера ("piot-ready": лицензия ИТС + флаг «20. ЕС ПИоТ» + перезагрузка ККТ).</summary>
    public async Task<KktReadReply> TestDriverAsync(string action, CancellationToken ct) =>
        await PostAsync<KktReadReply>("kkt/test-driver", new { action }, e => new KktReadReply { Error = e }, ct);

    private async Task<T> PostAsync<T>(string path, object body, Func<string, T> failed, CancellationToken ct)
    {
        if (_base is null)
        {
            return failed("адрес драйвера ККТ не задан (Kkt.DriverUrl).");
        }
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_base, path), body, Json, ct);
            if (!response.IsSuccessStatusCode)
            {
                return failed($"драйвер ККТ ответил {(int)response.StatusCode}.");
            }
            return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? failed("пустой ответ драйвера ККТ.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return failed("драйвер ККТ недоступен: " + ex.Message);
        }
    }
}

/// <summary>Ответ зонда dkktList.</summary>
public sealed class KktListReply
{
    public bool Found { get; set; }
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string ConnectionType { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>Порт ККТ занят другим клиентом (кассовой программой, тест-драйвером).</summary>
    public bool Held { get; set; }
    public string? Holder { get; set; }
    /// <summary>Открыт чек (идёт продажа); null — не удалось узнать.</summary>
    public bool? ReceiptOpen { get; set; }
    public string? Error { get; set; }
}

/// <summary>Ответ прямого опроса или тест-драйвера.</summary>
public sealed class KktReadReply
{
    public bool Ok { get; set; }
    public bool Busy { get; set; }
    public string? Holder { get; set; }
    public KktStatusDto? Device { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
}
