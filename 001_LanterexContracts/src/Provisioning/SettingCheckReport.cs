/*
 * Holds a setting's checked state with its actual and expected values, reboot flag and problem
 * text, and renders them as one Russian line.
 */
using System.Text;

namespace Lanterex.Contracts.Provisioning;

/// <summary>
/// Outcome of inspecting a setting.
/// </summary>
public sealed record SettingCheckReport(
    SettingCheckState State,
    string Actual = "",
    string Expected = "",
    bool RebootRequired = false,
    string Problem = "")
{
    public bool IsOk => State == SettingCheckState.Ok;

    /// <summary>
    /// Parts are joined by " · ". Problem is added only for Unknown, with a default text when it is
    /// empty. Example: Actual "1" and Expected "0" give "сейчас: 1 · ожидается: 0".
    /// </summary>
    public string Text()
    {
        var sb = new StringBuilder();
        if (Actual.Length > 0) sb.Append("сейчас: ").Append(Actual);
        if (Expected.Length > 0) sb.Append(sb.Length > 0 ? " · " : "").Append("ожидается: ").Append(Expected);
        if (State == SettingCheckState.Unknown)
            sb.Append(sb.Length > 0 ? " · " : "").Append(Problem.Length > 0 ? Problem : "состояние не прочитано");
        return sb.ToString();
    }
}

/// <summary>
/// Differs is listed first, so it is the enum's default value, 0.
/// </summary>
public enum SettingCheckState
{
    Differs,
    Ok,
    Unknown
}
