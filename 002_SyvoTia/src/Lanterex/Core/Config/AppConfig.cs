using Lanterex.Contracts;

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
    public ServicesSettings Services { get; set; } = new();
    /// <summary>Кассовое приложение: как его закрыть и запустить снова (профиль кассы).</summary>
    public AppProfileDto CashApp { get; set; } = new() { Key = "moysklad" };
    public KktSettings Kkt { get; set; } = new();
    public MarkingSettings Marking { get; set; } = new();
    /// <summary>ПО, которое ставит и обновляет агент: ключ ("esm", "lmchz", "myassistant") → настройки.</summary>
    public Dictionary<string, SoftwareSettings> Software { get; set; } = new();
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
    /// <summary>
    /// Сценарии кнопки починки — id встроенных сценариев по порядку; пусто или только неизвестные id —
    /// диагностика кассы (BuiltinScenarios.ResolveButtonScenarios).
    /// </summary>
    public List<string> ButtonScenarios { get; set; } = new();
    /// <summary>true — агент пишет на обоях номер кассы, IP, своё состояние, связь с сервером и версию.</summary>
    public bool WallpaperInfo { get; set; }
}

/// <summary>Секция Hub: сервер, которому агент подчиняется и на котором подключается касса (целевые версии ПО, дистрибутивы).</summary>
public sealed class HubSettings
{
    /// <summary>Адрес сервера, например https://hub.example/; пусто — сервер не задан.</summary>
    public string BaseUrl { get; set; } = "";
}

/// <summary>Секция Services: группы служб кассы, которые агент показывает и перезапускает.</summary>
public sealed class ServicesSettings
{
    /// <summary>Группа ("esm", "lmchz") → имена служб Windows в порядке запуска.</summary>
    public Dictionary<string, List<string>> Groups { get; set; } = new();
    /// <summary>Сколько ждать подъёма служб после перезапуска.</summary>
    public int StartWaitSeconds { get; set; } = 20;
}

/// <summary>Секция Kkt: связь с драйвером кассового аппарата.</summary>
public sealed class KktSettings
{
    /// <summary>Адрес драйвера ККТ (его HTTP-мост на этом компьютере).</summary>
    public string DriverUrl { get; set; } = "";
    /// <summary>Сохранённый канал связи ("usb", "ethernet", "com", "eot"); пусто — не задан.</summary>
    public string Channel { get; set; } = "";
    /// <summary>Адрес на сохранённом канале (COM-порт, IP); пусто — по умолчанию драйвера.</summary>
    public string Address { get; set; } = "";
}

/// <summary>Секция Marking: локальные адреса модулей маркировки (ЕСМ / ТС ПИоТ и ЛМ ЧЗ).</summary>
public sealed class MarkingSettings
{
    public string EsmStatusUrl { get; set; } = "";
    public string LmChzStatusUrl { get; set; } = "";
}

/// <summary>Настройки одного ПО из секции Software.</summary>
public sealed class SoftwareSettings
{
    /// <summary>Название для кассира и отчёта («ЕСМ»).</summary>
    public string Title { get; set; } = "";
    /// <summary>Шаблон имени в списке установленных программ (ProgramNamePattern).</summary>
    public string NamePattern { get; set; } = "";
    /// <summary>Дополнительные аргументы msiexec; проверяются MsiInstallArguments.</summary>
    public string MsiArguments { get; set; } = "";
}
