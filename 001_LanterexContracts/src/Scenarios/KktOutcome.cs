namespace Lanterex.Contracts.Scenarios;

/// <summary>Результат опроса ККТ.</summary>
public sealed record KktOutcome(bool Found, bool Full, bool Busy,
    string Vendor, string ConnectionType, string Message);
