/*
 * Tests ScenarioEngine with one registered block, "probe", whose behaviour comes entirely from
 * each step's params, so each test shapes a scenario out of Step calls and then checks what ran.
 * The block records every executed step id in _ran and a copy of its params in _params, and it
 * returns those params as the step's facts. It can also cancel the shared token source in the
 * middle of a step. RunAsync wraps the steps in a scenario document and a run context: attempt 2,
 * a "shop" param of 7, and a target loader that counts its calls. The tests cover When conditions,
 * $ references, branching, terminal steps, cancellation and broken scenarios.
 */
using Lanterex.Contracts;
using Lanterex.Contracts.Scenarios;
using Lanterex.Core.Scenarios;

namespace Lanterex.Core.Tests;

public class ScenarioEngineTests
{
    /// <summary>
    /// Ids of the steps whose block actually ran, in run order; tests join them with commas to
    /// compare the path taken.
    /// </summary>
    private readonly List<string> _ran = [];
    /// <summary>
    /// One copy per executed step of the params it received, so _params[1] belongs to the second
    /// step that ran.
    /// </summary>
    private readonly List<Dictionary<string, string>> _params = [];
    /// <summary>
    /// Shared by the block and RunAsync, so a cancel issued inside a step cancels the token the
    /// engine itself was given.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Counts calls to LoadTargets, which lets a test check that targets are fetched once even when
    /// several $target references appear.
    /// </summary>
    private int _targetLoads;

    /// <summary>
    /// Block "probe": facts are its params; its signal and outcome come from the params "signal" and
    /// "outcome"; "cancel" cancels the run while the step works.
    /// </summary>
    private ScenarioEngine Engine() => new(new Dictionary<string, ScenarioBlock>
    {
        ["probe"] = (call, ct) =>
        {
            _ran.Add(call.Step.Id);
            // Copied into a new dictionary, so the recorded snapshot does not depend on the call
            // object after the step returns.
            _params.Add(new Dictionary<string, string>(call.Params));
            if (call.Param("cancel") == "true")
            {
                // Cancels the run's own token and then throws, so the engine sees cancellation
                // raised during a step rather than a normal result.
                _cts.Cancel();
                ct.ThrowIfCancellationRequested();
            }
            // Outcome defaults to Success when "outcome" is missing or empty; Enum.Parse throws on
            // any other name that is not an OperationOutcome member. An empty "signal" becomes
            // null, meaning the step sends no signal.
            return Task.FromResult(new BlockResult
            {
                Outcome = Enum.Parse<OperationOutcome>(call.Param("outcome") is { Length: > 0 } o ? o : "Success"),
                Message = "done " + call.Step.Id,
                Signal = call.Param("signal") is { Length: > 0 } s ? s : null,
                Facts = new Dictionary<string, string>(call.Params),
            });
        },
    });

    /// <summary>
    /// Binds the step to the probe block; when two pairs share a key, the later value overwrites
    /// the earlier one.
    /// </summary>
    private static ScenarioStep Step(string id, params (string Key, string Value)[] pars)
    {
        var step = new ScenarioStep { Id = id, Block = "probe" };
        foreach (var (k, v) in pars) step.Params[k] = v;
        return step;
    }

