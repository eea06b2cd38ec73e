/*
 * Examines the marking module without changing anything and turns what it finds into verdicts and
 * a health word. CollectAsync reads the configured "esm" and "lmchz" service groups and one list
 * of installed programs, and asks the local status address of each module judged installed; it
 * then adds one verdict per problem and derives the health from their severities. ESM problems
 * weigh more: its absence, stopped services or silence are "bad", while every LM problem is only
 * "degraded".
 */
using System.Text.Json;
using Lanterex.Contracts;
using Lanterex.Core.Config;

namespace Lanterex.Core.Services;

/// <summary>Снимок модуля маркировки с выводами для шагов сценария.</summary>
/// <param name="Health">"ok", "degraded" (работает с замечаниями) или "down".</param>
public sealed record EspReport(EspDiagnostics Diagnostics, string Health, bool EsmMissing, bool EsmOutdated,
    bool LmMissing, bool LmOutdated, int? RegState);

/// <summary>
/// Диагностика модуля маркировки, ничего не меняя: службы ЕСМ и ЛМ ЧЗ, установленные версии,
/// локальные адреса состояния ЕСМ (регистрация ТС ПИоТ, лицензия) и ЛМ ЧЗ (готовность базы).
/// </summary>
public sealed class EspProbe
{
    /// <summary>regState ЕСМ, при котором ТС ПИоТ настроена.</summary>
    public const int RegStateConfigured = 4;

    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase, so a body field
    /// regState fills RegState.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AppConfig _config;
    private readonly IMachine _machine;
    private readonly HttpClient _http;

    public EspProbe(AppConfig config, IMachine machine, HttpClient http)
    {
        _config = config;
        _machine = machine;
        _http = http;
    }

    /// <summary>Версия установленного ПО по его шаблону имени; "" — версия не указана; null — не установлено.</summary>
    public string? InstalledVersion(string softwareKey) => InstalledVersion(softwareKey, _machine.InstalledPrograms());

    private string? InstalledVersion(string softwareKey, IReadOnlyList<InstalledProgramDto> programs)
    {
        // Null when the key has no software entry or its name pattern is empty, since with no
        // pattern nothing can be matched.
        if (!_config.Software.TryGetValue(softwareKey, out var sw) || sw.NamePattern.Length == 0)
        {
            return null;
        }
        var program = programs.FirstOrDefault(p => ProgramNamePattern.Matches(p.Name, sw.NamePattern));
        // The first matching program decides; a match without a version gives "", so the caller
        // still sees it installed and Outdated treats it as not outdated.
        return program is null ? null : program.Version ?? "";
    }

    /// <summary>regState ЕСМ с его локального адреса; null — ЕСМ не ответил.</summary>
    public async Task<int?> EsmRegStateAsync(CancellationToken ct) =>
        (await ReadAsync<EsmStatus>(_config.Marking.EsmStatusUrl, ct))?.RegState;

