/*
 * Reads the cash register and prepares it for licensing. KktFullPollAsync first tries the direct
 * channels without closing the cash app. If none answers, it closes the app and its holders, polls
 * the saved or default channel and then auto-find, and restarts the app in a finally block. If the
 * device still cannot be read, the list call decides between held and missing. KktPiotReadyAsync
 * applies only to one vendor. It loops for the cashier's consent, shows a banner, closes the app,
 * runs the test driver, and restarts the app before closing the banner. Both methods use
 * ReadFirstAsync, which polls channels one at a time.
 */
using Lanterex.Contracts;
using Lanterex.Contracts.Scenarios;
using Lanterex.Core.Kkt;

namespace Lanterex.Core.Scenarios;

internal sealed partial class CashDeskBlocks
{
    /// <summary>
    /// One text serves as both the consent question and the banner, so the cashier sees the same
    /// warning twice.
    /// </summary>
    private const string TechWorks =
        "Технические работы с кассовым аппаратом: касса будет недоступна 2–3 минуты. Не выключайте ККТ и не пробивайте чеки.";

    /// <summary>Direct channels of a vendor's driver, default first.</summary>
    private static readonly Dictionary<string, string[]> VendorChannels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["atol"] = ["usb", "ethernet", "eot"],
        ["poscenter"] = ["ethernet", "com"],
    };

    /// <summary>
    /// kkt-full-poll: прямые каналы без закрытия ПО; если недостижимо — закрыть кассовое ПО и
    /// держателей, таргетный опрос и автопоиск, затем гарантированно вернуть ПО. Сигналы full / held.
    /// </summary>
    private async Task<BlockResult> KktFullPollAsync(BlockCall call, CancellationToken ct)
    {
        // An unknown vendor fails before any channel is polled.
        var vendor = call.Param("vendor").Trim().ToLowerInvariant();
        if (!VendorChannels.TryGetValue(vendor, out var channels))
        {
            return Result(OperationOutcome.Failed, $"Неизвестный вендор ККТ «{vendor}».");
        }
        var saved = _config.Kkt.Channel.Trim();
        // The saved channel comes first and then the vendor's channels, with duplicates removed. A
        // saved "com" with "ethernet", "com" gives "com", "ethernet", and an empty saved channel
        // gives the vendor list as it is.
        var route = (saved.Length > 0 ? [saved] : Array.Empty<string>()).Concat(channels).Distinct().ToList();
        // The first pass closes nothing, so a register free for direct access is read without
        // disturbing the cashier.
        var read = await ReadFirstAsync(vendor, route, ct);
        var closedApp = false;
        if (read is null)
        {
            // A dry run reaches this point only when direct reading failed, and it stops before
            // anything is closed.
            if (call.Run.DryRun)
            {
                return Result(OperationOutcome.Success,
                    $"Тест: прямые каналы ({string.Join(", ", route)}) недоступны — закрыл бы кассовое ПО, опросил бы ККТ и вернул бы ПО.");
            }
            call.Report("Прямые каналы недоступны — закрываю кассовое ПО для опроса…");
            // The value returned by closing is handed to the restart, so the restart works from
            // it.
            var closed = CloseCashApp(_config.CashApp, SplitList(call.Param("holders")));
            closedApp = true;
            try
            {
                // The second pass tries one channel, the saved one or else the vendor default, and
                // then "find".
                read = await ReadFirstAsync(vendor, [saved.Length > 0 ? saved : channels[0], "find"], ct);
            }
            finally
            {
                // The restart runs in finally, so an exception or cancellation during the poll
                // still brings the app back. A failed restart is only reported.
                if (!await StartCashAppAsync(_config.CashApp, closed))
                {
                    call.Report("Кассовое ПО не запустилось — запустите его вручную.");
                }
            }
        }
        // A device from either pass gives the "full" signal, and the message says whether the app
        // was closed.
        if (read?.Device is { } device)
        {
            var via = ChannelOf(device);
            return new BlockResult
            {
                Message = $"ККТ {device.Vendor} {device.Model} прочитана прямым методом ({via}): {device.OrgName ?? "юр. лицо не указано"}."
                          + (closedApp ? " Кассовое ПО закрывалось на время опроса." : ""),
                Signal = "full",
                Kkt = new KktOutcome(true, true, false, device.Vendor, via, "прочитана прямым методом"),
            };
        }
        // Last resort: the device list can see a register that another client holds, which gives
        // Partial with the "held" signal.
        var list = await _kkt.ListAsync(ct);
        if (list.Found)
        {
            return new BlockResult
            {
                Outcome = OperationOutcome.Partial,
                Message = $"ККТ {list.Vendor} {list.Model} видна только через dkktList — её держит другой клиент ({list.Holder}).",
                Signal = "held",
                Kkt = new KktOutcome(true, false, true, list.Vendor, "dkktList", "только dkktList"),
            };
        }
        // Neither a direct read nor the list found the register, so the result is Failed.
        return new BlockResult
        {
            Outcome = OperationOutcome.Failed,
            Message = "ККТ недоступна ни прямым методом, ни через dkktList" + (list.Error is null ? "." : ": " + list.Error),
            Kkt = new KktOutcome(false, false, false, vendor, "", "недоступна"),
        };
    }

    /// <summary>
    /// kkt-piot-ready (только POScenter): согласие кассира → плашка «технические работы» → закрыть
    /// кассовое ПО и держателей → тест-драйвер (лицензия ИТС + «20. ЕС ПИоТ» + перезагрузка ККТ) →
    /// гарантированный возврат ПО.
    /// </summary>
    private async Task<BlockResult> KktPiotReadyAsync(BlockCall call, CancellationToken ct)
    {
        // The register must answer before the cashier is asked anything.
        var list = await _kkt.ListAsync(ct);
        if (!list.Found)
        {
            return Result(OperationOutcome.Failed, "Кассовый аппарат не отвечает" + (list.Error is null ? "." : ": " + list.Error));
        }
        // Another vendor gives Skipped, not Failed, so this step does not count as an error on
        // other registers.
        if (!string.Equals(list.Vendor, "poscenter", StringComparison.OrdinalIgnoreCase))
        {
            return Result(OperationOutcome.Skipped, $"Лицензия ТС ПИоТ этим шагом ставится только на POScenter, а здесь {list.Vendor}.");
        }
        // The cash app comes from config by the appKey parameter, and a missing entry fails the
        // step.
        if (CashApp(call.Param("appKey")) is not { } app)
        {
            return Result(OperationOutcome.Failed, $"В настройках нет кассового приложения «{call.Param("appKey")}».");
        }
        // An empty holders parameter falls back to the single default holder name.
        var holders = SplitList(call.Param("holders") is { Length: > 0 } h ? h : "DrvFRTst");
        if (call.Run.DryRun)
        {
            return Result(OperationOutcome.Success,
                $"Тест: спросил бы согласие кассира, показал бы «технические работы», закрыл бы кассовое ПО и {string.Join(", ", holders)}, " +
                "запустил бы тест-драйвер (лицензия ИТС, «20. ЕС ПИоТ», перезагрузка ККТ) и вернул бы ПО.");
        }
        // With no UI the consent loop is skipped entirely. Otherwise it repeats until the cashier
        // agrees.
        while (_ui is not null)
        {
            var consent = await _ui.AskConsentAsync(TechWorks + " Начать сейчас?", ct);
            _log.Information("Согласие кассира на лицензию ТС ПИоТ: {Answer}", consent.Answer);
            if (consent.StartNow) break;
            call.Report($"Кассир попросил подождать {consent.DeferMinutes} мин.");
            // A deferral waits at least one minute, so 0 minutes waits 1. Cancellation ends the
            // wait.
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(1, consent.DeferMinutes)), ct);
        }
        _ui?.ShowBanner(TechWorks);
        KktReadReply reply;
        bool started;
        try
        {
            // Closing happens inside the outer try, so the banner is removed even if closing
            // throws.
            var closed = CloseCashApp(app, holders);
            try
            {
                call.Report("Тест-драйвер: лицензия ИТС, «20. ЕС ПИоТ», перезагрузка ККТ…");
                reply = await _kkt.TestDriverAsync("piot-ready", ct);
            }
            finally
            {
                // The app is restarted in finally whatever the test driver did, and the result is
                // kept for the messages.
                started = await StartCashAppAsync(app, closed);
            }
        }
        finally
        {
            // The banner is closed only after the app has been restarted.
            _ui?.CloseBanner();
        }
        // The restart note is appended to both the failure and the success messages.
        var back = started ? "" : " Кассовое ПО не запустилось — запустите его вручную.";
        if (!reply.Ok)
        {
            // The reason is busy with its holder first, then the driver's error, then a generic
            // text.
            var why = reply.Busy ? $"канал ККТ занят ({reply.Holder})" : reply.Error ?? "ошибка тест-драйвера";
            return Result(OperationOutcome.Failed, $"Лицензия ТС ПИоТ не выдана: {why}.{back}");
        }
        // A granted licence with the app left down gives Partial.
        return Result(started ? OperationOutcome.Success : OperationOutcome.Partial,
            (reply.Message ?? "Лицензия ТС ПИоТ выдана, «20. ЕС ПИоТ» включён, ККТ перезагружена.") + back);
    }

    /// <summary>The first channel the driver reads directly; one poll at a time, the driver's own timeouts.</summary>
    private async Task<KktReadReply?> ReadFirstAsync(string vendor, IEnumerable<string> channels, CancellationToken ct)
    {
        // Channels are polled one after another in the given order, and the first one that reads
        // ends the loop.
        foreach (var channel in channels)
        {
            // The configured address is sent only on the configured channel. Every other channel
            // gets "", which leaves discovery to the driver.
            var address = channel == _config.Kkt.Channel ? _config.Kkt.Address : "";
            var reply = await _kkt.ReadAsync(vendor, channel, address, ct);
            _log.Debug("Опрос ККТ {Vendor} по {Channel}: {Ok} {Error}", vendor, channel, reply.Ok, reply.Error);
            // A reply counts only when it is Ok and carries a device.
            if (reply is { Ok: true, Device: not null })
            {
                return reply;
            }
        }
        // null tells the caller that every channel failed.
        return null;
    }

    /// <summary>
    /// The reported connection type is preferred, and the channel the query went through is the
    /// fallback.
    /// </summary>
    private static string ChannelOf(KktStatusDto device) =>
        device.ConnectionType.Length > 0 ? device.ConnectionType : device.QueriedVia;
}
