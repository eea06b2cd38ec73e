namespace Lanterex.Contracts;

/// <summary>Итоговый снимок агента ЭСМ. Собирается без БД агента (он может быть мёртв) —
/// только read-only источники. Никогда ничего не скачивает:
/// находки — эвристика по данным, а не сетевой ресурс.
/// Серьёзность — в диагностике панели, не в этом объекте.
/// </summary>
public sealed class EspDiagnostics
{
    public DateTimeOffset CollectedUtc { get; set; }

    /// <summary>Известные режимы агента при диагностике: "esm" / "lmchz" / "" (не выбран).</summary>
    public string Mode { get; set; } = "";

    /// <summary>Сводный вердикт "Что происходит" — heartbeat-цвет. "ok" / "needs-attention" / "unknown".</summary>
    public string Health { get; set; } = "unknown";
    /// <summary>
    /// Plain-text explanation shown next to Health.
    /// </summary>
    public string HealthReason { get; set; } = "";

    public List<EspServiceInfo> Services { get; set; } = [];
    public List<string> InstallDirs { get; set; } = [];
    public List<EspPort> Ports { get; set; } = [];
    public List<EspHttpProbe> HttpProbes { get; set; } = [];
    public List<EspConfigFile> Configs { get; set; } = [];
    public List<EspLogFile> Logs { get; set; } = [];
    public List<string> Notes { get; set; } = [];

    /// <summary>
    /// Nullable LmChz flags and counters: null means the value could not be read, which is not the
    /// same as false or zero.
    /// </summary>
    public bool? LmChzDbReady { get; set; }
    public long? LmChzLocalCis { get; set; }
    public long? LmChzServerCis { get; set; }
    public DateTimeOffset? LmChzLastSyncUtc { get; set; }
    public bool LmChzNotConfigured { get; set; }
    public string LmChzDbText { get; set; } = "";
    public string LmChzVersion { get; set; } = "";

    /// <summary>
    /// Same default as Health: "unknown" until an authentication check has actually run.
    /// </summary>
    public string LmChzAuthStatus { get; set; } = "unknown";
    public string LmChzAuthText { get; set; } = "";
    public string LmChzMatchedLogin { get; set; } = "";
    public string LmChzLdbLogin { get; set; } = "";
    /// <summary>
    /// Holds a password found on the machine, so this snapshot must be handled like a credential
    /// wherever it is stored or shown.
    /// </summary>
    public string LmChzMatchedPassword { get; set; } = "";

    /// <summary>
    /// Nullable presence flags: null means not determined, as opposed to checked and absent.
    /// </summary>
    public bool? ControlModulePresent { get; set; }
    public bool? EsmInstalled { get; set; }
    public bool? LmChzInstalled { get; set; }
    public DateTimeOffset? EsmLicenseUntil { get; set; }
    public bool? EsmRegisteredState { get; set; }

    /// <summary>
    /// Empty string means no threat was recorded for ESP.
    /// </summary>
    public string DefenderEspThreat { get; set; } = "";
    public string KktDriverInfo { get; set; } = "";
    public List<EspNetCheck> NetChecks { get; set; } = [];

    /// <summary>
    /// Filled from the collected data above; each entry carries its own severity.
    /// </summary>
    public List<EspVerdict> Verdicts { get; set; } = [];
}

/// <summary>Вердикт-находка: сравнение наших знаний с фактом на машине.</summary>
public sealed class EspVerdict
{
    /// <summary>"ok" / "degraded" / "bad" / "unknown" / "info" — та же лестница, что у heartbeat.</summary>
    public string Severity { get; set; } = "info";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Action { get; set; } = "";
    /// <summary>
    /// How many occurrences back the finding; Evidence holds an optional sample.
    /// </summary>
    public int Count { get; set; }
    public string? Evidence { get; set; }
}

public sealed class EspServiceInfo
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public ServiceState State { get; set; }
    public string StartMode { get; set; } = "";
    /// <summary>
    /// Zero when the service has no running process.
    /// </summary>
    public int ProcessId { get; set; }

    /// <summary>Полный путь exe. Заполняется только для имен из белого списка ESM/ЛМ ЧЗ —
    /// не-ЭСМ процессы на той же машине не сканируем, Path — PII-поле.</summary>
    public string? ExePath { get; set; }

    /// <summary>
    /// Null when the working set could not be read.
    /// </summary>
    public long? WorkingSetBytes { get; set; }
    public bool InWhitelist { get; set; }
}

public sealed class EspPort
{
    /// <summary>
    /// Lowercase protocol name; defaults to "tcp".
    /// </summary>
    public string Proto { get; set; } = "tcp";
    public string LocalAddress { get; set; } = "";
    public int Port { get; set; }
    /// <summary>
    /// The owning process; ServiceName is filled when it matches a known service.
    /// </summary>
    public int ProcessId { get; set; }

    /// <summary>Имя сервиса, который слушает порт.</summary>
    public string? ServiceName { get; set; }
}

/// <summary>Проба HTTP: <see cref="Error"/> != null → соединение не удалось (отказ/нет ответа);
/// <see cref="StatusCode"/> != null → сервер ответил.</summary>
public sealed class EspHttpProbe
{
    public string Url { get; set; } = "";
    public int? StatusCode { get; set; }
    public string? Error { get; set; }

    /// <summary>Начало тела ответа — только для отображения.</summary>
    public string? BodySnippet { get; set; }

    /// <summary>
    /// Time spent on the probe, counted whether or not the connection succeeded.
    /// </summary>
    public long ElapsedMs { get; set; }
}

public sealed class EspConfigFile
{
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }

    /// <summary>Содержимое файла, если оно читалось; иначе только размер/mtime.</summary>
    public string? Content { get; set; }
    /// <summary>
    /// True when Content holds only the start of the file.
    /// </summary>
    public bool Truncated { get; set; }
}

public sealed class EspLogFile
{
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }
    public string? Tail { get; set; }
    /// <summary>
    /// How many trailing lines Tail holds.
    /// </summary>
    public int TailLines { get; set; }
}

/// <summary>Сетевая проверка доступности узла и порта.</summary>
public sealed class EspNetCheck
{
    /// <summary>
    /// Host and port reachability result; ElapsedMs is the time spent on the attempt.
    /// </summary>
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool Ok { get; set; }
    public long ElapsedMs { get; set; }
}
