/*
 * Checks that ConfigManager loads its JSON settings and that broken files fail with an
 * InvalidDataException whose message names the problem. The settings come from the shipped file
 * and from temporary files written per test. It also checks that the logging level in those
 * settings decides whether AppLogger writes debug lines to its log file. Each test instance gets
 * its own temporary directory, created with the field and deleted with its contents in Dispose, so
 * tests never share files.
 */
using Lanterex.Contracts.Scenarios;
using Lanterex.Core.Config;
using Lanterex.Core.Logging;

namespace Lanterex.Core.Tests;

public class ConfigAndLoggingTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("lanterex-core-");

    public void Dispose() => _dir.Delete(recursive: true);

    /// <summary>
    /// Writes the text as appsettings.json in this test's directory and returns the path; a second
    /// call in the same test overwrites the first file.
    /// </summary>
    private string WriteSettings(string json)
    {
        var path = Path.Combine(_dir.FullName, "appsettings.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void ShippedSettingsFileLoadsFromConfigBesideTheProgram()
    {
        // App reads <baseDir>/config/appsettings.json; Core's build puts the shipped file there.
        var config = new ConfigManager(Path.Combine(AppContext.BaseDirectory, "config", "appsettings.json")).Load();

        Assert.Equal("Information", config.Logging.Level);
        Assert.False(config.App.DryRun);
        Assert.Equal("http://127.0.0.1:5080/", config.Hub.BaseUrl);
        // Every scenario the shipped button list names exists: an unknown id would silently drop out.
        Assert.Equal(config.App.ButtonScenarios, BuiltinScenarios.ResolveButtonScenarios(config.App.ButtonScenarios).Select(s => s.Id));
    }

    /// <summary>
    /// The first case mixes key casing, a comment and a trailing comma, so the loader must accept
    /// all three. The second sets Logging to null and expects the defaults: Information and no dry
    /// run.
    /// </summary>
    [Theory]
    [InlineData("{ // настройки\n \"logging\": { \"level\": \"warning\" }, \"APP\": { \"dryrun\": true }, }", "warning", true)]
    [InlineData("{ \"Logging\": null }", "Information", false)]
    public void GoodSettingsBindIgnoringCase(string json, string level, bool dryRun)
    {
        var config = new ConfigManager(WriteSettings(json)).Load();

        Assert.Equal(level, config.Logging.Level);
        Assert.Equal(dryRun, config.App.DryRun);
    }

    /// <summary>
    /// Cases cover a missing file, JSON cut off mid-value, a document that is the literal null, and
    /// a level that is not a known name. The numeric string "1" is refused as well, so a level is
    /// not read as an enum number.
    /// </summary>
    [Theory]
    [InlineData(null, "не найден")]
    [InlineData("{ \"Logging\": { \"Level\": ", "повреждён (строка 1")]
    [InlineData("null", "пуст")]
    [InlineData("{ \"Logging\": { \"Level\": \"Loud\" } }", "неизвестный уровень «Loud»")]
    [InlineData("{ \"Logging\": { \"Level\": \"1\" } }", "неизвестный уровень")]
    public void BrokenSettingsThrowReadableMessage(string? json, string fragment)
    {
        // A null json writes nothing, so the path names a file that does not exist.
        var path = json is null ? Path.Combine(_dir.FullName, "absent.json") : WriteSettings(json);

        var ex = Assert.Throws<InvalidDataException>(() => new ConfigManager(path).Load());

        Assert.Contains(fragment, ex.Message);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void DebugKeyLevelReachesTheLogFile(bool debugKey, bool debugWritten)
    {
        var config = new ConfigManager(WriteSettings("{ \"Logging\": { \"Level\": \"Information\" } }")).Load();
        // What App.OnStartup does for --debug before AppLogger.Create.
        if (debugKey) config.Logging.Level = "Debug";

        // The directory passed here is the log root: the test expects exactly one lanterex-*.log
        // file in its logs subfolder.
        var logger = AppLogger.Create(config.Logging, _dir.FullName);
        logger.Debug("debug-probe");
        logger.Information("info-probe");
        ((IDisposable)logger).Dispose();

        var file = Assert.Single(Directory.GetFiles(Path.Combine(_dir.FullName, "logs"), "lanterex-*.log"));
        // At the Information level the debug probe must be filtered out; the information probe is
        // written either way.
        Assert.Equal(debugWritten, File.ReadAllText(file).Contains("[DBG] debug-probe"));
    }

    /// <summary>
    /// An unknown level name makes Create throw ArgumentException instead of falling back to a
    /// default.
    /// </summary>
    [Fact]
    public void LoggerRefusesUnknownLevel() =>
        Assert.Throws<ArgumentException>(() => AppLogger.Create(new LoggingSettings { Level = "Chatty" }, _dir.FullName));
}
