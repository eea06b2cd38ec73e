using System.Windows.Threading;
using Lanterex.Core.Scenarios;

namespace Lanterex.App;

/// <summary>
/// Окна кассира, которые показывают шаги сценария: согласие с отсчётом (CashierConsentBanner) и плашка
/// «технические работы» (CashierBanner). Шаги зовут их из рабочих потоков — всё идёт через поток окон.
/// </summary>
internal sealed class CashierWindows : ICashierUi
{
    private readonly Dispatcher _ui;
    private CashierBanner? _banner;

    public CashierWindows(Dispatcher ui)
    {
        _ui = ui;
    }

    public async Task<CashierConsent> AskConsentAsync(string message, CancellationToken ct)
    {
        var consent = await _ui.InvokeAsync(() =>
        {
            // Shown right after it is made: its 30-second countdown starts in its constructor.
            var window = new CashierConsentBanner();
            window.SetMessage(message);
            window.Show();
            return window;
        });
        // A cancelled run takes the question away; its answer is then not awaited.
        using (ct.Register(() => _ui.InvokeAsync(() => AppHost.CloseQuietly(consent))))
        {
            return await consent.Result.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    public void ShowBanner(string message) => _ui.Invoke(() =>
    {
        // An open banner only changes its text.
        if (_banner is null)
        {
            var banner = new CashierBanner();
            banner.Closed += (_, _) => { if (_banner == banner) _banner = null; };
            _banner = banner;
        }
        _banner.SetMessage(message);
        _banner.Show();
    });

    public void CloseBanner() => _ui.Invoke(() => AppHost.CloseQuietly(_banner));
}
