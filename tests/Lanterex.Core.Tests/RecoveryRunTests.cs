/*
 * Runs whole recovery scenarios on a Desk and checks the outcome, summary, cashier questions,
 * progress rows and ordered machine log. Each test sets hub target versions, distributions and
 * secrets. Replacing FakeMachine.Installer simulates an installer that changes the installed
 * version and returns an exit code. Built-in scenarios run by id with queued cashier answers;
 * single steps run wrapped in an inline ScenarioDoc. Where nothing should change, the tests assert
 * an empty machine log, and several also check that the cash app holds the register again at the
 * end.
 */
using Lanterex.Contracts;
using Lanterex.Contracts.Scenarios;
using Lanterex.Core.Orchestration;
using Lanterex.Core.Scenarios;

namespace Lanterex.Core.Tests;

public class RecoveryRunTests
{
    /// <summary>
    /// Every distribution serves these bytes; the heal test reads the downloaded file back and
    /// compares it with them.
    /// </summary>
    private static readonly byte[] InstallerBytes = "MSI"u8.ToArray();

    [Fact]
    public async Task DryRunFromTheDetailsWindowSaysWhatItWouldDoAndChangesNothing()
    {
        using var desk = new Desk();
        desk.Machine.Install("ЕСМ", "1.6.2");
        desk.Hub.SetTarget("esm", "1.6.3.2");
        desk.Hub.AddDistribution("esm", "1.6.3.2", "esm-1.6.3.2.msi", InstallerBytes);
        // The request has no scenario id; its steps come from RecoveryOrchestrator.Plan, whose
        // titles are compared with the progress rows below.
        var request = new RecoveryRequest { Type = CommandType.DryRunCheck, DryRun = true, Origin = CommandOrigin.PassiveDetection };

        // With no cashier, no question delegate is passed, so every question takes its fallback.
        var result = await desk.RunAsync(request, withCashier: false);

        // A dry run touches neither machine nor register: the log stays empty and the cash app
        // keeps the channel.
        Assert.Empty(desk.Machine.Log);
        Assert.Equal("moysklad", desk.Kkt.Holder);
        Assert.Contains(result.Steps, s => s.Message == "Тест: ЕСМ 1.6.2 — скачал бы esm-1.6.3.2.msi и установил бы 1.6.3.2.");
        Assert.Contains(result.Steps, s => s.Message.StartsWith("Тест: перезапустил бы службы esm-cm, orchestrator, lm-controller"));
        // With no cashier the questions take their defaults («Нет»), which end at the escalation.
        Assert.Equal(OperationOutcome.NeedsData, result.Outcome);
        // Each row given to the progress window gets its final state under the very same title.
        Assert.Equal(ScenarioEngine.PlanTitles(RecoveryOrchestrator.Plan(request)!).Order(),
            desk.Progress.Where(e => e.Outcome is not null).Select(e => e.StepTitle).Distinct().Order());
        // The report ends with the folder of the given log path, without the file name.
        var text = ResultReporter.ToHumanText(result, "/var/log/lanterex/lanterex-.log");
        Assert.StartsWith("Итог: нужен оператор.\nТест без изменений: ничего не менялось. Не удалось починить автоматически.", text);
        Assert.Contains("\n  • Установить / обновить ПО — выполнено: Тест: ЕСМ 1.6.2 — скачал бы", text);
        Assert.EndsWith("\nПодробный журнал: /var/log/lanterex", text);
    }

    [Fact]
    public async Task HealInstallsTheTargetEsmRestartsItsServicesAndEndsResolved()
    {
        using var desk = new Desk();
        desk.Machine.Install("ЕСМ", "1.6.2");
        desk.Hub.SetTarget("esm", "1.6.3.2");
        // The trailing argument is appended after /qn /norestart in the msiexec command.
        desk.Hub.AddDistribution("esm", "1.6.3.2", "esm.msi", InstallerBytes, "ACCEPT=1");
        var installed = "";
        // Takes the installer path from the first quoted part of the arguments, reads the file,
        // then installs 1.6.3.2. Exit code 3010 must still end in Success.
        desk.Machine.Installer = (_, args) =>
        {
            installed = File.ReadAllText(args.Split('"')[1]);
            desk.Machine.Install("ЕСМ", "1.6.3.2");
            return 3010;
        };

        // The two answers acknowledge the sale prompt and confirm the desk works; the third
        // message takes its fallback.
        var result = await desk.RunAsync(BuiltinScenarios.TspiotHealId, "Понятно", "Да");

        Assert.Equal(OperationOutcome.Success, result.Outcome);
        Assert.Equal("Готово. Спасибо!", result.Summary);
        Assert.Equal("MSI", installed);
        Assert.Equal(["Попробуйте сделать продажу или проверку марки на кассе.", "Касса снова работает?", "Готово. Спасибо!"], desk.Questions);
        Assert.Matches("^run msiexec.exe /i \".+esm.msi\" /qn /norestart ACCEPT=1$", desk.Machine.Log[0]);
        // After the install the ЕСМ services stop in reverse group order and start in group order.
        Assert.Equal(["stop lm-controller", "stop orchestrator", "stop esm-cm", "start esm-cm", "start orchestrator", "start lm-controller"],
            desk.Machine.Log.Skip(1));
        Assert.StartsWith("ЕСМ 1.6.3.2 установлен. Установка ЕСМ рвёт мост", result.Steps[1].Message);
        // The third step is Skipped in this run.
        Assert.Equal(OperationOutcome.Skipped, result.Steps[2].Outcome);
    }

