namespace Lanterex.Core.Scenarios;

/// <summary>
/// Ответ кассира на «начать сейчас?»: начать сейчас или отложить на DeferMinutes минут; Answer —
/// надпись нажатой кнопки или «не ответил» (молчание 30 секунд и закрытие окна — согласие).
/// </summary>
public sealed record CashierConsent(bool StartNow, int DeferMinutes, string Answer);

/// <summary>
/// Окна кассира, которые шаги сценария показывают помимо окна прогресса: согласие с отсчётом
/// 30 секунд и плашка «технические работы». Реализует агент (CashierConsentBanner, CashierBanner).
/// </summary>
public interface ICashierUi
{
    /// <summary>Спрашивает согласие кассира; без ответа за 30 секунд — согласие.</summary>
    Task<CashierConsent> AskConsentAsync(string message, CancellationToken ct);

    /// <summary>Показывает плашку с сообщением (открытая плашка меняет текст).</summary>
    void ShowBanner(string message);

    /// <summary>Убирает плашку, если она открыта.</summary>
    void CloseBanner();
}

/// <summary>Текст для кассира: заголовок и пояснение из одного сообщения.</summary>
public static class CashierPrompt
{
    /// <summary>
    /// Делит сообщение на заголовок и пояснение: по первому переводу строки, иначе по первому «: »,
    /// иначе по концу первого предложения. Без разделителя — всё сообщение заголовок.
    /// </summary>
    public static (string Subject, string Body) Split(string text)
    {
        var t = (text ?? "").Trim();
        var cut = t.IndexOf('\n');
        var skip = 1;
        if (cut < 0)
        {
            cut = t.IndexOf(": ", StringComparison.Ordinal);
            skip = 2;
        }
        if (cut < 0)
        {
            // The sentence end stays with the subject: «Готово. Спасибо!» → «Готово.» + «Спасибо!».
            cut = t.IndexOfAny(['.', '!', '?']);
            while (cut >= 0 && cut + 1 < t.Length && !char.IsWhiteSpace(t[cut + 1])) cut = t.IndexOfAny(['.', '!', '?'], cut + 1);
            cut = cut >= 0 && cut + 1 < t.Length ? cut + 1 : -1;
            skip = 0;
        }
        return cut < 0 ? (t, "") : (t[..cut].Trim(), Sentence(t[(cut + skip)..]));
    }

    /// <summary>Текст как предложение: без краевых пробелов, с заглавной буквы.</summary>
    public static string Sentence(string text)
    {
        var t = (text ?? "").Trim();
        return t.Length == 0 ? t : char.ToUpper(t[0]) + t[1..];
    }
}