    public async Task<EspReport> CollectAsync(IReadOnlyDictionary<string, string> targets, CancellationToken ct)
    {
        var d = new EspDiagnostics { CollectedUtc = DateTimeOffset.UtcNow };
        var esmServices = Services("esm");
        var lmServices = Services("lmchz");
        // One read of the installed programs (the registry on a cash desk) serves both modules.
        var programs = _machine.InstalledPrograms();
        var esmVersion = InstalledVersion("esm", programs);
        var lmVersion = InstalledVersion("lmchz", programs);
        // Installed if the program is listed or any configured service exists, so a module with
        // services but no uninstall entry is still checked.
        d.EsmInstalled = esmVersion is not null || esmServices.Any(s => s.State != ServiceState.NotFound);
        d.LmChzInstalled = lmVersion is not null || lmServices.Any(s => s.State != ServiceState.NotFound);
        // A module judged absent is not asked over HTTP and its status stays null.
        var esm = d.EsmInstalled == true ? await ReadAsync<EsmStatus>(_config.Marking.EsmStatusUrl, ct) : null;
        var lm = d.LmChzInstalled == true ? await ReadAsync<LmStatus>(_config.Marking.LmChzStatusUrl, ct) : null;

        var esmOutdated = Outdated(esmVersion, targets, "esm");
        var lmOutdated = Outdated(lmVersion, targets, "lmchz");
        void Verdict(string severity, string title) => d.Verdicts.Add(new EspVerdict { Severity = severity, Title = title });
        if (d.EsmInstalled != true)
        {
            Verdict("bad", "ЕСМ не установлен");
        }
        else
        {
            foreach (var s in esmServices.Where(s => s.State != ServiceState.Running)) Verdict("bad", $"Служба {s.Name} не работает ({s.State})");
            if (esm is null) Verdict("bad", "ЕСМ не отвечает");
            else if (esm.RegState != RegStateConfigured) Verdict("degraded", $"ТС ПИоТ не настроена (regState {esm.RegState})");
            // The lifted comparison is false when ESM did not answer or sent no licence date, so
            // only a known past date adds a verdict.
            if (esm?.LicenseUntil < d.CollectedUtc) Verdict("degraded", $"Лицензия ЕСМ истекла {esm.LicenseUntil:dd.MM.yyyy}");
            // Indexing targets is safe here: Outdated is true only after TryGetValue found the
            // "esm" key.
            if (esmOutdated) Verdict("degraded", $"ЕСМ {esmVersion} устарел (нужна {targets["esm"]})");
        }
        if (d.LmChzInstalled != true)
        {
            Verdict("degraded", "ЛМ ЧЗ не установлен");
        }
        else
        {
            foreach (var s in lmServices.Where(s => s.State != ServiceState.Running)) Verdict("degraded", $"Служба {s.Name} не работает ({s.State})");
            // A DbReady of false or missing counts as a base not ready, reported with the status
            // text the module sent.
            if (lm is null) Verdict("degraded", "ЛМ ЧЗ не отвечает");
            else if (lm.DbReady != true) Verdict("degraded", $"База марок ЛМ ЧЗ не готова ({lm.Status})");
            if (lmOutdated) Verdict("degraded", $"ЛМ ЧЗ {lmVersion} устарел (нужна {targets["lmchz"]})");
        }
        // Example: a healthy ESM and an absent LM give one degraded verdict and "degraded", while
        // an absent ESM alone gives "down".
        var health = d.Verdicts.Any(v => v.Severity == "bad") ? "down" : d.Verdicts.Count > 0 ? "degraded" : "ok";
        d.HealthReason = health == "ok"
            ? "Службы ЕСМ и ЛМ ЧЗ работают, ТС ПИоТ настроена."
            : string.Join("; ", d.Verdicts.Select(v => v.Title)) + ".";
        return new EspReport(d, health, d.EsmInstalled != true, esmOutdated, d.LmChzInstalled != true, lmOutdated, esm?.RegState);
    }

    /// <summary>
    /// A group missing from settings gives an empty list; missing services are kept with State
    /// NotFound, not dropped.
    /// </summary>
    private List<ServiceStatusDto> Services(string group) =>
        (_config.Services.Groups.GetValueOrDefault(group) ?? []).Select(_machine.QueryService).ToList();

    /// <summary>An installed version below the hub's target; an unknown target or version is not outdated.</summary>
    private static bool Outdated(string? installed, IReadOnlyDictionary<string, string> targets, string key) =>
        !string.IsNullOrEmpty(installed) && targets.TryGetValue(key, out var target) && VersionText.Compare(installed, target) < 0;

    /// <summary>
    /// Null for an invalid address, a non-success status, a failed request, a body that is not this
    /// JSON or an HttpClient timeout; cancellation by the caller's token propagates.
    /// </summary>
    private async Task<T?> ReadAsync<T>(string url, CancellationToken ct) where T : class
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }
        try
        {
            using var response = await _http.GetAsync(uri, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            return response.IsSuccessStatusCode ? JsonSerializer.Deserialize<T>(body, Json) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return null;
        }
    }

    private sealed class EsmStatus
    {
        /// <summary>
        /// Stays 0 when the body lacks regState, which differs from RegStateConfigured and is
        /// reported as not configured.
        /// </summary>
        public int RegState { get; set; }
        public DateTimeOffset? LicenseUntil { get; set; }
    }

    private sealed class LmStatus
    {
        public string Status { get; set; } = "";
        public bool? DbReady { get; set; }
    }
}