    /// <summary>
    /// Without a register the cashier is taken through the physical-reboot question and the run
    /// ends NeedsData. With one, the run ends Success after the cashier confirms. The question
    /// checked is the one before the last entry.
    /// </summary>
    [Theory]
    [InlineData(false, OperationOutcome.NeedsData, "Вы физически перезагрузили ККТ?", "Понятно", "Нет", "Понятно", "Да")]
    [InlineData(true, OperationOutcome.Success, "Теперь касса работает?", "Понятно", "Нет", "Да")]
    public async Task HealWalksTheRegistersBranches(bool kktPresent, OperationOutcome outcome, string lastQuestion, params string[] answers)
    {
        using var desk = new Desk();
        desk.Kkt.Present = kktPresent;

        var result = await desk.RunAsync(BuiltinScenarios.TspiotHealId, answers);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(lastQuestion, desk.Questions[^2]);
        // Only the path through a busy register restarts the cash app and then the ЕСМ services.
        Assert.Equal(kktPresent ? ["close moysklad", "launch moysklad", "stop lm-controller"] : [], desk.Machine.Log.Take(3));
        // Either way the cash app holds the register again at the end.
        Assert.Equal("moysklad", desk.Kkt.Holder);
    }

    /// <summary>
    /// "busy" is the desk's default, with moysklad holding the register. Other cases free it,
    /// remove it, set a marking registration state of 2 or stop esm-cm. A diagnostic never acts on
    /// the machine.
    /// </summary>
    [Theory]
    [InlineData("busy", OperationOutcome.Success, "Кассовый аппарат занят кассовой программой")]
    [InlineData("free", OperationOutcome.Success, "Проверка завершена: всё в порядке.")]
    [InlineData("missing", OperationOutcome.NeedsData, "Кассовый аппарат не отвечает.")]
    [InlineData("unregistered", OperationOutcome.Success, "Касса работает, но есть замечания")]
    [InlineData("esm-stopped", OperationOutcome.NeedsData, "Проверка выявила проблемы")]
    public async Task DiagnosticConcludesFromTheEspAndRegister(string state, OperationOutcome outcome, string summary)
    {
        using var desk = new Desk();
        switch (state)
        {
            case "free": desk.Kkt.Holder = null; break;
            case "missing": desk.Kkt.Present = false; break;
            case "unregistered": desk.Marking.RegState = 2; break;
            case "esm-stopped": desk.Machine.Services["esm-cm"] = ServiceState.Stopped; break;
        }

        var result = await desk.RunAsync(BuiltinScenarios.TspiotDiagId);

        Assert.Equal(outcome, result.Outcome);
        Assert.StartsWith(summary, result.Summary);
        Assert.Empty(desk.Machine.Log);
    }

