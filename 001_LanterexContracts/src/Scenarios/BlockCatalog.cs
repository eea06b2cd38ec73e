/*
 * Builds the server-side catalog of scenario blocks. BlockDescriptor holds one block's metadata,
 * and BlockCatalog.All is a fixed list of descriptors built once during static initialization.
 * ByKey searches that list by exact key. Each descriptor pairs a key with display text, a
 * BlockDanger level, and the parameter specs the block accepts. It also lists the fact and signal
 * names the block emits, which later steps use to branch. MinAgentVer gives the lowest agent
 * version that runs the block: the first ten entries share EngineMinAgentVer, and the later ones
 * pass their own version strings.
 */
namespace Lanterex.Contracts.Scenarios;

/// <summary>Описание блока сценария.</summary>
public sealed class BlockDescriptor
{
    /// <summary>
    /// Block identifier that ByKey matches with an ordinal, case-sensitive comparison. The entries
    /// in All use lowercase hyphenated keys such as "run-diagnostic".
    /// </summary>
    public string Key { get; set; } = "";
    /// <summary>
    /// Short title for display. Every entry in All starts it with an emoji.
    /// </summary>
    public string Label { get; set; } = "";
    /// <summary>
    /// One-line summary, separate from the longer Details text further down.
    /// </summary>
    public string Description { get; set; } = "";
    /// <summary>
    /// Danger level. In All, the read-only probes, the cashier prompts and the pause use
    /// BlockDanger.Safe. Every block that restarts, closes, installs or runs something on the
    /// machine uses BlockDanger.Confirm.
    /// </summary>
    public BlockDanger Danger { get; set; }
    /// <summary>
    /// Parameter specs with camelCase keys, matching the scenario JSON. An empty array, as in
    /// fix-restart-kkt and kkt-find, means the block takes no parameters.
    /// </summary>
    public ParamSpec[] Params { get; set; } = Array.Empty<ParamSpec>();
    /// <summary>
    /// Limits the block to admin scenarios. In All, run-shell-recipe is the only entry that sets
    /// it.
    /// </summary>
    public bool RequiresAdmin { get; set; }
    /// <summary>
    /// Lowest supporting agent version, kept as a string. It is null when the constructor is called
    /// without minAgentVer, although every entry in All passes a value.
    /// </summary>
    public string? MinAgentVer { get; set; }
    public string? Vendor { get; set; }
    public string? ToolboxItemId { get; set; }

