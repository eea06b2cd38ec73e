namespace Lanterex.Core.Security;

/// <summary>
/// Состояние ключа кассы для полосы «Ключ кассы» в окне подробностей. Окно сравнивает виды через ==
/// раз в секунду, поэтому это record: одинаковые виды равны.
/// </summary>
/// <param name="Fingerprint">Отпечаток ключа; "" — ключа ещё нет.</param>
/// <param name="KeyProblem">Почему ключ не создан и не прочитан; null — всё в порядке.</param>
/// <param name="Sending">Заявка с кодом отправляется, ответа ещё нет.</param>
/// <param name="Attempt">
/// Номер отправки: у каждого ответа свой вид, так что повторный такой же отказ окно тоже покажет.
/// </param>
/// <param name="State">
/// Состояние принятой сервером заявки (<see cref="AgentEnrollment.PendingState"/>,
/// <see cref="AgentEnrollment.ApprovedState"/>); "" — заявка не принята.
/// </param>
/// <param name="Number">Номер карточки ожидания на сервере.</param>
/// <param name="ShortId">Короткий номер кассы («Касса № N»); 0 — ещё не присвоен.</param>
/// <param name="CodeProblem">Почему последний код не принят сервером; null — не было отказа.</param>
public sealed record AgentEnrollmentView(
    string Fingerprint,
    string? KeyProblem,
    bool Sending,
    int Attempt,
    string State,
    int? Number,
    int ShortId,
    string? CodeProblem);

/// <summary>Тексты полосы «Ключ кассы».</summary>
public static class AgentEnrollmentText
{
    /// <summary>Полоса видна, пока ключ не одобрен администратором.</summary>
    public static bool StripVisible(AgentEnrollmentView view) => view.State != AgentEnrollment.ApprovedState;

    public static string Title(AgentEnrollmentView view) => view switch
    {
        { State: AgentEnrollment.ApprovedState } => "Ключ кассы одобрен",
        { KeyProblem: not null } => "Ключ кассы не создан",
        { Fingerprint.Length: 0 } => "Ключ кассы создаётся…",
        { Sending: true } => "Ключ кассы: заявка отправляется…",
        { State.Length: > 0 } => "Ключ кассы ждёт одобрения администратора",
        _ => "Ключ кассы не подключён к серверу",
    };

    public static string Hint(AgentEnrollmentView view) => view switch
    {
        { State: AgentEnrollment.ApprovedState } => $"Касса № {view.ShortId}.",
        { KeyProblem: not null } =>
            $"Не удалось создать или прочитать ключ: {view.KeyProblem} Касса работает как раньше.",
        { Fingerprint.Length: 0 } => "Подождите несколько секунд.",
        { Sending: true } => "Результат появится здесь.",
        { State.Length: > 0 } =>
            (view.Number is { } number ? $"Заявка № {number} у администратора. " : "Заявка у администратора. ") +
            "Назовите ему контрольную часть отпечатка: он сверит её с заявкой и одобрит ключ.",
        _ => "Введите код от администратора и нажмите «Отправить». " +
             "Затем администратор сверит контрольную часть отпечатка и одобрит ключ.",
    };

    /// <summary>Связь с сервером одной строкой (надпись на обоях).</summary>
    public static string LinkStatus(AgentEnrollmentView view) => view switch
    {
        { State: AgentEnrollment.ApprovedState } => "подключена",
        { KeyProblem: not null } => "ключ кассы не создан",
        { Fingerprint.Length: 0 } => "ключ кассы создаётся",
        { Sending: true } => "заявка отправляется",
        { State.Length: > 0 } => "ключ ждёт одобрения администратора",
        { CodeProblem: not null } => "код не принят",
        _ => "не подключена (нужен код администратора)",
    };

    /// <summary>
    /// Контрольная часть — последние 8 цифр отпечатка, двумя группами: их администратор сверяет с
    /// заявкой на сервере.
    /// </summary>
    public static string CheckPart(string fingerprint) =>
        FormatFingerprint(fingerprint.Length > 8 ? fingerprint[^8..] : fingerprint);

    /// <summary>Отпечаток для чтения: группы по 4 цифры через пробел.</summary>
    public static string FormatFingerprint(string fingerprint) =>
        string.Join(' ', fingerprint.Chunk(4).Select(group => new string(group)));
}