    /// <summary>
    /// Installed 2.0 already at the target 2.0 succeeds without running anything. After the
    /// installer, 2.0.0 is accepted as the target 2.0. Exit code 1603 ends NeedsData even though
    /// the version changed.
    /// </summary>
    [Theory]
    [InlineData("old", OperationOutcome.Success, "Готово. МойАссистент обновлён")]
    [InlineData("current", OperationOutcome.Success, "Готово. МойАссистент обновлён")]
    [InlineData("no-target", OperationOutcome.NeedsData, "Не удалось обновить МойАссистент")]
    [InlineData("no-distribution", OperationOutcome.NeedsData, "Не удалось обновить МойАссистент")]
    [InlineData("installer-fails", OperationOutcome.NeedsData, "Не удалось обновить МойАссистент")]
    public async Task MyAssistantUpdateGoesToTheHubsTarget(string state, OperationOutcome outcome, string summary)
    {
        using var desk = new Desk();
        desk.Machine.Install("МойАссистент", state == "current" ? "2.0" : "1.0");
        if (state != "no-target") desk.Hub.SetTarget("myassistant", "2.0");
        if (state != "no-distribution") desk.Hub.AddDistribution("myassistant", "2.0", "ma-setup.exe", InstallerBytes, "/S");
        desk.Machine.Installer = (_, _) =>
        {
            desk.Machine.Install("МойАссистент", "2.0.0");
            return state == "installer-fails" ? 1603 : 0;
        };

        var result = await desk.RunAsync(BuiltinScenarios.MyAssistantUpdateId);

        Assert.Equal(outcome, result.Outcome);
        Assert.StartsWith(summary, result.Summary);
        // Only the old and failing cases run the installer, once, from a downloaded path ending in
        // ma-setup.exe with the distribution's /S.
        if (state is "old" or "installer-fails") Assert.Matches("^run .+/ma-setup.exe /S$", desk.Machine.Log.Single());
        else Assert.Empty(desk.Machine.Log);
    }

    [Theory]
    [InlineData(BuiltinScenarios.KktPollAtolId, "held", OperationOutcome.Success, true, true)]
    [InlineData(BuiltinScenarios.KktPollAtolId, "free", OperationOutcome.Success, true, false)]
    [InlineData(BuiltinScenarios.KktPollPoscenterId, "held", OperationOutcome.Partial, false, true)]
    [InlineData(BuiltinScenarios.KktPollAtolId, "missing", OperationOutcome.Failed, false, true)]
    public async Task FullPollReadsTheRegisterAndGivesTheCashAppBack(string scenario, string state, OperationOutcome outcome, bool full, bool closedApp)
    {
        using var desk = new Desk();
        desk.Machine.Running.Add("fptr10_t");
        if (state == "free") desk.Kkt.Holder = null;
        if (state == "missing") desk.Kkt.Present = false;

        var result = await desk.RunAsync(scenario);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(full, result.KktOutcomes.Single().Full);
        Assert.Equal(closedApp, desk.Machine.Log.Contains("close moysklad"));
        // Relaunching the cash app is the last action in the log.
        if (closedApp) Assert.Equal("launch moysklad", desk.Machine.Log[^1]);
        Assert.Contains("moysklad", desk.Machine.Running);
    }

    [Theory]
    [InlineData("poscenter", OperationOutcome.Success)]
    [InlineData("atol", OperationOutcome.Skipped)]
    public async Task PiotLicenceRunsTheTestDriverInAWindowOfFreedom(string vendor, OperationOutcome outcome)
    {
        // The licence steps run only for poscenter; atol ends Skipped with nothing shown or done.
        using var desk = new Desk();
        desk.Kkt.Vendor = vendor;
        // DrvFRTst is running, so the run's kill of it shows in the log.
        desk.Machine.Running.Add("DrvFRTst");
        var ui = new FakeCashierUi();

        var result = await desk.RunAsync(new RecoveryRequest { ScenarioId = BuiltinScenarios.KktPiotReadyId }, ui: ui);

        Assert.Equal(outcome, result.Outcome);
        var licensed = vendor == "poscenter";
        Assert.Equal(licensed, desk.Kkt.PiotLicensed && desk.Kkt.EsPiotFlag);
        // The cashier consents first, then a banner stays up while the register is in use and
        // closes afterwards.
        Assert.Equal(licensed ? ["consent: Технические работы с кассовым аппаратом", "banner: Технические работы с кассовым аппаратом", "banner closed"] : [], ui.Log);
        Assert.Equal(licensed ? ["close moysklad", "kill DrvFRTst", "launch moysklad"] : [], desk.Machine.Log);
        Assert.Equal("moysklad", desk.Kkt.Holder);
    }