    /// <summary>
    /// Подробное описание блока: что делает и по каким фактам/сигналам ветвится.
    /// </summary>
    public string Details { get; set; } = "";
    /// <summary>
    /// Names of facts the block records for later steps to branch on. Blocks that emit none keep an
    /// empty array when built through either constructor.
    /// </summary>
    public string[] EmitsFacts { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Signal names that can route the next step. ask-cashier declares none here, because its
    /// details text says the chosen answer word itself becomes the signal.
    /// </summary>
    public string[] EmitsSignals { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Leaves every property at its initializer default: empty strings, empty arrays, nulls, and
    /// the default BlockDanger value.
    /// </summary>
    public BlockDescriptor() { }

    public BlockDescriptor(
        string key, string label, string description, BlockDanger danger,
        ParamSpec[] @params, bool requiresAdmin = false, string? minAgentVer = null,
        string? vendor = null, string? toolboxItemId = null,
        string[]? emitsFacts = null, string[]? emitsSignals = null, string details = "")
    {
        Key = key; Label = label; Description = description; Danger = danger;
        // Params keeps the exact array instance passed in. Entries that pass
        // Array.Empty<ParamSpec>() therefore share the same cached empty array.
        Params = @params; RequiresAdmin = requiresAdmin; MinAgentVer = minAgentVer;
        Vendor = vendor; ToolboxItemId = toolboxItemId;
        // Null fact or signal arrays are replaced with empty arrays here. Code that iterates
        // EmitsFacts or EmitsSignals on descriptors built this way needs no null check. For
        // example, restart-app passes neither argument and ends up with two empty arrays.
        EmitsFacts = emitsFacts ?? Array.Empty<string>();
        EmitsSignals = emitsSignals ?? Array.Empty<string>();
        // details defaults to an empty string, matching the property initializer, so blocks that
        // omit it still have a non-null Details.
        Details = details;
    }
}

/// <summary>
/// Серверный реестр блоков сценария.
/// Ключи параметров — camelCase как в JSON сценария.
/// </summary>
public static class BlockCatalog
{
    /// <summary>
    /// Минимальная версия агента с поддержкой базовых блоков раннера сценариев.
    /// </summary>
    public const string EngineMinAgentVer = "0.2.89";

    /// <summary>Знакомый блок по ключу или null.</summary>
    public static BlockDescriptor? ByKey(string key)
    {
        // Scans All in list order and returns the first descriptor whose Key equals the argument
        // under ordinal comparison. "Delay" or " delay" does not match "delay". A null key is
        // unequal to every key, so the loop finishes and the method returns null. Reading All here
        // runs the class's static initialization first, so the list is always populated before the
        // scan.
        foreach (var b in All) if (string.Equals(b.Key, key, StringComparison.Ordinal)) return b;
        // An unknown key returns null instead of throwing, so callers have to check the result
        // before using it.
        return null;
    }

    /// <summary>
    /// Built once as a List and exposed as IReadOnlyList, in the order shown. Each entry passes
    /// key, label, description, danger and params by position, then optional named arguments.
    /// ParamSpec calls mix positional enum values with named Required, Default, Options and
    /// Details. Defaults are strings even for bool or numeric parameters: kkt-poll's manual
    /// defaults to "true" and delay's seconds to "3". In ask-cashier, the default answer "Нет" is
    /// also the second of the default choices "Да,Нет", so a timeout follows a branch that already
    /// exists.
    /// </summary>
    public static readonly IReadOnlyList<BlockDescriptor> All = new List<BlockDescriptor>
    {
        new("run-diagnostic",  "🔍 Диагностика", "Проверяет состояние кассы (службы ЕСМ, ККТ или сведения о ПК). Ничего не меняет — безопасно.",
            BlockDanger.Safe,
            new[]{ new ParamSpec("probe", "enum", "Что проверить", true, null, new[]{ "esp", "kkt", "inventory" },
                    "Область проверки. Кладёт факты (esmOutdated, kktFound, health…), по которым ветвятся следующие шаги.",
                    new[]{ new ParamOption("esp", "Модуль маркировки (ЕСМ / ТС ПИоТ)", "службы, регистрация, ЛМ ЧЗ, лицензия"),
                           new ParamOption("kkt", "Кассовый аппарат (ККТ)", "есть ли связь; занят ли порт кассовой программой"),
                           new ParamOption("inventory", "Сведения о ПК", "ОС, имя машины") }) },
            emitsFacts: new[]{"esmMissing","esmOutdated","lmMissing","lmOutdated","regState","health","ok","down","kktFound","kktBusy","vendor","model","os","machine"},
            emitsSignals: new[]{"ok","problem","kkt-missing","kkt-busy"}, minAgentVer: EngineMinAgentVer,
            details: "Собирает состояние кассы, НИЧЕГО не меняя. probe=esp: службы ЕСМ → регистрация/лицензия → статус ЛМ ЧЗ; итог ok / degraded (работает с замечаниями) / down. probe=kkt: связь с ККТ безопасным зондом (различает «нет связи» и «порт занят кассовой программой»). probe=inventory: ОС/имя ПК. Кладёт факты (esmOutdated, health, kktFound, regState…) — по ним ветвятся следующие шаги."),

        new("restart-service", "⟳ Перезапуск службы", "Перезапускает службы кассы. Во время открытого чека/смены заблокируется (не мешает продаже).",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("group", "string", "Какие службы", Options: new[]{
                       new ParamOption("esm", "Службы ЕСМ / ТС ПИоТ", "esm-cm, оркестратор, lm-controller"),
                       new ParamOption("lmchz", "Службы ЛМ ЧЗ", "regime, yenisei (офлайн-база марок)") },
                   Details: "Выберите группу. Если нужна одна конкретная служба — оставьте пусто и заполните «Имя одной службы»."),
                   new ParamSpec("name", "string", "Имя одной службы", false, null, null, "Точное имя службы Windows — если нужно перезапустить только её (иначе оставьте пусто и выберите группу выше).") },
            minAgentVer: EngineMinAgentVer,
            details: "Перезапускает выбранную группу служб. «Службы ЕСМ» = esm-cm + оркестратор + lm-controller; «Службы ЛМ ЧЗ» = regime + yenisei. Перед перезапуском проверяет занятость кассы: при открытом чеке/смене возвращает «занято» и НЕ трогает службы. После перезапуска ждёт подъёма служб (до 20 сек), чтобы следующая диагностика не показала ложную проблему."),

        new("restart-app", "⟳ Перезапуск приложения", "Перезапускает кассовое приложение. Освобождает COM-порт ККТ (первый шаг восстановления связи с ТС ПИоТ).",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("appKey", "string", "Приложение", Required: true, Default: "moysklad", Options: new[]{
                       new ParamOption("moysklad", "МойСклад (кассовая программа)") },
                   Details: "Какое кассовое приложение перезапустить.") },
            minAgentVer: EngineMinAgentVer,
            details: "Закрывает и снова запускает кассовое приложение (МойСклад). Освобождает COM-порт ККТ — обязательный ПЕРВЫЙ шаг восстановления связи касса↔ТС ПИоТ (после него обычно идёт перезапуск служб ЕСМ). Не трогает кассу при открытом чеке."),

        new("install-or-update", "⬇ Установить / обновить ПО", "Ставит или обновляет ПО до целевой версии (заданной на сервере), только если устарело или отсутствует. Дистрибутив и креды берутся с сервера — вручную ничего вводить не нужно.",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("softwareKey", "string", "Что установить/обновить", Required: true, Options: new[]{
                       new ParamOption("esm", "ЕСМ (ТС ПИоТ)"),
                       new ParamOption("lmchz", "ЛМ ЧЗ (офлайн-проверка марок)"),
                       new ParamOption("myassistant", "МойАссистент") }, Details: "Продукт. Установщик, версия и (для ЛМ ЧЗ) креды подставляются сервером автоматически."),
                   new ParamSpec("targetVersion", "string", "Целевая версия", Required: false, Default: "$target.esm", Options: new[]{
                       new ParamOption("$target.esm", "С сервера: целевая версия ЕСМ"),
                       new ParamOption("$target.lmchz", "С сервера: целевая версия ЛМ ЧЗ"),
                       new ParamOption("$target.myassistant", "С сервера: целевая версия МойАссистент") },
                       Details: "Оставьте «$target.<ключ>» — подставится версия, заданная на сервере (раздел «Целевые версии ПО»)."),
                   new ParamSpec("secretsRef", "string", "Ключ кредов (для ЛМ ЧЗ)", Required: false, Default: "lmcred", Options: new[]{
                       new ParamOption("lmcred", "Креды ЛМ ЧЗ с сервера (закреплённая пара)") },
                   Details: "Оставьте «lmcred» — креды подставит сервер (закреплённая пара кассы/направления). Пусто/нет пары → «позовите оператора».") },
            emitsSignals: new[]{ "call-operator" }, minAgentVer: EngineMinAgentVer,
            details: "Сверяет установленную версию с целевой (заданной на сервере в «Целевые версии ПО»). Ставит/обновляет ТОЛЬКО если устарело или отсутствует — иначе шаг пропускается. ЛМ ЧЗ v2 требует ЕСМ ≥1.6.3.2 и настроенной ТС ПИоТ (regState 4): иначе шаг блокируется — защита рабочей офлайн-базы. Дистрибутив, версия и креды подставляются сервером. Установка длинная (до ~35 мин). Нет дистрибутива/кредов → сигнал «позовите оператора»."),

