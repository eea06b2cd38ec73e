/*
 * Shows technical details for the till: service statuses, available COM ports, the working mode, a
 * test run that changes nothing, and a strip for the till key. The key strip is polled once a
 * second through the keyView delegate. It is redrawn only when the returned view differs from the
 * last one drawn. Typed codes go through submitCode. The test runs the orchestrator with a dry-run
 * request and streams its progress into the output box. It then detects the cash register and
 * refreshes the service grid.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Lanterex.Contracts;
using Lanterex.Core.Config;
using Lanterex.Core.Kkt;
using Lanterex.Core.Orchestration;
using Lanterex.Core.Security;
using Lanterex.Core.Services;

namespace Lanterex.App;

/// <summary>Технические подробности: статусы служб, ККТ, тест без изменений, открыть папку логов.</summary>
public partial class DetailsWindow : Window
{
    private readonly AppConfig _config;
    private readonly ServiceRestartManager _serviceManager;
    private readonly KktDetector _kktDetector;
    private readonly RecoveryOrchestrator _orchestrator;
    private readonly string _logPath;
    private readonly System.Windows.Threading.DispatcherTimer _keyTimer =
        new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Returns the current enrollment state and is called on load and on every timer tick.
    /// </summary>
    private readonly Func<AgentEnrollmentView> _keyView;
    /// <summary>
    /// Takes the typed code and returns a problem text, or null when the code is accepted.
    /// </summary>
    private readonly Func<string, string?> _submitCode;
    /// <summary>
    /// Last view drawn. RefreshKey compares against it with ==, and copying reads its fingerprint.
    /// </summary>
    private AgentEnrollmentView? _shownKey;

    public DetailsWindow(AppConfig config, ServiceRestartManager serviceManager, KktDetector kktDetector,
        RecoveryOrchestrator orchestrator, string logPath,
        Func<AgentEnrollmentView> keyView, Func<string, string?> submitCode)
    {
        _config = config;
        _serviceManager = serviceManager;
        _kktDetector = kktDetector;
        _orchestrator = orchestrator;
        _logPath = logPath;
        _keyView = keyView;
        _submitCode = submitCode;

        InitializeComponent();
        KeyStrip.ToolTip =
            "Ключ кассы подтверждает серверу, что запросы идут именно с этой кассы. " +
            "Закрытая часть ключа не покидает компьютер; администратор сверяет отпечаток (хэш открытой части) и одобряет ключ. " +
            "До одобрения касса работает как раньше.";
        Loaded += OnLoaded;
        _keyTimer.Tick += (_, _) => RefreshKey();
        Closed += (_, _) => _keyTimer.Stop();
    }

    private void RefreshKey()
    {
        var view = _keyView();
        // Skipping unchanged views also stops a code problem from being shown again every second
        // over other messages.
        if (view == _shownKey)
        {
            return;
        }

        _shownKey = view;
        if (!AgentEnrollmentText.StripVisible(view))
        {
            KeyStrip.Visibility = Visibility.Collapsed;
            return;
        }

        KeyStrip.Visibility = Visibility.Visible;
        KeyTitle.Text = AgentEnrollmentText.Title(view);
        KeyHint.Text = AgentEnrollmentText.Hint(view);
        // An empty fingerprint means there is no key yet, so the check part shows a dash, copying
        // is disabled and the code row is hidden.
        var hasKey = view.Fingerprint.Length > 0;
        KeyCheckPart.Text = hasKey ? AgentEnrollmentText.CheckPart(view.Fingerprint) : "—";
        KeyFingerprint.Text = hasKey ? AgentEnrollmentText.FormatFingerprint(view.Fingerprint) : "";
        CopyFingerprintButton.IsEnabled = hasKey;
        CodeRow.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
        if (!string.IsNullOrEmpty(view.CodeProblem))
        {
            ShowCodeMessage("Код не принят: " + view.CodeProblem, true);
        }
    }

    private void OnCopyFingerprint(object sender, RoutedEventArgs e)
    {
        // Copies the fingerprint of the view on screen, not a freshly fetched one.
        if (_shownKey?.Fingerprint is not { Length: > 0 } fingerprint)
        {
            return;
        }
        try
        {
            Clipboard.SetText(fingerprint);
            ShowCodeMessage("Отпечаток скопирован.", false);
        }
        catch (Exception ex)
        {
            ShowCodeMessage("Не удалось скопировать: " + ex.Message, true);
        }
    }

    private void OnCodeKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter submits like the send button, and marking the key handled stops any further
        // handling of it.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            OnSendCode(sender, e);
            e.Handled = true;
        }
    }

    private void OnSendCode(object sender, RoutedEventArgs e)
    {
        var problem = _submitCode(CodeInput.Text);
        if (problem is not null)
        {
            ShowCodeMessage(problem, true);
            return;
        }
        // The input is cleared only on acceptance, so a rejected code stays in the box for
        // correction.
        CodeInput.Text = "";
        ShowCodeMessage("Код принят — заявка отправляется. Результат появится здесь.", false);
    }

    private void ShowCodeMessage(string text, bool error)
    {
        CodeMessage.Text = text;
        CodeMessage.Foreground = new System.Windows.Media.SolidColorBrush(
            error ? System.Windows.Media.Color.FromRgb(0xB0, 0x00, 0x20)
                  : System.Windows.Media.Color.FromRgb(0x2E, 0x6B, 0x2E));
        CodeMessage.Visibility = Visibility.Visible;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Draws the key strip at once, so it is not empty during the second before the timer's
        // first tick.
        RefreshKey();
        _keyTimer.Start();
        RefreshServices();
        ComPortsText.Text = "COM-порты: " + string.Join(", ", KktDetector.AvailableComPorts());
        ModeText.Text = _config.App.DryRun ? "Режим: DRY-RUN (изменения не выполняются)" : "Режим: рабочий";
        Title = $"Lanterex — подробности (версия {StatusProvider.Version})";
    }

    private void RefreshServices()
    {
        ServicesGrid.ItemsSource = _serviceManager.GetStatuses();
    }

    private async void OnDryRun(object sender, RoutedEventArgs e)
    {
        // Stays disabled for the whole run so a second click cannot start a parallel test. The
        // finally block re-enables it.
        DryRunButton.IsEnabled = false;
        OutText.Text = "Выполняю тест без изменений…\n";
        try
        {
            var request = new RecoveryRequest { Type = CommandType.DryRunCheck, DryRun = true, Origin = CommandOrigin.PassiveDetection };
            // Created on the UI thread, so Progress posts each message back to that thread and
            // Append can touch the text box.
            var progress = new Progress<ProgressEvent>(ev => Append(ev.Message ?? ""));
            // ConfigureAwait(true) keeps the rest of the handler on the UI thread, which the
            // control updates below need.
            var result = await _orchestrator.RunAsync(request, progress, null, CancellationToken.None).ConfigureAwait(true);
            var detection = (await _kktDetector.DetectAsync(CancellationToken.None).ConfigureAwait(true)).Detection;
            if (detection.Found && detection.Device is not null)
            {
                // P0 formats the confidence as a whole percent, so 0.87 becomes 87 with the
                // culture's percent sign.
                KktInfo.Text = $"ККТ: {detection.Device.Vendor} {detection.Device.Model} — {detection.Device.ConnectionType} {detection.Device.Address} (уверенность {detection.Confidence:P0})";
            }
            else
            {
                KktInfo.Text = "ККТ: не определена. " + string.Join(" ", detection.Errors);
            }
            Append("\n" + ResultReporter.ToHumanText(result, _logPath));
            // Re-reads the statuses so the grid shows the state after the test.
            RefreshServices();
        }
        catch (Exception ex)
        {
            Append("Ошибка теста: " + ex.Message);
        }
        finally
        {
            DryRunButton.IsEnabled = true;
        }
    }

    private void Append(string text)
    {
        OutText.Text += text + "\n";
        OutScroll.ScrollToEnd();
    }

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the folder that holds the log, not the file itself. If the folder is missing,
            // nothing happens.
            var dir = Path.GetDirectoryName(_logPath);
            if (dir is not null && Directory.Exists(dir))
            {
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось открыть папку логов: " + ex.Message);
        }
    }
}
