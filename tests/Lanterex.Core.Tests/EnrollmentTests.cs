using Lanterex.Core.Config;
using Lanterex.Core.Security;
using Lanterex.HubStub;

namespace Lanterex.Core.Tests;

public class EnrollmentTests : IDisposable
{
    private readonly HubStubServer _hub = new();
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("lanterex-key-");

    public EnrollmentTests() => _hub.Start();

    public void Dispose()
    {
        _hub.Dispose();
        _dir.Delete(recursive: true);
    }

    /// <summary>
    /// Uses the test's hub unless hubUrl is given, with a silent logger and the key store in the
    /// temporary directory, so two agents in one test share the same key.
    /// </summary>
    private AgentEnrollment Agent(string? packageCode = null, string? hubUrl = null) =>
        new(new AppConfig { Hub = { BaseUrl = hubUrl ?? _hub.BaseUri.ToString() } },
            Serilog.Core.Logger.None, packageCode, new DeviceKeyStore(_dir.FullName));

    /// <summary>
    /// Polls every 20 ms for up to 15 seconds. The view is read again before it is returned, so it
    /// can be later than the one that passed. On timeout the message shows the last view.
    /// </summary>
    private static AgentEnrollmentView WaitFor(Func<AgentEnrollmentView> view, Func<AgentEnrollmentView, bool> done)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline; Thread.Sleep(20))
        {
            if (done(view())) return view();
        }
        throw new TimeoutException("The view did not reach the expected state: " + view());
    }

    [Fact]
    public void SubmittedCodeReachesTheHubAndItsAnswerShowsInTheView()
    {
        _hub.AddCode("AB12-CD34");
        string fingerprint;
        // The first agent is disposed before the approval, so the restarted agent shows that state
        // survives in the key directory and hub, not in memory.
        using (var agent = Agent())
        {
            // The two functions AppHost hands DetailsWindow.
            Func<AgentEnrollmentView> view = agent.View;
            Func<string, string?> submit = agent.Submit;
            fingerprint = WaitFor(view, v => v.Fingerprint.Length > 0).Fingerprint;

            // The surrounding spaces are trimmed before the code is checked and sent.
            Assert.Null(submit(" AB12-CD34 "));
            var shown = WaitFor(view, v => !v.Sending);

            Assert.Null(shown.CodeProblem);
            Assert.Equal((AgentEnrollment.PendingState, 1), (shown.State, shown.Number));
            Assert.Equal("Ключ кассы ждёт одобрения администратора", AgentEnrollmentText.Title(shown));
            Assert.StartsWith("Заявка № 1 у администратора.", AgentEnrollmentText.Hint(shown));
            // ShortId stays 0 while the request is only pending.
            Assert.Equal(0, agent.ShortId);
        }

        // The next start keeps the key and asks again about the pending request, which the
        // administrator has approved meanwhile.
        _hub.Approve(fingerprint);
        using var restarted = Agent();
        var approved = WaitFor(restarted.View, v => v.State == AgentEnrollment.ApprovedState);

        Assert.Equal(fingerprint, approved.Fingerprint);
        Assert.Equal(1, restarted.ShortId);
        Assert.False(AgentEnrollmentText.StripVisible(approved));
    }

    [Fact]
    public void PackageCodeIsSentAtStart()
    {
        _hub.AddCode("pkg-7788");
        using var agent = Agent(packageCode: "pkg-7788");

        // A package code given at construction is sent without any Submit call and counts as
        // attempt 1.
        Assert.Equal(AgentEnrollment.PendingState, WaitFor(agent.View, v => v.Attempt == 1 && !v.Sending).State);
    }

    /// <summary>
    /// Each case is refused before anything is sent: a blank code, non-Latin letters, an empty hub
    /// address and an unreadable key file. Attempt stays 0 in all of them.
    /// </summary>
    [Theory]
    [InlineData("   ", "", "Введите код от администратора.")]
    [InlineData("код-1234", "", "Код — это латинские буквы")]
    [InlineData("AB12-CD34", "no hub", "Адрес сервера не задан")]
    [InlineData("AB12-CD34", "bad key", "Ключ кассы ещё не готов.")]
    public void CodeRejectedAtOnce(string code, string setup, string problem)
    {
        if (setup == "bad key")
        {
            // A key file that is not valid JSON leaves the agent without a key, so it reports
            // KeyProblem instead of a fingerprint.
            File.WriteAllText(Path.Combine(_dir.FullName, "device-key.json"), "{ not json");
        }
        using var agent = Agent(hubUrl: setup == "no hub" ? "" : null);
        var view = WaitFor(agent.View, v => v.Fingerprint.Length > 0 || v.KeyProblem is not null);

        Assert.StartsWith(problem, agent.Submit(code));
        Assert.Equal(0, agent.View().Attempt);
        if (setup == "bad key") Assert.Equal("Ключ кассы не создан", AgentEnrollmentText.Title(view));
    }

    /// <summary>
    /// The cases are an unknown code, a hub set to refuse with "quota", and a hub that nobody
    /// listens on. Submit returns null in each, and the problem appears only in the view after
    /// sending.
    /// </summary>
    [Theory]
    [InlineData(false, null, "такого кода нет или он уже использован")]
    [InlineData(true, "quota", "Refused by the hub.")]
    [InlineData(true, "hub down", "сервер недоступен")]
    public void HubRefusalShowsInTheView(bool codeKnown, string? refusal, string problem)
    {
        if (codeKnown) _hub.AddCode("AB12-CD34");
        if (refusal is not null and not "hub down") _hub.SetRefusal(refusal);
        // A hub that is not started: nothing listens on its port.
        using var down = new HubStubServer();
        using var agent = Agent(hubUrl: refusal == "hub down" ? down.BaseUri.ToString() : null);
        WaitFor(agent.View, v => v.Fingerprint.Length > 0);

        Assert.Null(agent.Submit("AB12-CD34"));
        var view = WaitFor(agent.View, v => !v.Sending);

        Assert.StartsWith(problem, view.CodeProblem);
    }

    /// <summary>
    /// No code is registered, so both submits are refused the same way. The views still differ
    /// because Attempt counts up.
    /// </summary>
    [Fact]
    public void SameRefusalAgainIsANewView()
    {
        using var agent = Agent();
        WaitFor(agent.View, v => v.Fingerprint.Length > 0);
        agent.Submit("AB12-CD34");
        var refused = WaitFor(agent.View, v => v.Attempt == 1 && !v.Sending);
        agent.Submit("AB12-CD34");
        var again = WaitFor(agent.View, v => v.Attempt == 2 && !v.Sending);

        Assert.Equal(refused.CodeProblem, again.CodeProblem);
        Assert.NotEqual(refused, again);
    }

    [Theory]
    [InlineData("", "Ключ кассы не подключён к серверу", true, "не подключена (нужен код администратора)")]
    [InlineData(AgentEnrollment.ApprovedState, "Ключ кассы одобрен", false, "подключена")]
    public void StripTexts(string state, string title, bool visible, string link)
    {
        // Only the state differs between the two cases.
        var view = new AgentEnrollmentView("ab", null, false, 1, state, null, 3, null);

        Assert.Equal(title, AgentEnrollmentText.Title(view));
        Assert.Equal(visible, AgentEnrollmentText.StripVisible(view));
        // The wallpaper's «Связь с сервером» line.
        Assert.Equal(link, AgentEnrollmentText.LinkStatus(view));
    }

    /// <summary>
    /// The fingerprint is grouped in fours, with a shorter last group. CheckPart is the last eight
    /// characters grouped the same way, or the whole text when it is shorter: abc12 gives "abc1 2".
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef",
        "0123 4567 89ab cdef 0123 4567 89ab cdef 0123 4567 89ab cdef 0123 4567 89ab cdef", "89ab cdef")]
    [InlineData("abc12", "abc1 2", "abc1 2")]
    public void FingerprintFormat(string fingerprint, string formatted, string checkPart)
    {
        Assert.Equal(formatted, AgentEnrollmentText.FormatFingerprint(fingerprint));
        Assert.Equal(checkPart, AgentEnrollmentText.CheckPart(fingerprint));
    }
}