        new("check-hardware", "🔌 Проверка оборудования", "Проверяет связь с оборудованием (различает «нет связи» и «порт занят кассовой программой»).",
            BlockDanger.Safe,
            new[]{ new ParamSpec("deviceKey", "string", "Оборудование", Required: true, Default: "kkt", Options: new[]{
                   new ParamOption("kkt", "Кассовый аппарат (ККТ)") }, Details: "Что проверить.") },
            emitsFacts: new[]{ "kktFound", "kktBusy", "vendor", "model", "busy", "busyUnknown" },
            emitsSignals: new[]{ "kkt-missing", "kkt-busy" }, minAgentVer: EngineMinAgentVer,
            details: "Безопасный зонд связи с оборудованием (не открывает занятый порт монопольно). Для ККТ различает «нет связи» (сигнал kkt-missing) и «порт занят кассовой программой» (kkt-busy — это норма, пока работает МойСклад)."),

        new("fix-restart-kkt", "🔁 Перезагрузка ККТ", "Перезагружает кассовый аппарат программно. Во время открытого чека заблокируется.",
            BlockDanger.Confirm,
            Array.Empty<ParamSpec>(),
            minAgentVer: EngineMinAgentVer,
            details: "Программная перезагрузка кассового аппарата через драйвер. При открытом чеке — блокируется. Помогает, когда ККТ «завис» и не отвечает."),

