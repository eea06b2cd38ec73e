using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Lanterex.Contracts;

namespace Lanterex.App;

/// <summary>
/// Общий диалог с прогрессом починки: одно окно на весь сеанс —
/// шаги с иконкой/статусом/цветом, бейдж «Попытка N из M» при авто-перезапуске,
/// вопрос кассиру, итог. После итога окно закрывается само (ошибка — дольше).
/// Закрыть (✕) можно, когда итог уже есть или починка отменена.
/// </summary>
public partial class RecoveryDialog : Window
{
    /// <summary>Ручка отмены: кассир жмёт «Отменить» → сессия в Core прерывается по этому токену.</summary>
    public CancellationToken CancellationToken => _cts.Token;
    /// <summary>
    /// Cancelling this source is one of two states in which OnClosing lets the window close. The
    /// other is a shown result.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private readonly ObservableCollection<StepRow> _rows = new();
    /// <summary>
    /// Rows are keyed by exact step title. A later event with the same title rewrites the existing
    /// row instead of adding one, so the plan skeleton and the progress events must use identical
    /// titles.
    /// </summary>
    private readonly Dictionary<string, StepRow> _byTitle = new();
    private bool _finished;
    /// <summary>
    /// This is the default answer of the current question. It is reused when the question is cut
    /// short by a result or by closing, and it stays empty until the first question.
    /// </summary>
    private string _askFallback = "";
    /// <summary>
    /// This is null whenever no question is pending, which is how CompleteAsk answers each question
    /// only once.
    /// </summary>
    private TaskCompletionSource<string>? _askTcs;
    private DispatcherTimer? _askTimer;

