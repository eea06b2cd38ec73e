using Lanterex.Contracts;
using Lanterex.Core.Config;
using Lanterex.Core.Kkt;
using Lanterex.Core.Scenarios;
using Lanterex.Core.Services;

namespace Lanterex.Core.Tests;

public class DeskPartsTests
{
    /// <summary>
    /// Only "free" is found by two methods with full confidence and an organisation name. "held" is
    /// still found, at 0.6, without the device's data. "missing" and an unreachable driver both
    /// fail with exactly one error.
    /// </summary>
    [Theory]
    [InlineData("free", true, 1.0, "ООО «Ромашка»")]
    [InlineData("held", true, 0.6, null)]
    [InlineData("missing", false, 0.0, null)]
    [InlineData("no-driver", false, 0.0, null)]
    public async Task DetectorFindsTheRegisterWithoutTakingAHeldPort(string state, bool found, double confidence, string? org)
    {
        using var desk = new Desk();
        desk.Kkt.Holder = state == "held" ? "moysklad" : null;
        desk.Kkt.Present = state != "missing";
        // Disposing the driver server leaves nothing listening at the configured driver address.
        if (state == "no-driver") desk.Kkt.Dispose();

        var (detection, methods) = await new KktDetector(desk.Config).DetectAsync(CancellationToken.None);

        Assert.Equal(found, detection.Found);
        Assert.Equal(confidence, detection.Confidence);
        Assert.Equal(org, detection.Device?.OrgName);
        Assert.Equal(state == "free" ? 2 : 1, methods.Count);
        if (found) Assert.Equal(("atol", "АТОЛ 30Ф", "usb"), (detection.Device!.Vendor, detection.Device.Model, detection.Device.ConnectionType));
        else Assert.Contains(state == "missing" ? "не найден" : "драйвер ККТ недоступен", detection.Errors.Single());
    }

    [Fact]
    public void ServiceGridListsEveryConfiguredService()
    {
        var machine = new FakeMachine { Services = { ["esm-cm"] = ServiceState.Running, ["regime"] = ServiceState.Stopped } };
        // ESM-CM in the second group is the same service as esm-cm in the first, ignoring case, so
        // it is listed once. Rows follow the configured order, and services the machine lacks show
        // as NotFound.
        var config = new AppConfig { Services = { Groups = { ["esm"] = ["esm-cm", "orchestrator"], ["lmchz"] = ["regime", "ESM-CM"] } } };

        var rows = new ServiceRestartManager(config, machine).GetStatuses();

        Assert.Equal([("esm-cm", ServiceState.Running), ("orchestrator", ServiceState.NotFound), ("regime", ServiceState.Stopped)],
            rows.Select(r => (r.Name, r.State)));
    }

    [Fact]
    public async Task RestartStopsNothingOnAnEarlyCancelAndStartsAgainWhatItStopped()
    {
        var machine = new FakeMachine { Services = { ["esm-cm"] = ServiceState.Running, ["orchestrator"] = ServiceState.Running } };
        var restart = new ServiceRestartManager(new AppConfig { Services = { Groups = { ["esm"] = ["esm-cm", "orchestrator"] } } }, machine);

        // A token cancelled before the call makes the restart throw before anything is stopped, so
        // the log stays empty.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => restart.RestartAsync(["esm-cm", "orchestrator"], new CancellationToken(true)));
        Assert.Empty(machine.Log);

        using var cts = new CancellationTokenSource();
        // Cancelling at the first stop shows that a restart under way still finishes. Services
        // stop in reverse order and start in the given order, and the outcome is Success.
        machine.Stopped += _ => cts.Cancel();
        var (outcome, _) = await restart.RestartAsync(["esm-cm", "orchestrator"], cts.Token);

        Assert.Equal(OperationOutcome.Success, outcome);
        Assert.Equal(["stop orchestrator", "stop esm-cm", "start esm-cm", "start orchestrator"], machine.Log);
    }

    /// <summary>
    /// Cases split at a colon, at a sentence end and at a newline. Text with no break is all
    /// subject, and blank text gives two empty parts. The body's first letter is upper-cased.
    /// </summary>
    [Theory]
    [InlineData("Технические работы с кассовым аппаратом: касса будет недоступна.", "Технические работы с кассовым аппаратом", "Касса будет недоступна.")]
    [InlineData("Готово. Спасибо!", "Готово.", "Спасибо!")]
    [InlineData("касса ждёт\nнажмите кнопку", "касса ждёт", "Нажмите кнопку")]
    [InlineData("Версия 1.6.3 готова", "Версия 1.6.3 готова", "")]
    [InlineData("  ", "", "")]
    public void CashierPromptSplitsSubjectAndBody(string text, string subject, string body)
    {
        Assert.Equal((subject, body), CashierPrompt.Split(text));
        // Sentence trims the padded subject and upper-cases its first letter.
        Assert.Equal(subject.Length > 0 ? char.ToUpper(subject[0]) + subject[1..] : "", CashierPrompt.Sentence(" " + subject + " "));
    }
}
