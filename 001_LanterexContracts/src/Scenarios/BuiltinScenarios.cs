/*
 * Builds the scenarios compiled into the assembly and looks them up by id. Each private factory
 * assembles a ScenarioDoc from steps made with the Step and P helpers, and sets When predicates,
 * Branch maps and Terminal flags on them. All calls each factory once during static
 * initialization, so every lookup returns the same shared instances. ById scans All.
 * ResolveButtonScenarios turns a configured list of ids into documents through ById and falls back
 * to the default diagnostic scenario.
 */
namespace Lanterex.Contracts.Scenarios;

/// <summary>
/// Встроенные сценарии (вшиты в сборку).
/// </summary>
public static class BuiltinScenarios
{
    /// <summary>
    /// Ids are matched ordinally, which is case-sensitive, by ById and ResolveButtonScenarios, so
    /// configuration must spell them exactly as written here.
    /// </summary>
    public const string TspiotHealId = "tspiot-heal";
    public const string TspiotDiagId = "tspiot-diag";
    public const string MyAssistantUpdateId = "myassistant-update";
    public const string KktPollAtolId = "kkt-poll-atol";        // полный опрос ККТ, только АТОЛ
    public const string KktPollPoscenterId = "kkt-poll-poscenter"; // полный опрос ККТ, только POScenter
    public const string KktPiotReadyId = "kkt-piot-ready-poscenter"; // лицензия ТС ПИоТ (только POScenter)
    /// <summary>
    /// Points at the diagnostic scenario, which makes no changes on the machine;
    /// ResolveButtonScenarios falls back to it when no configured id resolves.
    /// </summary>
    public const string DefaultButtonScenarioId = TspiotDiagId;

    /// <summary>
    /// Linear, case-sensitive scan over All that returns the first scenario whose Id equals id, or
    /// null when none does; ResolveButtonScenarios relies on that null to skip unknown ids.
    /// </summary>
    public static ScenarioDoc? ById(string id)
    {
        foreach (var b in All)
            if (string.Equals(b.Id, id, StringComparison.Ordinal)) return b;
        return null;
    }