    public RecoveryDialog()
    {
        InitializeComponent();
        StepsHost.ItemsSource = _rows;
        // Компактная карточка в правом верхнем углу рабочей области.
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            // This uses the fixed XAML Width of 460. For example, a work area ending at 1920 gives
            // Left = 1920 − 460 − 12 = 1448.
            Left = wa.Right - Width - 12;
            Top = wa.Top + 12;
        };
    }

    /// <summary>Режим «по сценарию»: кнопка сворачивания в плашку видна, «Отменить» скрыта.</summary>
    public void SetScenarioMode(string title)
    {
        // Public methods may be called from any thread. Invoke reruns the same method on the UI
        // thread and blocks the caller until it finishes.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetScenarioMode(title)); return; }
        if (!string.IsNullOrWhiteSpace(title))
        {
            HeaderText.Text = title;
            Title = title;
        }
        MinimizeButton.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>Скелет плана по процедуре: клиент знает бизнес-включения до первого ответа Core —
    /// строки «•ожидание…» сразу, дальше их меняют события прогресса.</summary>
    public void SetPlan(IEnumerable<string> stepTitles)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetPlan(stepTitles)); return; }
        foreach (var title in stepTitles)
            GetOrCreateRow(title).Set(false, "•", "ожидание…", Brushes.Gray);
    }

    /// <summary>Попытка N из М: &gt;=2 — показываем бейдж; 1 из 1 — без бейджа.</summary>
    public void SetAttempt(int attempt, int max)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetAttempt(attempt, max)); return; }
        // A maximum of 0 or 1 hides the badge whatever the attempt number is.
        if (max <= 1) { AttemptBadge.Visibility = Visibility.Collapsed; return; }
        AttemptText.Text = $"Попытка {attempt} из {max}";
        AttemptBadge.Visibility = Visibility.Visible;
        HeaderText.Text = attempt == 1 ? "Починка кассы…" : "Повторная попытка…";
        // ShowResult stops and hides the bar, so a new attempt has to show and start it again.
        Heartbeat.IsIndeterminate = true; // снова крутимся
        Heartbeat.Visibility = Visibility.Visible;
    }

    private StepRow GetOrCreateRow(string title)
    {
        if (_byTitle.TryGetValue(title, out var row)) return row;
        row = new StepRow { Title = title };
        _byTitle[title] = row;
        _rows.Add(row);
        return row;
    }

    public void AppendProgress(ProgressEvent ev)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => AppendProgress(ev)); return; }
        // Events without a step title all share one row under this fixed title.
        var title = string.IsNullOrWhiteSpace(ev.StepTitle) ? "Восстановление" : ev.StepTitle;
        var row = GetOrCreateRow(title);
        // A null outcome means the step is still running and shows the row's progress bar. Any
        // outcome marks the step finished.
        if (ev.Outcome == null)
            row.Set(true, "⏳", ev.Message, Brushes.DimGray);
        else
            row.Set(false, OutcomeIcon(ev.Outcome), ev.Message, OutcomeBrush(ev.Outcome));
        StepsScroll.ScrollToEnd();
    }

    /// <summary>Итог: иконка+заголовок+цвет по Outcome, затем окно закрывается(пауза — чтобы успеть прочитать; ошибка — дольше).</summary>
    public void ShowResult(OperationOutcome outcome, string text)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ShowResult(outcome, text)); return; }
        CompleteAsk(_askFallback); // если вопрос ещё висел — ответ «по умолчанию», иначе окно не закроется
        RestoreFromPlashka();      // итог показываем наверху экрана (в плашке его не увидеть)
        // From here on the ✕ button may close the window, and MinimizeToPlashka does nothing.
        _finished = true;
        Heartbeat.IsIndeterminate = false;
        Heartbeat.Visibility = Visibility.Collapsed;
        AttemptBadge.Visibility = Visibility.Collapsed;
        HeaderText.Text = Headline(outcome);
        HeaderText.Foreground = OutcomeBrush(outcome);
        ResultPanel.Visibility = Visibility.Visible;
        ResultPanel.Background = ResultBackground(outcome);
        ResultText.Text = text;
        CancelButton.Visibility = Visibility.Collapsed;
        CloseButton.IsEnabled = true;

        // Успех — окно закрывается само; ошибка — дольше, чтобы человек успел прочитать рекомендацию.
        var seconds = outcome == OperationOutcome.Success ? 7 : 60;
        // Success closes after 7 s. Every other outcome, partial success included, closes after 60
        // s. Each call starts its own timer, and IsLoaded skips Close when the window is already
        // closed.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => { timer.Stop(); if (IsLoaded) Close(); };
        timer.Start();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // The window stays open. Cancelling only makes it closable with ✕.
        _cts.Cancel(); // сигнал в Core: прервать сессию
        CancelButton.IsEnabled = false;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>Свернуть в плашку («чиню, но можно работать»). Сессия в Core не прерывается.</summary>
    private void OnMinimize(object sender, RoutedEventArgs e) => MinimizeToPlashka();

    /// <summary>Маленькое окно-напоминание в углу; клик — вернуть диалог. Вопрос кассиру и итог возвращают диалог сами.</summary>
    private Window? _plashka;
    public void MinimizeToPlashka()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(MinimizeToPlashka); return; }
        if (_finished) return; // уже итог — закроется сам
        // This uses Hide, not Close, so OnClosed does not run and a pending question and its timer
        // survive.
        Hide();
        // The reminder is built once and reused on every later minimise.
        if (_plashka == null)
        {
            var label = new System.Windows.Controls.TextBlock
            {
                Text = "🔧 Идёт починка кассы — можно работать (открыть)",
                FontSize = 14,
                Foreground = Brushes.White,
                Margin = new Thickness(14, 9, 14, 9),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var card = new System.Windows.Controls.Border
            {
                Background = (Brush)Application.Current.FindResource("BusyBrush"),
                CornerRadius = new CornerRadius(10),
                Child = label,
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.25 },
                Margin = new Thickness(8),
            };
            card.MouseLeftButtonUp += (_, _) => RestoreFromPlashka();
            _plashka = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Content = card,
                Title = "Lanterex",
            };
            // Loaded fires on the first Show only, so the position is computed once. With
            // SizeToContent the width is known only after layout, hence ActualWidth.
            _plashka.Loaded += (_, _) =>
            {
                var wa = SystemParameters.WorkArea;
                _plashka.Left = wa.Right - _plashka.ActualWidth - 12;
                _plashka.Top = wa.Top + 12;
            };
        }
        _plashka.Show();
        _plashka.Activate();
    }

    /// <summary>Вернуть окно диалога наверх (из плашки — по нажатию).</summary>
    public void RestoreFromPlashka()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(RestoreFromPlashka); return; }
        _plashka?.Hide();
        if (!IsVisible) Show();
        // Topmost is re-asserted on every restore, although the XAML already sets it.
        Topmost = true; // поверх чужого окна — чтобы дошло внимание
        Activate();
    }

    /// <summary>Вопрос кассиру — кнопки choices и счётчик (5 минут; для единственной кнопки — 60 секунд), по истечении — ответ по умолчанию (def). Можно вызывать из любого потока.</summary>
    public Task<string> AskCashierAsync(string question, string[] choices, string def)
    {
        // The Task created on the UI thread is handed back to the calling thread to await.
        if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => AskCashierAsync(question, choices, def));

        // This must run before _askFallback is overwritten, so a replaced question is answered
        // with its own default.
        CompleteAsk(_askFallback); // завершить предыдущий вопрос (если был) — «по умолчанию»
        // With no choices there is a single button labelled def, or "OK" when def is null.
        var list = choices is { Length: > 0 } ? choices : new[] { def ?? "OK" };
        // An empty def falls back to the last choice. For example, choices Да/Нет with def ""
        // answer Нет on timeout.
        var fallback = !string.IsNullOrEmpty(def) ? def : list[^1];
        _askFallback = fallback;
        // Continuations are queued instead of running inline inside TrySetResult, so code awaiting
        // the answer never runs in the middle of CompleteAsk.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _askTcs = tcs;

        AskQuestion.Text = question;
        AskButtons.Children.Clear();
        foreach (var c in list)
        {
            var btn = new System.Windows.Controls.Button
            {
                Content = c,
                Height = 48,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            btn.Click += (_, _) => CompleteAsk(c);
            AskButtons.Children.Add(btn);
        }

        // A single button has nothing to choose between, so it waits 60 s. Two or more buttons
        // wait 5 minutes.
        var total = list.Length <= 1 ? TimeSpan.FromSeconds(60) : TimeSpan.FromMinutes(5);
        var remaining = total;
        AskCountdown.Text = FormatCountdown(fallback, remaining);
        _askTimer?.Stop();
        _askTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _askTimer.Tick += (_, _) =>
        {
            // The countdown counts ticks, not wall time. Late ticks make the real wait somewhat
            // longer than the total.
            remaining -= TimeSpan.FromSeconds(1);
            // This uses the fallback captured for this question, not the field, which a newer
            // question may have changed.
            if (remaining <= TimeSpan.Zero) CompleteAsk(fallback);
            else AskCountdown.Text = FormatCountdown(fallback, remaining);
        };
        _askTimer.Start();

        AskPanel.Visibility = Visibility.Visible;
        StepsScroll.ScrollToEnd();
        // Вопрос не должен молча ждать в свёрнутом окне/плашке — кассиру нужна кнопка сейчас.
        if (!IsVisible) RestoreFromPlashka();
        return tcs.Task;
    }

    /// <summary>
    /// Minutes are truncated and seconds are padded. For example, 299 s left shows 4:59 and 60 s
    /// shows 1:00.
    /// </summary>
    private static string FormatCountdown(string fallback, TimeSpan left) =>
        $"Если не ответить — «{fallback}» через {(int)left.TotalMinutes}:{left.Seconds:00}";

    /// <summary>Завершить текущий вопрос ответом; идемпотентно (кнопка / счётчик / закрытие окна — второй раз молча выходим).</summary>
    private void CompleteAsk(string answer)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => CompleteAsk(answer)); return; }
        // The timer is stopped even when no question is pending, so a stray tick cannot answer
        // later.
        _askTimer?.Stop();
        _askTimer = null;
        var tcs = _askTcs;
        // The field is cleared before the result is set, so a button, the timer and window closing
        // cannot complete the same question twice.
        _askTcs = null;
        if (tcs == null) return;
        AskPanel.Visibility = Visibility.Collapsed;
        AskButtons.Children.Clear();
        // TrySetResult does not throw if the task is already completed.
        tcs.TrySetResult(answer);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Крестик — лишь когда итог уже виден или починка отменена; во время починки — нет: иначе кассир убьёт сеанс на полпути.
        if (!_finished && !_cts.IsCancellationRequested)
        {
            // Every Close call is refused here, not only the ✕ button.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _askTimer?.Stop();
        CompleteAsk(_askFallback); // если диалог закрыт на вопросе — завершить его ответом «по умолчанию» (не дать клиенту ждать вечно)
        // Any exception from closing the reminder is swallowed, so the dialog still finishes
        // closing.
        try { _plashka?.Close(); } catch { }
        _plashka = null;
        base.OnClosed(e);
    }

    /// <summary>
    /// Skipped and RetryRequested keep the neutral dot. Null and unknown values show the failure cross.
    /// </summary>
    private static string OutcomeIcon(OperationOutcome? o) => o switch
    {
        OperationOutcome.Success => "✅",
        OperationOutcome.Partial => "⚠️",
        OperationOutcome.Failed => "❌",
        OperationOutcome.Blocked => "⛔",
        OperationOutcome.NeedsConfirmation => "ℹ️",
        OperationOutcome.Skipped or OperationOutcome.RetryRequested => "•",
        _ => "❌",
    };

    private static string Headline(OperationOutcome o) => o switch
    {
        OperationOutcome.Success => "✅ Касса починена",
        OperationOutcome.Partial => "⚠️ Починено частично",
        OperationOutcome.Blocked => "⛔ Касса занята",
        OperationOutcome.NeedsConfirmation => "ℹ️ Нужно уточнение",
        _ => "❌ Не удалось",
    };

    /// <summary>
    /// Skipped, RetryRequested, null and unknown outcomes stay neutral grey.
    /// </summary>
    private Brush OutcomeBrush(OperationOutcome? o) => o switch
    {
        OperationOutcome.Success => (Brush)Application.Current.FindResource("OkBrush"),
        OperationOutcome.Failed or OperationOutcome.Blocked => (Brush)Application.Current.FindResource("ErrorBrush"),
        OperationOutcome.Partial or OperationOutcome.NeedsConfirmation => (Brush)Application.Current.FindResource("BusyBrush"),
        _ => Brushes.DimGray,
    };

    /// <summary>
    /// A new brush is created on every call.
    /// </summary>
    private static Brush ResultBackground(OperationOutcome o) => o switch
    {
        OperationOutcome.Success => new SolidColorBrush(Color.FromRgb(231, 247, 238)),
        OperationOutcome.Failed or OperationOutcome.Blocked => new SolidColorBrush(Color.FromRgb(253, 236, 235)),
        _ => new SolidColorBrush(Color.FromRgb(255, 247, 230)),
    };
}

/// <summary>Строка в списке шагов (одна на проблему — переходы состояний).</summary>
public sealed class StepRow : INotifyPropertyChanged
{
    /// <summary>
    /// Title raises no change notification. GetOrCreateRow sets it once, before the row is added to
    /// the list.
    /// </summary>
    public string Title { get; set; } = "";

    private string _status = "";
    private string _icon = "•";
    private Brush _color = Brushes.Gray;
    private bool _running;

    public string StatusText { get => _status; set { _status = value; Raise(); } }
    public string Icon { get => _icon; set { _icon = value; Raise(); } }
    public Brush ColorBrush { get => _color; set { _color = value; Raise(); } }
    /// <summary>
    /// IsDone is derived from _running, so both names are raised.
    /// </summary>
    public bool IsRunning { get => _running; set { _running = value; Raise(); Raise(nameof(IsDone)); } }
    public bool IsDone => !_running;

    public void Set(bool running, string icon, string status, Brush color)
    {
        Icon = icon;
        StatusText = status;
        ColorBrush = color;
        // IsRunning is set last, so the progress bar toggles after the icon, text and colour are
        // updated.
        IsRunning = running;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
