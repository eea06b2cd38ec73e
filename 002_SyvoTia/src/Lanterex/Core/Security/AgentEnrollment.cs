using System.Net.Http.Json;
using System.Text.Json;
using Lanterex.Contracts.Security;
using Lanterex.Core.Config;
using Serilog;

namespace Lanterex.Core.Security;

/// <summary>
/// Подключение кассы к серверу: ключ кассы (<see cref="DeviceKeyStore"/>) и заявка с кодом от
/// администратора. Окно подробностей получает две функции: <see cref="View"/> — текущее состояние
/// и <see cref="Submit"/> — отправить код. Заявка уходит в фоне, ответ сервера появляется в виде.
/// При запуске ключ читается или создаётся; если заявка ещё не принята, уходит код из пакета агента
/// (<see cref="InstallCodeSource.Read"/>), а если заявка ждёт одобрения, её код отправляется снова —
/// так вид узнаёт, одобрил ли её администратор. После одобрения при запуске ничего не отправляется.
/// </summary>
public sealed class AgentEnrollment : IDisposable
{
    /// <summary>Путь заявки на сервере, относительно Hub.BaseUrl.</summary>
    public const string EnrollPath = "api/device/enroll";
    /// <summary>Заявка принята и ждёт одобрения администратора.</summary>
    public const string PendingState = "pending";
    /// <summary>Администратор одобрил ключ.</summary>
    public const string ApprovedState = "approved";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly ILogger _log;
    private readonly DeviceKeyStore _store;
    private readonly HttpClient? _http;
    private DeviceIdentity? _identity;
    private EnrollmentRecord? _record;
    private AgentEnrollmentView _view = new("", null, false, 0, "", null, 0, null);

    /// <param name="config">Адрес сервера — Hub.BaseUrl; пустой или неверный — код не отправляется.</param>
    /// <param name="log">Лог агента.</param>
    /// <param name="packageCode">Код из пакета агента (<see cref="InstallCodeSource.Read"/>) или null.</param>
    /// <param name="store">Хранилище ключа; по умолчанию — в <see cref="DeviceKeyStore.DefaultDir"/>.</param>
    public AgentEnrollment(AppConfig config, ILogger log, string? packageCode, DeviceKeyStore? store = null)
    {
        _log = log;
        _store = store ?? new DeviceKeyStore(DeviceKeyStore.DefaultDir);
        var baseUrl = config.Hub.BaseUrl.Trim();
        // Without the trailing slash the last segment of the address would be replaced by EnrollPath.
        // Only http(s) counts: on Linux "/" alone would parse as an absolute file URI.
        if (Uri.TryCreate(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/", UriKind.Absolute, out var baseUri)
            && (baseUri.Scheme == Uri.UriSchemeHttp || baseUri.Scheme == Uri.UriSchemeHttps))
        {
            _http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(30) };
        }
        _ = Task.Run(() => Start(packageCode));
    }

    /// <summary>Короткий номер кассы из одобренной заявки («Касса № N», обои); 0 — ещё не присвоен.</summary>
    public int ShortId => View().ShortId;

    /// <summary>Текущее состояние ключа и заявки.</summary>
    public AgentEnrollmentView View()
    {
        lock (_gate)
        {
            return _view;
        }
    }

    /// <summary>
    /// Отправляет код в фоне. Возвращает причину, если код отвергнут сразу (пустой, не того вида,
    /// ключа ещё нет, сервер не задан, заявка уже отправляется), иначе null.
    /// </summary>
    public string? Submit(string code)
    {
        code = (code ?? "").Trim();
        if (code.Length == 0)
        {
            return "Введите код от администратора.";
        }
        if (!InstallCodeSource.IsCodeForm(code))
        {
            return "Код — это латинские буквы, цифры и дефисы, от 4 до 64 знаков.";
        }
        DeviceIdentity identity;
        lock (_gate)
        {
            if (_identity is null)
            {
                return "Ключ кассы ещё не готов.";
            }
            if (_http is null)
            {
                return "Адрес сервера не задан (Hub.BaseUrl в config/appsettings.json).";
            }
            if (_view.Sending)
            {
                return "Заявка уже отправляется — дождитесь ответа.";
            }
            identity = _identity;
            _view = _view with { Sending = true, Attempt = _view.Attempt + 1, CodeProblem = null };
        }
        _ = Task.Run(() => SendAsync(identity, code));
        return null;
    }

