namespace Lanterex.Contracts;

/// <summary>Манифест дистрибутива ESM: «из чего собран bundle» — стабильная идентификация по детерминированным полям, без времени/UID/cwd.</summary>
public sealed record EsmBundleManifest(
    string Schema,
    string Version,
    string Kkt,
    IReadOnlyList<EsmBundleComponent> Components);

/// <summary>Один листовой компонент дистрибутива.</summary>
public sealed record EsmBundleComponent(
    string Role,
    string Path,
    string Sha256,
    string Kkt = "",
    string Bits = "");