    [Theory]
    [InlineData("receipt-open", OperationOutcome.Blocked, "Касса занята: открыт чек.")]
    [InlineData("service-hangs", OperationOutcome.Partial, "Не поднялись службы: orchestrator")]
    [InlineData("lm-old-esm", OperationOutcome.NeedsData, "Установка заблокирована: ЛМ ЧЗ требует ЕСМ ≥ 1.6.3.2")]
    [InlineData("lm-unregistered", OperationOutcome.NeedsData, "Установка заблокирована:")]
    [InlineData("lm-no-pair", OperationOutcome.NeedsData, "На сервере нет кредов ЛМ ЧЗ")]
    [InlineData("lm-bad-pair", OperationOutcome.NeedsData, "Эту пару нельзя записать")]
    [InlineData("lm-pair", OperationOutcome.Success, "ЛМ ЧЗ 2.1.0 установлен.")]
    [InlineData("forbidden-args", OperationOutcome.Failed, "Аргументы установки ЛМ ЧЗ: в настройках MSI запрещены")]
    [InlineData("installer-fails", OperationOutcome.Failed, "Установщик ЛМ ЧЗ завершился с кодом 1603.")]
    public async Task StepsRefuseOrReportWhatWentWrong(string state, OperationOutcome outcome, string message)
    {
        using var desk = new Desk();
        // The default step installs ЛМ ЧЗ 2.1.0. Cases below either replace it with a restart of
        // the esm group or change the machine, hub or marking module.
        var step = new ScenarioStep { Id = "s", Block = "install-or-update", Params = { ["softwareKey"] = "lmchz", ["targetVersion"] = "2.1.0" } };
        // Removing the ЛМ ЧЗ entry makes an install needed in every case.
        desk.Machine.Programs.RemoveAll(p => p.Name == "ЛМ ЧЗ");
        // {login} and {password} are filled from the hub secret; REMOVE=ALL is refused.
        var arguments = state == "forbidden-args" ? "REMOVE=ALL" : "USER={login} PASS={password}";
        desk.Hub.AddDistribution("lmchz", "2.1.0", "lm.msi", InstallerBytes, arguments);
        // "kassa1:p:w" gives login kassa1 and password p:w (see the last assertion), so the secret
        // splits at its first colon. "kassa;1:pw" is refused, and null means the hub has no
        // secret.
        desk.Hub.SetSecret("lmcred", state == "lm-bad-pair" ? "kassa;1:pw" : state == "lm-no-pair" ? null : "kassa1:p:w");
        desk.Machine.Installer = (_, _) =>
        {
            desk.Machine.Install("ЛМ ЧЗ", "2.1.0");
            return state == "installer-fails" ? 1603 : 0;
        };
        switch (state)
        {
            case "receipt-open" or "service-hangs":
                step = new ScenarioStep { Id = "s", Block = "restart-service", Params = { ["group"] = "esm" } };
                // Orchestrator never starts in either case. With a receipt open the step is
                // Blocked before any stop; otherwise the failed start ends Partial and names
                // orchestrator.
                desk.Kkt.ReceiptOpen = state == "receipt-open";
                desk.Machine.WontStart.Add("orchestrator");
                break;
            case "lm-old-esm": desk.Machine.Install("ЕСМ", "1.6.2"); break;
            // A marking registration state of 3 blocks the install.
            case "lm-unregistered": desk.Marking.RegState = 3; break;
        }

        var result = await desk.RunAsync(new RecoveryRequest { Scenario = new ScenarioDoc { Id = "one", Steps = [step] } });

        Assert.Equal(outcome, result.Outcome);
        Assert.StartsWith(message, result.Summary);
        // Refusals come before any action, so nothing is logged.
        if (outcome is OperationOutcome.Blocked or OperationOutcome.NeedsData) Assert.Empty(desk.Machine.Log);
        if (state == "lm-pair") Assert.EndsWith("/qn /norestart USER=kassa1 PASS=p:w", desk.Machine.Log.Single());
    }

    [Fact]
    public async Task UnknownScenarioFails()
    {
        using var desk = new Desk();

        // An unknown id returns a Failed result with a summary instead of throwing.
        var result = await desk.RunAsync(new RecoveryRequest { ScenarioId = "no-such" });

        Assert.Equal(OperationOutcome.Failed, result.Outcome);
        Assert.Equal("Неизвестный сценарий «no-such».", result.Summary);
    }

    /// <summary>
    /// Logs consent and banner calls by the message's subject and always consents at once with
    /// "Начать сейчас".
    /// </summary>
    private sealed class FakeCashierUi : ICashierUi
    {
        public readonly List<string> Log = [];

        public Task<CashierConsent> AskConsentAsync(string message, CancellationToken ct)
        {
            Log.Add("consent: " + CashierPrompt.Split(message).Subject);
            return Task.FromResult(new CashierConsent(true, 0, "Начать сейчас"));
        }

        public void ShowBanner(string message) => Log.Add("banner: " + CashierPrompt.Split(message).Subject);

        public void CloseBanner() => Log.Add("banner closed");
    }
}
