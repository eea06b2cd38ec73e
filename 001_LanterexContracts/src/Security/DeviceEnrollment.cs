using System.Text.Json.Serialization;

namespace Lanterex.Contracts.Security;

/// <summary>
/// Тело запроса входа устройства.
/// </summary>
public sealed class DeviceEnrollRequest
{
    /// <summary>Код из пакета агента.</summary>
    public required string Code { get; set; }
    /// <summary>
    /// This property is optional here; the others default to empty strings, so a missing JSON field
    /// arrives as "", not null.
    /// </summary>
    public string? AdminPublicKey { get; set; }
    /// <summary>Идентификатор агента.</summary>
    public string AgentId { get; set; } = "";
    /// <summary>Открытый ключ устройства.</summary>
    public string PublicKey { get; set; } = "";
    public string Fingerprint { get; set; } = "";
}

/// <summary>
/// Ответ на вход устройства.
/// </summary>
public sealed class DeviceEnrollReply
{
    /// <summary>Вход принят.</summary>
    public bool Ok { get; set; }
    /// <summary>Состояние входа.</summary>
    public string State { get; set; } = "";
    /// <summary>
    /// Причина отказа.
    /// </summary>
    public string Reason { get; set; } = "";
    /// <summary>Отпечаток ключа устройства.</summary>
    public string? Fingerprint { get; set; }

    /// <summary>
    /// Номер карточки ожидания.
    /// </summary>
    public int? Number { get; set; }

    /// <summary>Опознавательный знак карточки.</summary>
    public string? ClaimNumber { get; set; }

    /// <summary>
    /// Карточка устройства для показа администратору.
    /// </summary>
    public string? Card { get; set; }

    /// <summary>Короткий номер карточки устройства.</summary>
    public int? ShortId { get; set; }

    /// <summary>Причина отклонения одним словом.</summary>
    public string? Refusal { get; set; }
}