        new("show-guide", "💬 Показать инструкцию", "Показывает кассиру крупную панель с текстом и кнопкой «Понятно». Для инструкций и заключений.",
            BlockDanger.Safe,
            new[]{ new ParamSpec("text", "multiline", "Текст для кассира", Required: true,
                       Details: "Что увидит кассир крупным шрифтом (напр. «Перезагрузите ККТ по питанию» или «Готово»)."),
                   new ParamSpec("outcome", "enum", "Чем считать этот шаг", false, "success", new[]{ "success", "needsdata", "failed" },
                       "Обычный шаг — успех. «Нужен оператор» помечает прогон как эскалацию (загорится бейдж 🙋 «просил помощи»).",
                       new[]{ new ParamOption("success", "Обычный шаг (успех)"),
                           new ParamOption("needsdata", "Нужен оператор (эскалация 🙋)"), new ParamOption("failed", "Ошибка") }),
                   new ParamSpec("signal", "string", "Метка для ветвления", Options: new[]{
                       new ParamOption("call-operator", "call-operator (эскалация к оператору)") },
                       Details: "Обычно пусто. «call-operator» — стандартная метка эскалации (для отчёта/ветвления).") },
            minAgentVer: EngineMinAgentVer,
            details: "Показывает кассиру КРУПНУЮ панель с текстом и кнопкой «Понятно» (ждёт до 60 сек). Для инструкций («перезагрузите ККТ по питанию») и финальных заключений. Пометка «Нужен оператор» превращает шаг в эскалацию — на плитке кассы загорится бейдж 🙋 «просил помощи»."),

        new("ask-cashier", "❓ Спросить кассира", "Задаёт кассиру вопрос крупными кнопками; ответ ведёт по разным веткам. По таймауту 5 минут — ответ по умолчанию.",
            BlockDanger.Safe,
            new[]{ new ParamSpec("question", "string", "Вопрос кассиру", Required: true, Details: "Напр. «Касса снова работает?»."),
                   new ParamSpec("choices", "string", "Варианты ответа", Required: true, Default: "Да,Нет", Details: "Через запятую. Эти же слова — сигналы для ветвления (в развилке шага укажешь, куда идти при «Да» и при «Нет»)."),
                   new ParamSpec("defaultAnswer", "string", "Ответ по умолчанию", Default: "Нет", Details: "Что подставить, если кассир не ответил за 5 минут (и при запуске оператором headless). Обычно самый безопасный вариант.") },
            minAgentVer: EngineMinAgentVer,
            details: "Задаёт кассиру вопрос крупными кнопками. Выбранный ответ становится сигналом для ветвления (в развилке шага укажи, куда идти при каждом ответе). Ждёт кассира до 5 минут; не ответил — берётся «ответ по умолчанию» (так же при запуске оператором из веба)."),

