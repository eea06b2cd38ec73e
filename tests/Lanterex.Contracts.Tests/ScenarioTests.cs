/*
 * Checks scenario documents against the block catalogue and ScenarioValidator. Each built-in
 * scenario must validate, and its parameters, branch keys and When facts must all come from what
 * its blocks declare. Hand-written JSON documents check each validator message, including
 * unreachable terminals. The rest covers exact-id lookup, the resolved list of button scenarios
 * with its fallback, the applicability rule that hides a scenario only when both sides are known,
 * and software prerequisite rules.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanterex.Contracts.Scenarios;

namespace Lanterex.Contracts.Tests;

public class ScenarioTests
{
    /// <summary>
    /// One theory case per built-in scenario, so a new built-in is checked without editing this
    /// test.
    /// </summary>
    public static TheoryData<string> BuiltinIds => new(BuiltinScenarios.All.Select(s => s.Id));

    [Theory]
    [MemberData(nameof(BuiltinIds))]
    public void Builtin_ValidatesAndUsesOnlyWhatItsBlocksEmit(string id)
    {
        var doc = BuiltinScenarios.ById(id)!;

        Assert.Empty(ScenarioValidator.Validate(doc));
        foreach (var step in doc.Steps)
        {
            var block = BlockCatalog.ByKey(step.Block)!;
            // Only parameters with a fixed value list are checked, and only when the step sets
            // them.
            foreach (var spec in block.Params.Where(p => p.Values is not null && step.Params.ContainsKey(p.Name)))
                Assert.Contains(step.Params[spec.Name], spec.Values!);
            // Branch keys are the block's signals, or the cashier's choices for ask-cashier.
            var signals = step.Block == "ask-cashier" ? step.Params["choices"].Split(',') : block.EmitsSignals;
            foreach (var result in step.Branch?.Keys ?? Enumerable.Empty<string>())
                Assert.True(result == "*" || signals.Contains(result), $"{id}/{step.Id}: ветка «{result}»");
            // A When expression refers to facts as "stepId.fact". Each pair must name an existing
            // step whose block emits that fact.
            foreach (Match fact in Regex.Matches(step.When ?? "", @"([\w-]+)\.(\w+)"))
            {
                var source = BlockCatalog.ByKey(doc.StepById(fact.Groups[1].Value)!.Block)!;
                Assert.Contains(fact.Groups[2].Value, source.EmitsFacts);
            }
        }
    }

    [Fact]
    public void BlockCatalog_KeysAreUniqueAndLookupIsOrdinal()
    {
        Assert.Equal(BlockCatalog.All.Count, BlockCatalog.All.Select(b => b.Key).Distinct(StringComparer.Ordinal).Count());
        Assert.Equal("delay", BlockCatalog.ByKey("delay")?.Key);
        // Lookup is ordinal, so a wrong-case key is not found.
        Assert.Null(BlockCatalog.ByKey("Delay"));
    }

    /// <summary>
    /// A complete show-guide block with its required text, used to make terminal steps valid.
    /// </summary>
    private const string Guide = """ "block":"show-guide","params":{"text":"ok"} """;

    [Theory]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":"delay"}]}""", null)]
    [InlineData("""{"id":" ","steps":[{"id":"a","block":"delay"}]}""", "Пустой Id сценария.")]
    [InlineData("""{"id":"s","steps":[]}""", "В сценарии нет шагов.")]
    [InlineData("""{"id":"s","steps":[{"id":"","block":"delay"},{"id":"b","block":"delay"}]}""", "Есть шаг с пустым Id.")]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":"delay"},{"id":"a","block":"delay"}]}""", "Дубликат id шага: «a».")]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":"Delay"}]}""", "Шаг «a»: неизвестный блок «Delay».")]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":" "}]}""", "Шаг «a»: неизвестный блок « ».")]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":"show-guide","params":{"text":"  "}}]}""",
        "Шаг «a» (блок «show-guide»): не задан обязательный параметр «text».")]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":"ask-cashier","params":{"question":"?"}}]}""",
        "Шаг «a» (блок «ask-cashier»): не задан обязательный параметр «choices».")]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":"delay","branch":{"x":"c"}},{"id":"b",""" + Guide + """}]}""",
        "Шаг «a»: ветка «x» ведёт на несуществующий шаг «c».")]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":"delay","branch":{"*":"b"}},{"id":"b","block":"delay","branch":{"*":"a"}},{"id":"c","terminal":true,""" + Guide + """}]}""",
        "В сценарии нет достижимого терминала — прогон не сможет завершиться (проверьте ветвления).")]
    [InlineData("""{"id":"s","steps":[{"id":"a","block":"delay","branch":{"*":"b","x":"c"}},{"id":"b","block":"delay","branch":{"*":"a"}},{"id":"c","terminal":true,""" + Guide + """}]}""", null)]
    public void Validator_ReportsEachDefect(string json, string? error)
    {
        // Web defaults give camelCase property names, matching the JSON below.
        var errors = ScenarioValidator.Validate(JsonSerializer.Deserialize<ScenarioDoc>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

        if (error is null) Assert.Empty(errors);
        else Assert.Contains(error, errors);
    }

    [Fact]
    public void Validator_RefusesNullDocument()
    {
        Assert.Equal(new[] { "Сценарий отсутствует (null)." }, ScenarioValidator.Validate(null));
    }

    [Theory]
    [InlineData(BuiltinScenarios.KktPiotReadyId, true)]
    [InlineData("Tspiot-heal", false)]
    public void ById_FindsBuiltinByExactId(string id, bool found)
    {
        // Lookup is exact, so a capitalised id is not found.
        Assert.Equal(found ? id : null, BuiltinScenarios.ById(id)?.Id);
    }

    /// <summary>
    /// Ids are trimmed; unknown, blank and wrong-case ids are dropped and repeats keep their first
    /// position. If nothing known remains, the result falls back to "tspiot-diag".
    /// </summary>
    [Theory]
    [InlineData(null, "tspiot-diag")]
    [InlineData(" ,nope,nope", "tspiot-diag")]
    [InlineData("kkt-poll-atol, tspiot-heal ,tspiot-heal,TSPIOT-DIAG,", "kkt-poll-atol,tspiot-heal")]
    public void ResolveButtonScenarios_KeepsKnownIdsInOrderOrFallsBackToDiag(string? keys, string expected)
    {
        Assert.Equal(expected, string.Join(",", BuiltinScenarios.ResolveButtonScenarios(keys?.Split(',')).Select(s => s.Id)));
    }

    /// <summary>
    /// Vendor and installed software keys match ignoring case. A null on the device side means
    /// unknown and keeps the scenario visible. A known but empty software list hides it, and a
    /// category mismatch hides it.
    /// </summary>
    [Theory]
    [InlineData("atol", null, null, "ATOL", null, null, true)]
    [InlineData("atol", null, null, "poscenter", null, null, false)]
    [InlineData("atol", null, null, null, null, null, true)]
    [InlineData(null, "moysklad", null, null, "1c,MoySklad", null, true)]
    [InlineData(null, "moysklad", null, null, "", null, false)]
    [InlineData(null, "moysklad", null, null, null, null, true)]
    [InlineData(null, null, "shop", null, null, "office", false)]
    public void Applicability_LimitsOnlyWhenBothSidesAreKnown(
        string? vendor, string? software, string? category, string? deviceVendor, string? installed, string? deviceCategory, bool visible)
    {
        var rule = new ScenarioApplicability { KktVendor = vendor, RequiresSoftware = software, Category = category };
        // Null stays null to mean unknown; an empty string becomes a known empty list.
        var keys = installed is null ? null : installed.Split(',', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(visible, rule.Matches(deviceVendor, keys, deviceCategory));
    }

    /// <summary>
    /// The key is trimmed and matched ignoring case. "lmchz" requires "esm" at MinEsmForLmChzV2;
    /// other keys and null have no rules.
    /// </summary>
    [Theory]
    [InlineData(" LMCHZ ", "lmchz", "esm", SoftwareCompat.MinEsmForLmChzV2)]
    [InlineData("myassistant", null, null, null)]
    [InlineData(null, null, null, null)]
    public void RulesFor_FindsTheKeysPrerequisites(string? key, string? ruleKey, string? requires, string? minVersion)
    {
        var rules = SoftwareCompat.RulesFor(key);

        // SingleOrDefault also asserts that at most one rule comes back.
        Assert.Equal(ruleKey, rules.SingleOrDefault()?.SoftwareKey);
        Assert.Equal((requires, minVersion), (rules.SingleOrDefault()?.RequiresSoftware, rules.SingleOrDefault()?.MinRequiredVersion));
    }
}
