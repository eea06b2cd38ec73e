/*
 * Table-driven checks of the startup decisions: whether to relaunch through the elevated task,
 * whether the agent may run on a multi-user terminal server, how the self-test switch is
 * recognised and what the self-test prints, and how an install code is read from the executable's
 * file name. Each test calls one static policy or helper and compares its answer with the expected
 * value.
 */
using Lanterex.Core.Elevation;
using Lanterex.Core.Orchestration;
using Lanterex.Core.Security;
using Lanterex.Core.SystemIntegration;

namespace Lanterex.Core.Tests;

public class StartupTests
{
    /// <summary>
    /// Relaunch happens only when the process is not elevated, the elevated autostart exists and no
    /// recent attempt was made; flipping any one of these gives Continue.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, StartupElevationAction.RelaunchViaElevatedTask)]
    [InlineData(true, true, false, StartupElevationAction.Continue)]
    [InlineData(false, false, false, StartupElevationAction.Continue)]
    [InlineData(false, true, true, StartupElevationAction.Continue)]
    public void ElevationDecision(bool elevated, bool taskCreated, bool attemptedRecently, StartupElevationAction expected) =>
        Assert.Equal(expected, StartupElevationPolicy.Decide(
            currentIsElevated: elevated, elevatedAutostartCreated: taskCreated, alreadyAttemptedRecently: attemptedRecently));

    /// <summary>
    /// Only the multi-user terminal server without elevation is refused; a normal session may
    /// always run.
    /// </summary>
    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void TerminalServerDecision(bool multiUserTs, bool elevated, bool mayRun) =>
        Assert.Equal(mayRun, TerminalServerAgentPolicy.AgentMayRun(multiUserTs, elevated));

    /// <summary>
    /// The first argument is the program path and is not checked for the switch, so "--selftest"
    /// alone is false. Any of the --, / and - prefixes is accepted, with any letter case and an
    /// optional hyphen inside. A bare word or a different switch is not accepted.
    /// </summary>
    [Theory]
    [InlineData(true, "Lanterex.exe", "--selftest")]
    [InlineData(true, "Lanterex.exe", "/SelfTest")]
    [InlineData(true, "Lanterex.exe", "-self-test")]
    [InlineData(false, "--selftest")]
    [InlineData(false, "Lanterex.exe", "selftest")]
    [InlineData(false, "Lanterex.exe", "--debug")]
    public void SelfTestKey(bool requested, params string[] args) =>
        Assert.Equal(requested, SelfTest.IsRequested(args));

    [Theory]
    [InlineData(true, 0, "OK      Настройки")]
    [InlineData(false, 1, "ОШИБКА  Настройки: Файл настроек не найден")]
    public void SelfTestRun(bool shippedFolder, int exitCode, string line)
    {
        // The test's own output folder holds the shipped settings and gives exit code 0. A fresh
        // empty temp folder reports the missing settings file and gives exit code 1.
        var dir = shippedFolder ? AppContext.BaseDirectory : Directory.CreateTempSubdirectory("lanterex-core-").FullName;
        var output = new StringWriter();

        Assert.Equal(exitCode, SelfTest.Run(dir, output));
        Assert.Contains(line, output.ToString());
        // The built-in scenarios check passes even in the empty temp folder.
        Assert.Contains("OK      Встроенные сценарии", output.ToString());
        // Only the temp folder is deleted; the shipped folder is the test output directory.
        if (!shippedFolder) Directory.Delete(dir, recursive: true);
    }

    [Theory]
    [InlineData("/home/k/Downloads/lanterex_x9y8z7 (1).exe", "x9y8z7")]
    [InlineData("/opt/Lanterex/Lanterex.exe", null)]
    [InlineData(null, null)]
    public void InstallCodeFromFileName(string? processPath, string? code)
    {
        Assert.Equal(code, InstallCodeSource.FromFileName(processPath));
        var note = InstallCodeSource.NotCarriedNote(processPath);
        if (code is null) Assert.Equal("", note);
        else Assert.Contains($"({code}) не применён", note);
    }
}
