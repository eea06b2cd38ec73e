/*
 * Asks the cashier whether to start now or to defer by 1, 3 or 5 minutes, and exposes the answer
 * as a task. A one-second timer counts down from 30. If the count reaches zero, or the window is
 * closed without a choice, the task resolves as consent with zero delay. Only the first outcome
 * counts because every path uses TrySetResult. Finish records the result and then closes the
 * window.
 */
using System.Windows;
using Lanterex.Core.Scenarios;

namespace Lanterex.App;

/// <summary>Вопрос кассиру: начать сейчас или отложить; без ответа за 30 секунд считается согласием.</summary>
public partial class CashierConsentBanner : Window
{
    private const int Total = 30;
    private readonly System.Windows.Threading.DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Continuations on Result run asynchronously, not inside the click, tick or Close call that
    /// sets the result.
    /// </summary>
    private readonly TaskCompletionSource<CashierConsent> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _left = Total;

    public Task<CashierConsent> Result => _tcs.Task;

    public CashierConsentBanner()
    {
        InitializeComponent();
        Loaded += (_, _) => ShowLeft();
        _timer.Tick += (_, _) =>
        {
            // Loaded shows 30, and the 30th tick brings the count to 0, which answers for the
            // cashier.
            _left--;
            if (_left <= 0)
            {
                Finish(new CashierConsent(true, 0, "не ответил"));
                return;
            }
            ShowLeft();
        };
        _timer.Start();
        // If Finish already ran, this TrySetResult is ignored, so a button choice is not
        // overwritten.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _tcs.TrySetResult(new CashierConsent(true, 0, "не ответил"));
        };
    }

    /// <summary>Обновляет текст, если обнаружится следующее событие очереди, пока окно ещё открыто.</summary>
    public void SetMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var (subject, rest) = CashierPrompt.Split(text);
        TitleText.Text = CashierPrompt.Sentence(subject);
        BodyText.Text = rest;
        BodyText.Visibility = string.IsNullOrWhiteSpace(rest) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowLeft()
    {
        LeftNum.Text = Math.Max(0, _left).ToString();
    }

    private void OnYes(object sender, RoutedEventArgs e)
        => Finish(new CashierConsent(true, 0, "Начать сейчас"));

    private void OnDefer1(object sender, RoutedEventArgs e)
        => Finish(new CashierConsent(false, 1, "Нет, через 1 мин"));

    private void OnDefer3(object sender, RoutedEventArgs e)
        => Finish(new CashierConsent(false, 3, "Нет, через 3 мин"));

    private void OnDefer5(object sender, RoutedEventArgs e)
        => Finish(new CashierConsent(false, 5, "Нет, через 5 мин"));

    private void Finish(CashierConsent result)
    {
        _timer.Stop();
        _tcs.TrySetResult(result);
        try { Close(); } catch { /* уже закрыто */ }
    }
}
