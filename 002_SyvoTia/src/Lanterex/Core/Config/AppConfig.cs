namespace Lanterex.Core.Config;

/// <summary>
/// Настройки агента из config/appsettings.json. Каждая секция — простой класс; секция, которой нет
/// в файле, остаётся со значениями по умолчанию.
/// </summary>
public sealed class AppConfig
{
    public LoggingSettings Logging { get; set; } = new();
    public AppSettings App { get; set; } = new();
    public HubSettings Hub { get; set; } = new();
}

/// <summary>Секция Logging.</summary>
public sealed class LoggingSettings
{
    /// <summary>
    /// Минимальный уровень лога Serilog: Verbose, Debug, Information, Warning, Error или Fatal.
    /// Ключ запуска --debug ставит "Debug" на время запуска.
    /// </summary>
    public string Level { get; set; } = "Information";
}

/// <summary>Секция App.</summary>
public sealed class AppSettings
{
    /// <summary>true — агент только показывает, что сделал бы, и ничего не меняет.</summary>
    public bool DryRun { get; set; }
}

/// <summary>Секция Hub: сервер, которому агент подчиняется и на котором подключается касса.</summary>
public sealed class HubSettings
{
    /// <summary>Адрес сервера, например https://hub.example/; пусто — сервер не задан.</summary>
    public string BaseUrl { get; set; } = "";
}