    private Task<CommandResult> RunAsync(params ScenarioStep[] steps) =>
        Engine().RunAsync(new ScenarioDoc { Id = "t", Steps = steps.ToList() }, new ScenarioRun
        {
            Attempt = 2,
            Params = new Dictionary<string, string> { ["shop"] = "7" },
            LoadTargets = _ =>
            {
                _targetLoads++;
                return Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string> { ["esm"] = "1.6.3.2" });
            },
        }, _cts.Token);

    [Theory]
    [InlineData("a.x", true)]
    [InlineData("!a.x", false)]
    [InlineData("a.y", false)]
    [InlineData("a.n", false)]
    [InlineData("a.missing", false)]
    [InlineData("a.y || a.x", true)]
    [InlineData("a.x && a.y", false)]
    [InlineData("  ", true)]
    public async Task WhenReadsTheFactsOfEarlierSteps(string when, bool runs)
    {
        // Step a publishes facts x=true, y=false and n=0; c can only run if its When holds. In
        // these cases "false", "0" and a missing fact all count as false, "!" negates, "||" and
        // "&&" combine, and a blank condition runs. A skipped c still appears as the last entry of
        // result.Steps, with outcome Skipped.
        var b = Step("b", ("x", "true"));
        b.Branch = new() { ["*"] = "c" };
        var c = Step("c");
        c.When = when;

        var result = await RunAsync(Step("a", ("x", "true"), ("y", "false"), ("n", "0")), b, c);

        Assert.Equal(runs, _ran.Contains("c"));
        Assert.Equal(runs ? OperationOutcome.Success : OperationOutcome.Skipped, result.Steps[^1].Outcome);
    }

    [Fact]
    public async Task ReferencesTakeTheRunsContext()
    {
        // $target.esm is read from LoadTargets, $attempt from Attempt, $shop from the run Params,
        // and $a.x from step a's facts. An unknown target key or unknown name resolves to "", and
        // a value without $ passes through unchanged.
        await RunAsync(Step("a", ("x", "true")),
            Step("b", ("t", "$target.esm"), ("t2", "$target.lmchz"), ("n", "$attempt"), ("p", "$shop"), ("f", "$a.x"), ("u", "$nope"), ("lit", "plain")));

        Assert.Equal(new Dictionary<string, string>
        {
            ["t"] = "1.6.3.2", ["t2"] = "", ["n"] = "2", ["p"] = "7", ["f"] = "true", ["u"] = "", ["lit"] = "plain",
        }, _params[1]);
        // Two $target references, yet the loader ran only once.
        Assert.Equal(1, _targetLoads);
    }

    [Theory]
    [InlineData("go", "a,c")]
    [InlineData("other", "a,d")]
    [InlineData("", "a,d")]
    [InlineData(null, "a,b,c")]
    public async Task BranchFollowsTheSignalThenTheStar(string? signal, string path)
    {
        // An empty signal param becomes a null signal. With a branch map, "go" jumps to c and
        // anything else, including no signal, takes "*" to d. In the null case there is no map, so
        // the run goes on in order and stops at c because c is terminal.
        var a = Step("a", ("signal", signal ?? ""));
        if (signal is not null) a.Branch = new() { ["go"] = "c", ["*"] = "d" };
        var c = Step("c");
        c.Terminal = true;
        var d = Step("d");
        d.Terminal = true;

        await RunAsync(a, Step("b"), c, d);

        Assert.Equal(path, string.Join(",", _ran));
    }

    [Theory]
    [InlineData("NeedsData", true, OperationOutcome.NeedsData, "done b", "a,b")]
    [InlineData("Failed", false, OperationOutcome.Success, "done c", "a,b,c")]
    public async Task TerminalStepEndsTheRunWithItsOutcome(string outcome, bool terminal, OperationOutcome expected, string summary, string path)
    {
        // Case 1: b is terminal with NeedsData, so the run stops after b, with b's outcome and
        // message. Case 2: a and b fail but neither is terminal, so c still runs, and the run
        // reports Success with c's message.
        var b = Step("b", ("outcome", outcome));
        b.Terminal = terminal;

        var result = await RunAsync(Step("a", ("outcome", "Failed")), b, Step("c"));

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(summary, result.Summary);
        Assert.Equal(path, string.Join(",", _ran));
    }

    [Fact]
    public async Task CancellationStopsTheRun()
    {
        // b cancels while it runs, so c never executes. The run fails with the cancellation
        // summary, and the final entry of result.Steps is marked Skipped.
        var result = await RunAsync(Step("a"), Step("b", ("cancel", "true")), Step("c"));

        Assert.Equal("a,b", string.Join(",", _ran));
        Assert.Equal(OperationOutcome.Failed, result.Outcome);
        Assert.Equal("Починка отменена.", result.Summary);
        Assert.Equal(OperationOutcome.Skipped, result.Steps[^1].Outcome);
    }

    [Theory]
    [InlineData("teleport", "Блок «teleport» этой версией агента не выполняется.", "a")]
    [InlineData("probe", "Сценарий ведёт на несуществующий шаг.", "a,b")]
    public async Task BrokenScenarioFails(string block, string summary, string path)
    {
        // An unknown block name fails before b runs, so only a appears in the path. A "*" branch
        // to the missing id "zz" fails only after b has run.
        var b = Step("b");
        b.Block = block;
        if (block == "probe") b.Branch = new() { ["*"] = "zz" };

        var result = await RunAsync(Step("a"), b);

        Assert.Equal(OperationOutcome.Failed, result.Outcome);
        Assert.Equal(summary, result.Summary);
        Assert.Equal(path, string.Join(",", _ran));
    }
}