    /// <summary>
    /// Конфиг Windows-кнопки: если список сценариев пуст/отсутствует — <see cref="DefaultButtonScenarioId"/>.
    /// Иначе — перечисленные id по порядку; неизвестные id пропускаются. Дубликаты убираются.
    /// </summary>
    public static List<ScenarioDoc> ResolveButtonScenarios(IEnumerable<string>? keys)
    {
        var list = new List<ScenarioDoc>();
        // Holds ids after trimming, so " tspiot-heal" and "tspiot-heal" count as one button; the
        // comparison stays case-sensitive.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (keys is not null)
        {
            foreach (var raw in keys)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var id = raw.Trim();
                // The id is recorded before the lookup, so a repeated unknown id is skipped as
                // well. Example: ["tspiot-heal", " tspiot-heal ", "x"] yields only the heal
                // scenario.
                if (!seen.Add(id)) continue;
                var b = ById(id);
                if (b is not null) list.Add(b);
            }
        }
        // The fallback covers null or empty input, and also a list in which every id was blank or
        // unknown.
        if (list.Count == 0)
        {
            var def = ById(DefaultButtonScenarioId);
            if (def is not null) list.Add(def);
        }
        return list;
    }

    /// <summary>
    /// The static initializer calls each factory once, and ById hands out these same objects, so
    /// changing a returned document changes it for every later caller. The order here is the order
    /// in which ById searches.
    /// </summary>
    public static readonly IReadOnlyList<ScenarioDoc> All = new List<ScenarioDoc>
    {
        TspiotHeal(), TspiotDiag(), MyAssistantUpdate(),
        KktFullPoll(KktPollAtolId, "Полный опрос ККТ (АТОЛ)", "atol", "fptr10_t,fptr10"),
        KktFullPoll(KktPollPoscenterId, "Полный опрос ККТ (POScenter)", "poscenter", "DrvFRTst"),
        KktPiotReady(),
    };

    // ---------------- helpers ----------------

    /// <summary>Мастер починки ТС ПИоТ: диагностика → ESM → LmChz →
    /// early рестарт → trySale → повторная диагностика → при неудаче ККТ/перезагрузка
    /// ККТ/перезапуск МС/Services → финальная проверка → terminal done | escalate.</summary>
    private static ScenarioDoc TspiotHeal()
    {
        // When no Branch redirects, steps run in list order, so each step's position defines its
        // fall-through successor in the flow described above.
        var d = new ScenarioDoc
        {
            Id = TspiotHealId, Name = "Мастер починки ТС ПИоТ", Version = 1,
            CashierTitle = "Починить кассу", CashierIcon = "🩺",
            CashierHint = "если касса не работает или не сканируется марка",
        };
        d.Steps.Add(Step("diag", "run-diagnostic", P("probe", "esp")));
        // Runs only when the first diagnostic reports esm missing or outdated. A call-operator
        // result jumps straight to escalate. The target version is a context reference rather than
        // a literal version.
        var installEsm = Step("install-esm", "install-or-update",
            P("softwareKey", "esm"), P("targetVersion", "$target.esm"));
        installEsm.When = "diag.esmMissing || diag.esmOutdated";
        installEsm.Branch = new Dictionary<string, string> { ["call-operator"] = "escalate" };
        d.Steps.Add(installEsm);
        // Follows the same pattern as install-esm and adds secretsRef for credentials. It comes
        // after install-esm, which matches the SoftwareCompat rule that lmchz needs esm first.
        var installLm = Step("install-lm", "install-or-update",
            P("softwareKey", "lmchz"), P("targetVersion", "$target.lmchz"), P("secretsRef", "lmcred"));
        installLm.When = "diag.lmMissing || diag.lmOutdated";
        installLm.Branch = new Dictionary<string, string> { ["call-operator"] = "escalate" };
        d.Steps.Add(installLm);
        // Restarts the service group only when the diagnostic did not report ok, before the
        // cashier is asked to retry a sale.
        var earlyRestart = Step("earlyrestart", "restart-service", P("group", "esm"));
        earlyRestart.When = "!diag.ok";
        earlyRestart.Title = "Перезапускаю службы кассы";
        d.Steps.Add(earlyRestart);
        d.Steps.Add(Step("trysale", "show-guide",
            P("text", "Попробуйте сделать продажу или проверку марки на кассе.")));
        // An answer of Yes ends in done. No, which is also the default answer, goes to rediag, the
        // next step in the list.
        var helped = Step("helped", "ask-cashier", P("question", "Касса снова работает?"),
            P("choices", "Да,Нет"), P("defaultAnswer", "Нет"));
        helped.Branch = new Dictionary<string, string> { ["Да"] = "done", ["Нет"] = "rediag" };
        d.Steps.Add(helped);
        var rediag = Step("rediag", "run-diagnostic", P("probe", "kkt"));
        // kkt-missing sends the cashier through the physical reboot prompts; busy and every other
        // result go straight to restartms and skip them.
        rediag.Branch = new Dictionary<string, string>
        {
            ["kkt-missing"] = "rebootkkt", ["kkt-busy"] = "restartms", ["*"] = "restartms",
        };
        d.Steps.Add(rediag);
        d.Steps.Add(Step("rebootkkt", "show-guide",
            P("text", "Перезагрузите кассовый аппарат (ККТ) по питанию: выключите его, подождите 10 секунд и включите снова.")));
        var rebooted = Step("rebooted", "ask-cashier",
            P("question", "Вы физически перезагрузили ККТ?"), P("choices", "Да,Нет"), P("defaultAnswer", "Нет"));
        // If the cashier declines the physical reboot, the run escalates; if they confirm it, the
        // device is checked again.
        rebooted.Branch = new Dictionary<string, string> { ["Да"] = "checkkkt", ["Нет"] = "escalate" };
        d.Steps.Add(rebooted);
        var checkKkt = Step("checkkkt", "check-hardware", P("deviceKey", "kkt"));
        // A device that is still missing after the reboot escalates; any other result joins the
        // common restart path.
        checkKkt.Branch = new Dictionary<string, string>
        {
            ["kkt-missing"] = "escalate", ["kkt-busy"] = "restartms", ["*"] = "restartms",
        };
        d.Steps.Add(checkKkt);
        // restartms, restartesm and verify have no branches, so they run in sequence down to
        // finalask. The app restarts before the esm service group, the same order SoftwareCompat
        // gives after an esm install.
        d.Steps.Add(Step("restartms", "restart-app", P("appKey", "moysklad")));
        d.Steps.Add(Step("restartesm", "restart-service", P("group", "esm")));
        d.Steps.Add(Step("verify", "run-diagnostic", P("probe", "esp")));
        var final = Step("finalask", "ask-cashier", P("question", "Теперь касса работает?"),
            P("choices", "Да,Нет"), P("defaultAnswer", "Нет"));
        final.Branch = new Dictionary<string, string> { ["Да"] = "done", ["Нет"] = "escalate" };
        d.Steps.Add(final);
        // done and escalate are the two Terminal steps, and both are reached through branches;
        // escalate also sets outcome needsdata and the call-operator signal.
        var done = Step("done", "show-guide", P("text", "Готово. Спасибо!"));
        done.Terminal = true;
        d.Steps.Add(done);
        var escalate = Step("escalate", "show-guide",
            P("text", "Не удалось починить автоматически. Позовите оператора или позвоните в поддержку."),
            P("outcome", "needsdata"), P("signal", "call-operator"));
        escalate.Terminal = true;
        d.Steps.Add(escalate);
        return d;
    }

    /// <summary>Только диагностика, без изменений: отчёт + краткое заключение.</summary>
    private static ScenarioDoc TspiotDiag()
    {
        // Two read-only diagnostics, then a conclusion step chosen by the kkt probe's branch, with
        // When predicates that read the first diagnostic's flags.
        var d = new ScenarioDoc
        {
            Id = TspiotDiagId, Name = "Диагностика кассы (без изменений)", Version = 1,
            CashierTitle = "Проверить кассу", CashierIcon = "🔍", CashierHint = "быстрая проверка, ничего не меняет",
        };
        var diagEsp = Step("diag", "run-diagnostic", P("probe", "esp"));
        diagEsp.Title = "Проверяю модуль маркировки и службы";
        d.Steps.Add(diagEsp);
        var diagKkt = Step("kkt", "run-diagnostic", P("probe", "kkt"));
        diagKkt.Title = "Проверяю кассовый аппарат";
        // The wildcard catches every result, so the kkt step never falls through and always lands
        // on one of three conclusions.
        diagKkt.Branch = new Dictionary<string, string>
        {
            ["kkt-missing"] = "concl-kkt", ["kkt-busy"] = "concl-busy", ["*"] = "concl-ok",
        };
        d.Steps.Add(diagKkt);
        var cKkt = Step("concl-kkt", "show-guide",
            P("text", "Кассовый аппарат не отвечает. Проверьте, что он включён и подключён кабелем; если не помогло — позовите оператора."),
            P("outcome", "needsdata"), P("signal", "call-operator"));
        // Each of the three branch-reached conclusions requires diag.ok.
        cKkt.When = "diag.ok";
        cKkt.Terminal = true;
        d.Steps.Add(cKkt);
        var cBusy = Step("concl-busy", "show-guide",
            P("text", "Кассовый аппарат занят кассовой программой (это норма во время работы МойСклад). Если проверка марок не работает — позовите оператора."));
        cBusy.When = "diag.ok";
        cBusy.Terminal = true;
        d.Steps.Add(cBusy);
        var cOk = Step("concl-ok", "show-guide",
            P("text", "Проверка завершена: всё в порядке. Если проблема остаётся — позовите оператора."));
        cOk.When = "diag.ok";
        cOk.Terminal = true;
        d.Steps.Add(cOk);
        var cWarn = Step("concl-warn", "show-guide",
            P("text", "Касса работает, но есть замечания (подробности в отчёте выше). Если что-то не работает — позовите оператора."));
        // Its only condition is that the first diagnostic did not report down.
        cWarn.When = "!diag.down";
        cWarn.Terminal = true;
        d.Steps.Add(cWarn);
        var cProblem = Step("concl-problem", "show-guide",
            P("text", "Проверка выявила проблемы со службами кассы / модулем маркировки (подробности в отчёте выше). Позовите оператора."),
            P("outcome", "needsdata"), P("signal", "call-operator"));
        // The only conclusion without a When predicate, and the last step in the list.
        cProblem.Terminal = true;
        d.Steps.Add(cProblem);
        return d;
    }

    /// <summary>Обновить МойАссистент до актуальной версии по запросу кассира.
    /// Применимость: только на кассе, где МойАссистент уже есть (requiresSoftware).
    /// Шаги: инвентаризация ПО → install-or-update до "$target.myassistant";
    /// при сигнале call-operator — эскалация.</summary>
    private static ScenarioDoc MyAssistantUpdate()
    {
        // Through ScenarioApplicability.Matches, the scenario is hidden when the
        // installed-software list is known and lacks this key; when that list is null, it is not
        // filtered on software.
        var d = new ScenarioDoc
        {
            Id = MyAssistantUpdateId, Name = "Обновить МойАссистент", Version = 1,
            CashierTitle = "Обновить МойАссистент", CashierIcon = "📦",
            CashierHint = "проверка и обновление до актуальной версии",
            Applicability = new ScenarioApplicability { RequiresSoftware = "myassistant" },
        };
        var diag = Step("diag", "run-diagnostic", P("probe", "inventory"));
        diag.Title = "Проверяю установленные программы";
        d.Steps.Add(diag);
        var upd = Step("update", "install-or-update",
            P("softwareKey", "myassistant"), P("targetVersion", "$target.myassistant"));
        upd.Title = "Обновляю МойАссистент до актуальной версии";
        // Only call-operator is mapped and there is no wildcard, so any other result continues to
        // the next step, done.
        upd.Branch = new Dictionary<string, string> { ["call-operator"] = "escalate" };
        d.Steps.Add(upd);
        var done = Step("done", "show-guide", P("text", "Готово. МойАссистент обновлён (или уже был актуален)."));
        done.Terminal = true;
        d.Steps.Add(done);
        var escalate = Step("escalate", "show-guide",
            P("text", "Не удалось обновить МойАссистент автоматически (нет дистрибутива или требуется вмешательство). Позовите оператора."),
            P("outcome", "needsdata"), P("signal", "call-operator"));
        escalate.Terminal = true;
        d.Steps.Add(escalate);
        return d;
    }

    /// <summary>Полный опрос ККТ одного вендора: один терминальный шаг kkt-full-poll
    /// по заданным держателям.</summary>
    private static ScenarioDoc KktFullPoll(string id, string name, string vendor, string holders)
    {
        // Usage "web" narrows availability from the default "both". Applicability ties the
        // scenario to one vendor, and the holders string is passed through as given.
        var d = new ScenarioDoc
        {
            Id = id, Name = name, Version = 1, Usage = "web",
            CashierTitle = "Полный опрос ККТ", CashierIcon = "🔎",
            Applicability = new ScenarioApplicability { KktVendor = vendor },
        };
        // A single Terminal step, so the whole scenario is one block call, and success of that
        // block resolves the run.
        var step = Step("poll", "kkt-full-poll", P("vendor", vendor), P("holders", holders));
        step.Title = "Полный опрос ККТ";
        step.Terminal = true;
        d.Steps.Add(step);
        return d;
    }

    /// <summary>ТС ПИоТ: сценарий лицензии (web, только POScenter) — один терминальный
    /// шаг kkt-piot-ready по DrvFRTst-держателям.</summary>
    private static ScenarioDoc KktPiotReady()
    {
        // Same single-step shape as KktFullPoll, fixed to one vendor and one holder.
        var d = new ScenarioDoc
        {
            Id = KktPiotReadyId, Name = "Лицензия ТС ПИоТ (POScenter)", Version = 1,
            Usage = "web", CashierTitle = "Технические работы", CashierIcon = "🧾",
            Applicability = new ScenarioApplicability { KktVendor = "poscenter" },
        };
        var step = Step("piot", "kkt-piot-ready", P("holders", "DrvFRTst"));
        step.Title = "Лицензия ТС ПИоТ";
        step.Terminal = true;
        d.Steps.Add(step);
        return d;
    }

    /// <summary>
    /// Pairs are written through the indexer into the Params dictionary that ScenarioStep
    /// initializes, so a repeated key keeps its last value.
    /// </summary>
    private static ScenarioStep Step(string id, string block, params (string Key, string Value)[] pars)
    {
        var s = new ScenarioStep { Id = id, Block = block };
        foreach (var (k, v) in pars) s.Params[k] = v;
        return s;
    }

    /// <summary>
    /// Tuple shorthand that keeps the step definitions in the factories compact.
    /// </summary>
    private static (string Key, string Value) P(string k, string v) => (k, v);
}