        new("run-shell-recipe", "⚙ Скрипт PowerShell", "Выполняет произвольный PowerShell. ТОЛЬКО в admin-сценариях (галка «Admin-сценарий»). Мощно и опасно.",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("script", "multiline", "Скрипт PowerShell", Required: true, Details: "Выполнится на кассе с правами. Только для admin-сценариев.") },
            requiresAdmin: true, minAgentVer: EngineMinAgentVer,
            details: "Выполняет PowerShell-скрипт на кассе с правами (тайм-аут и лимит вывода). Работает ТОЛЬКО в admin-сценариях (галка «Admin-сценарий») — иначе шаг пропускается. RCE: использовать осознанно."),

        new("tspiot-action", "🩺 Готовое действие ТС ПИоТ", "Запускает одно готовое действие доктора ТС ПИоТ (перезапуск/регистрация/восстановление).",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("action", "string", "Действие", Required: true, Options: new[]{
                new ParamOption("RestartEsm", "Перезапустить службы ЕСМ"),
                new ParamOption("RestartLmChz", "Перезапустить службы ЛМ ЧЗ"),
                new ParamOption("Register", "Зарегистрировать ЕСМ в ГИС МТ"),
                new ParamOption("ApplyCreds", "Прописать креды ЛМ ЧЗ в ЕСМ"),
                new ParamOption("RestoreEsm", "Восстановить ЕСМ из карантина Defender") }, Details: "Готовая операция доктора.") },
            minAgentVer: EngineMinAgentVer,
            details: "Запускает одно готовое действие доктора ТС ПИоТ (то же, что кнопки на вкладке 🩺 карточки): перезапуск служб ЕСМ/ЛМ ЧЗ, регистрация ЕСМ в ГИС МТ, прописать креды ЛМ ЧЗ, восстановить ЕСМ из карантина Defender."),

        // 0.2.145 — шаги «окна свободности» (app-close/app-start), пауза и шаг-опрос ККТ (перебор методов):
        // опрос ветвится сигналами full/partial/busy/missing.
        new("app-close", "✕ Закрыть кассовое ПО", "Закрывает кассовое приложение (и, по желанию, лишние процессы) — освобождает COM-порт ККТ для прямого опроса.",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("appKey", "string", "Приложение", Required: false, Default: "moysklad", Options: new[]{
                       new ParamOption("moysklad", "МойСклад (кассовая программа)") }, Details: "Какое кассовое приложение закрыть (освобождает COM-порт ККТ)."),
                   new ParamSpec("killProcesses", "string", "Ещё закрыть процессы", Required: false, Default: null,
                       Details: "Через запятую, имена процессов без .exe — доп. держатели порта ККТ (напр. тест-драйвер fptr10_t,fptr10). Обычно пусто.") },
            minAgentVer: "0.2.145",
            details: "Закрывает кассовое приложение (МойСклад) и опционально добивает перечисленные процессы (доп. держатели COM-порта ККТ, напр. тест-драйвер fptr10_t). Открывает «окно свободности» — после него порт свободен для прямого опроса ККТ (kkt-poll читает юр.лицо/адрес). Пара к «app-start» (вернуть ПО обратно)."),

        new("app-start", "▶ Запустить кассовое ПО", "Снова запускает кассовое приложение (пара к «Закрыть кассовое ПО» после опроса ККТ).",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("appKey", "string", "Приложение", Required: false, Default: "moysklad", Options: new[]{
                       new ParamOption("moysklad", "МойСклад (кассовая программа)") }, Details: "Какое кассовое приложение запустить.") },
            minAgentVer: "0.2.145",
            details: "Снова запускает кассовое приложение (МойСклад). Пара к «Закрыть кассовое ПО»: после «окна свободности» и опроса ККТ возвращает кассовую программу в работу. Не запустилось — шаг Partial (проверьте путь в конфиге)."),

        new("delay", "⏳ Пауза", "Ждёт заданное число секунд (напр. дать ПО отпустить COM-порт перед опросом). Ничего не меняет.",
            BlockDanger.Safe,
            new[]{ new ParamSpec("seconds", "string", "Секунд", Required: false, Default: "3",
                       Details: "Сколько секунд ждать (0..120). Напр. пауза после закрытия кассового ПО, чтобы оно успело отпустить COM-порт.") },
            minAgentVer: "0.2.145",
            details: "Пауза между шагами на заданное число секунд (0..120). Типовое применение — дать кассовому ПО отпустить COM-порт после закрытия перед прямым опросом ККТ. Безопасно."),

        new("kkt-poll", "📟 Опросить ККТ", "Опрашивает ККТ (перебор методов) и кладёт факты для ветвления: прочитана прямым методом / только dkktList / порт занят / нет связи.",
            BlockDanger.Safe,
            new[]{ new ParamSpec("manual", "bool", "Свободна ли касса (глубокий опрос)", Required: false, Default: "true",
                       Details: "Да — касса свободна (после «окна свободности»): прямой опрос первым, читает юр.лицо/адрес. Нет — щадящий порядок (dkktList первым), для работающей кассы.") },
            emitsFacts: new[]{ "kktFound", "kktFull", "kktBusy", "vendor", "connectionType" },
            emitsSignals: new[]{ "full", "partial", "busy", "missing" },
            minAgentVer: "0.2.145",
            details: "Глубокий опрос ККТ (тот же перебор методов, что ручная кнопка/heartbeat). При «касса свободна» прямой опрос идёт первым — только он отдаёт юр.лицо/адрес. Ветвление по сигналу: full (прочитана прямым методом), partial (только dkktList — бедные ЗН/ИНН/РНМ), busy (порт занят кассовым ПО), missing (нет связи). Кладёт факты kktFound/kktFull/kktBusy/vendor/connectionType."),

        // Автопоиск ККТ: POScenter — штатный FindDevice, АТОЛ — USB-профиль. Ветвление found/missing.
        new("kkt-find", "🔍 Найти ККТ", "Автопоиск ККТ: POScenter — штатный FindDevice (сеть + перебор COM), АТОЛ — USB-профиль. Ветки: найдена / не найдена.",
            BlockDanger.Safe, Array.Empty<ParamSpec>(),
            emitsFacts: new[]{ "kktFound", "vendor", "connectionType" },
            emitsSignals: new[]{ "found", "missing" },
            minAgentVer: "0.2.145",
            details: "Автопоиск ККТ штатными средствами драйвера: POScenter — FindDevice() DrvFR (broadcast по сети + перебор COM-портов), АТОЛ — usb-профиль (физ-детект + grpc-сервис). Ветвление: found (нашлась) / missing (не нашлась). Кладёт факты kktFound/vendor/connectionType."),

        // Шаг = весь воркфлоу «Полный опрос ККТ»: прямые каналы БЕЗ закрытия ПО → закрыть ПО ТОЛЬКО если
        // недостижимо → таргетный опрос → автопоиск → гарантированный возврат ПО (ретрай).
        new("kkt-full-poll", "🔎 Полный опрос ККТ", "Весь воркфлоу «Полный опрос ККТ» одним шагом: прямые каналы БЕЗ закрытия ПО; закрывает кассовое ПО и опрашивает прямым методом ТОЛЬКО если прямой недостижим, затем гарантированно возвращает ПО.",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("vendor", "string", "Вендор ККТ", Required: true,
                       Options: new[]{ new ParamOption("atol", "АТОЛ"), new ParamOption("poscenter", "POScenter") },
                       Details: "Определяет порядок каналов: АТОЛ — USB/Ethernet/EoT (дефолт USB); POScenter — Ethernet/COM (дефолт Ethernet)."),
                   new ParamSpec("holders", "string", "Процессы-держатели ККТ", Required: false, Default: null,
                       Details: "Через запятую, имена процессов без .exe — тест-драйверы, что держат слот/порт ККТ (АТОЛ fptr10_t,fptr10; POScenter DrvFRTst). Закрываются при освобождении порта, обратно НЕ запускаются.") },
            emitsSignals: new[]{ "full", "held" },
            minAgentVer: "0.2.149",
            details: "Единый безопасный воркфлоу полного опроса ККТ (переработка 0.2.149). Сначала пробует ПРЯМЫЕ каналы БЕЗ закрытия ПО (сохранённый → перебор: АТОЛ usb/ethernet/eot, POScenter ethernet/com). Закрывает кассовое ПО (МойСклад) + держателей (holders) ТОЛЬКО если прямой недостижим — затем таргетный опрос (сохранённый → вендор-дефолт) → автопоиск, и в finally ГАРАНТИРОВАННО возвращает ПО (ретрай ×3). Итог: full (прочитана прямым методом) / held (dkktList прошёл — ККТ держит другой клиент, частично) / недоступна. БЕЗ Task.WhenAny поверх синхронного COM (корень зависаний 0.2.145-148) — только внутренние таймауты адаптера, один опрос за раз."),

        // Лицензия ТС ПИоТ (ТОЛЬКО POScenter) в «окне свободности»: согласие 30с → баннер → закрыть ПО →
        // тест-драйвер (лицензия ИТС + галочка 20 + перезагрузка) → гарантированный возврат.
        new("kkt-piot-ready", "🧾 Лицензия ТС ПИоТ (окно свободности)", "Проверка/выдача лицензии ТС ПИоТ кнопкой тест-драйвера в «окне свободности»: согласие кассира (30с, молчание = да) → баннер «технические работы» → закрыть кассовое ПО → тест-драйвер (лицензия ИТС + галочка «20. ЕС ПИоТ» + перезагрузка ККТ) → гарантированный возврат ПО.",
            BlockDanger.Confirm,
            new[]{ new ParamSpec("appKey", "string", "Ключ кассового ПО", Required: false, Default: null,
                       Details: "Какое кассовое ПО закрыть/вернуть (профиль кассы). Пусто = moysklad."),
                   new ParamSpec("holders", "string", "Процессы-держатели ККТ", Required: false, Default: null,
                       Details: "Через запятую, без .exe — висящие тест-драйверы добиваются перед запуском своего (дефолт DrvFRTst).") },
            minAgentVer: "0.2.218",
            details: "Только POScenter/Штрих. Полевой факт 19.07 (2375): при работающем кассовом ПО тест-драйвер виснет в блокирующем Connect к занятому каналу и не строит UI — потому шаг работает в «окне свободности» (как полный опрос). Прямая команда KktPiotReady остаётся для касс без кассового ПО."),
    };
}