    private void Start(string? packageCode)
    {
        DeviceIdentity identity;
        EnrollmentRecord? record;
        try
        {
            identity = _store.LoadOrCreate();
            record = _store.LoadEnrollment();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Ключ кассы не создан и не прочитан ({Dir})", _store.Dir);
            lock (_gate)
            {
                _view = _view with { KeyProblem = ex.Message };
            }
            return;
        }
        _log.Information("Ключ кассы: агент {AgentId}, отпечаток {Fingerprint}, заявка {State}",
            identity.AgentId, identity.Fingerprint, record?.State ?? "—");
        lock (_gate)
        {
            _identity = identity;
            _record = record;
            _view = _view with
            {
                Fingerprint = identity.Fingerprint,
                State = record?.State ?? "",
                Number = record?.Number,
                ShortId = record?.ShortId ?? 0,
            };
        }
        var code = record is null ? packageCode : record.State == ApprovedState ? null : record.Code;
        if (code is not null && Submit(code) is { } problem)
        {
            _log.Warning("Код {Code} при запуске не отправлен: {Problem}", code, problem);
        }
    }

    private async Task SendAsync(DeviceIdentity identity, string code)
    {
        var request = new DeviceEnrollRequest
        {
            Code = code,
            AgentId = identity.AgentId,
            PublicKey = identity.PublicKey,
            Fingerprint = identity.Fingerprint,
        };
        DeviceEnrollReply? reply = null;
        string? problem;
        try
        {
            _log.Information("Заявка подключения кассы с кодом {Code}", code);
            using var response = await _http!.PostAsJsonAsync(EnrollPath, request, Json);
            // A refusal may come with an error status; its body still says why.
            try
            {
                reply = await response.Content.ReadFromJsonAsync<DeviceEnrollReply>(Json);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
            }
            problem = reply is null ? $"сервер ответил {(int)response.StatusCode} без ответа на заявку."
                : reply.Ok ? null
                : RefusalText(reply.Refusal, reply.Reason);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Сервер недоступен для заявки подключения");
            problem = "сервер недоступен (" + ex.Message + "). Повторите позже.";
        }

        EnrollmentRecord? accepted = null;
        if (problem is null)
        {
            var state = string.IsNullOrEmpty(reply!.State) ? PendingState : reply.State;
            lock (_gate)
            {
                accepted = _record = new EnrollmentRecord(code, state, reply.Number, reply.ShortId ?? _record?.ShortId ?? 0);
            }
            _log.Information("Заявка принята: {State}, карточка {Number}, касса № {ShortId}",
                accepted.State, accepted.Number, accepted.ShortId);
            try
            {
                _store.SaveEnrollment(accepted);
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Принятая заявка не записана в {Dir}", _store.Dir);
            }
        }
        else
        {
            _log.Warning("Код {Code} не принят: {Problem}", code, problem);
        }
        lock (_gate)
        {
            _view = accepted is null
                ? _view with { Sending = false, CodeProblem = problem }
                : _view with
                {
                    Sending = false,
                    CodeProblem = null,
                    State = accepted.State,
                    Number = accepted.Number,
                    ShortId = accepted.ShortId,
                };
        }
    }

    /// <summary>Текст отказа сервера по коду <see cref="DeviceEnrollRefusal"/>; неизвестный код — текст сервера.</summary>
    private static string RefusalText(string? refusal, string? reason) => refusal switch
    {
        DeviceEnrollRefusal.Retry => "сервер занят, отправьте код ещё раз через минуту.",
        DeviceEnrollRefusal.Code => "такого кода нет или он уже использован. Попросите у администратора новый.",
        DeviceEnrollRefusal.KeyRevoked => "ключ этой кассы отозван администратором.",
        DeviceEnrollRefusal.NameTaken => "имя этой кассы уже занято на сервере — обратитесь к администратору.",
        DeviceEnrollRefusal.PendingOther => "по этому коду уже ждёт одобрения заявка другой кассы.",
        DeviceEnrollRefusal.Invalid => "сервер не понял заявку (неверный ключ или отпечаток).",
        DeviceEnrollRefusal.Admin => "администратор отклонил заявку.",
        DeviceEnrollRefusal.FingerprintShared => "такой отпечаток уже есть у другой кассы — обратитесь к администратору.",
        _ => string.IsNullOrWhiteSpace(reason) ? $"сервер отказал ({refusal})." : reason,
    };

    public void Dispose() => _http?.Dispose();
}
