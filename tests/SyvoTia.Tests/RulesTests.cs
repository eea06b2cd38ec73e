/*
 * Unit tests for small rule-bearing pieces: family code filtering and normalisation,
 * FamilySnapshot validity and its round trip through web JSON, ProbeScheduleSignal waits,
 * VpnConnectionStateMachine change reporting and status texts, and two settings classes. The
 * settings tests read and write real files under local application data. Each one resets its file
 * first, and later steps depend on what earlier steps in the same test saved.
 */
using System.Text.Json;
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.Config;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Probe;

namespace SyvoTia.Tests;

public class FamilyRulesTests
{
    [Theory]
    [InlineData("abcd-1234", "ABCD-1234", "ABCD1234")]
    [InlineData(" ab cd12 34 ", "ABCD-1234", "ABCD1234")]
    [InlineData("ab-1", "AB1", null)]
    [InlineData("абвг1234", "АБВГ-1234", null)] // a Cyrillic layout: kept while typing, refused as a code
    public void Family_codes_are_filtered_while_typing_and_accepted_only_as_eight_latin_characters(string typed, string filtered, string? code)
    {
        // FilterInput uppercases and drops spaces and extra hyphens; once there are eight
        // characters it shows them as four, hyphen, four. Normalize returns the eight characters
        // without a hyphen only when they are Latin letters or digits, otherwise null. Format
        // turns the canonical form back into the filtered display form.
        Assert.Equal(filtered, FamilyCode.FilterInput(typed));
        Assert.Equal(code, FamilyCode.Normalize(typed));
        if (code is not null) Assert.Equal(filtered, FamilyCode.Format(code));
    }

    [Theory]
    [InlineData(1, "ABCD1234", 2, 5, true)] // root
    [InlineData(0, null, null, null, true)] // classic
    [InlineData(1, "ABCD-1234", 2, 5, false)]
    [InlineData(1, "ABCD1234", 6, 5, false)]
    [InlineData(1, "ABCD1234", -1, null, false)]
    [InlineData(7, null, null, null, false)]
    public void Family_snapshots_are_valid_only_with_a_known_role_a_canonical_code_and_sane_counts(
        int role, string? code, int? total, int? max, bool valid)
    {
        // In these cases a snapshot is valid with a known role (0 or 1), with a code only in
        // canonical hyphen-free form, and with a device total that is not negative and not above
        // the maximum. Role 7 is undefined and fails.
        Assert.Equal(valid, new FamilySnapshot((FamilyRole)role, true, code, total, max).IsValid());
    }

    [Fact]
    public void Family_snapshots_survive_the_caches_web_json()
    {
        // Broken is set so that a non-default optional member is also round-tripped.
        var snapshot = new FamilySnapshot(FamilyRole.Root, true, "ABCD1234", 2, 5, Broken: true);
        // The cache stores the snapshot with the web JSON defaults.
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Assert.Equal(snapshot, JsonSerializer.Deserialize<FamilySnapshot>(JsonSerializer.Serialize(snapshot, web), web));
    }
}

public class ProbeScheduleSignalTests
{
    /// <summary>
    /// Long must not elapse during the test, so any wait that ends did so for another reason. Guard
    /// bounds each await, so a wait that never ends fails the test instead of hanging.
    /// </summary>
    private static readonly TimeSpan Long = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Guard = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task A_wait_ends_on_a_pulse_even_one_that_came_first_on_its_interval_or_on_cancellation()
    {
        // WaitAsync takes the Version the caller last saw. A pulse already counted after that
        // version ends the wait at once, a later pulse ends a pending wait, a short interval ends
        // it on time, and cancellation throws OperationCanceledException.
        var signal = new ProbeScheduleSignal();
        var observed = signal.Version;
        // This pulse raises Version before the wait starts, so waiting on the older value returns
        // immediately.
        signal.Pulse();
        await signal.WaitAsync(Long, observed, default).WaitAsync(Guard);

        var waiting = signal.WaitAsync(Long, signal.Version, default);
        Assert.False(waiting.IsCompleted);
        signal.Pulse();
        await waiting.WaitAsync(Guard);

        await signal.WaitAsync(TimeSpan.FromMilliseconds(20), signal.Version, default).WaitAsync(Guard);

        using var cancellation = new CancellationTokenSource();
        var cancelled = signal.WaitAsync(Long, signal.Version, cancellation.Token);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.WaitAsync(Guard));
    }
}

public class StateMachineTests
{
    [Fact]
    public void Only_a_real_change_is_reported_and_handlers_see_the_new_state()
    {
        // Moving to Disconnected reports nothing, since it is already the current state, and
        // repeating Connecting reports nothing either. The handler reads CurrentState to show it
        // is already updated when the event fires.
        var machine = new VpnConnectionStateMachine();
        var seen = new List<(VpnConnectionState Reported, VpnConnectionState Current)>();
        machine.StatusChanged += (_, status) => seen.Add((status.State, machine.CurrentState));

        machine.TransitionTo(VpnConnectionState.Disconnected);
        machine.TransitionTo(VpnConnectionState.Connecting);
        machine.TransitionTo(VpnConnectionState.Connecting);
        Assert.Equal([(VpnConnectionState.Connecting, VpnConnectionState.Connecting)], seen);
    }

    [Theory]
    [InlineData(VpnConnectionState.Disconnected, "Выключено", true)]
    [InlineData(VpnConnectionState.Connecting, "Подключение…", false)]
    [InlineData(VpnConnectionState.Connected, "Подключено", true)]
    [InlineData(VpnConnectionState.Disconnecting, "Отключение…", false)]
    [InlineData(VpnConnectionState.Error, "Ошибка подключения", true)]
    public void The_action_is_disabled_only_mid_transition(VpnConnectionState state, string text, bool enabled)
    {
        // Connecting and Disconnecting are the only states with the action disabled.
        var status = VpnConnectionStatus.FromState(state);
        Assert.Equal((text, enabled), (status.DisplayText, status.IsActionEnabled));
    }

    [Fact]
    public void An_unknown_state_has_no_status()
    {
        // An undefined enum value throws instead of mapping to some default status.
        Assert.Throws<ArgumentOutOfRangeException>(() => VpnConnectionStatus.FromState((VpnConnectionState)99));
    }
}

/// <summary>Both settings live in files under the (redirected) local application data folder.</summary>
public class SettingsTests
{
    /// <summary>
    /// Both settings classes store their files in a "SyvoTia" folder under local application data;
    /// tests delete or overwrite those files to set the starting state.
    /// </summary>
    private static string SettingsFile(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyvoTia", name);

    [Fact]
    public void First_install_hides_the_given_servers_and_later_starts_keep_the_users_choice()
    {
        var path = SettingsFile("hidden-server-keys.v1.json");
        // With the file deleted, ExistedAtStartup is false and the first-install hidden keys
        // apply. Once the file exists, a new instance reports true and ignores later first-install
        // keys.
        File.Delete(path);
        var first = new ServerVisibilitySettings();
        Assert.False(first.ExistedAtStartup);
        first.InitializeFirstInstallHiddenKeys(["a:1", " ", "b:2"]);
        Assert.True(first.IsHidden("a:1"));

        var second = new ServerVisibilitySettings();
        Assert.True(second.ExistedAtStartup);
        second.InitializeFirstInstallHiddenKeys(["c:3"]);
        Assert.False(second.IsHidden("c:3"));
        // SetHidden persists at once, as a new instance shows. Keys match with case: "A:1" is not
        // hidden. A corrupt file reads as nothing hidden.
        second.SetHidden("a:1", false);
        var third = new ServerVisibilitySettings();
        Assert.Equal((false, true, false), (third.IsHidden("a:1"), third.IsHidden("b:2"), third.IsHidden("A:1")));

        File.WriteAllText(path, "{broken");
        Assert.False(new ServerVisibilitySettings().IsHidden("b:2"));
    }

    [Theory]
    [InlineData(null, true, true)]
    [InlineData("{\"AutoSwitchRegion\":false}", false, true)]
    [InlineData("{\"AutoSwitchRegion\":true,\"ReconnectVpn\":false}", true, false)]
    [InlineData("not json", true, true)]
    public void Recovery_settings_default_to_on_and_keep_what_was_saved(string? stored, bool autoSwitch, bool reconnect)
    {
        var path = SettingsFile("vpn-recovery-settings.v1.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A missing or unparseable file gives both settings true. A saved file keeps its stored
        // values and defaults any absent one to true. SetAutoSwitchRegion persists without
        // changing ReconnectVpn.
        if (stored is null) File.Delete(path);
        else File.WriteAllText(path, stored);
        var settings = new VpnRecoverySettings();
        Assert.Equal((autoSwitch, reconnect), (settings.AutoSwitchRegion, settings.ReconnectVpn));

        settings.SetAutoSwitchRegion(!autoSwitch);
        var reloaded = new VpnRecoverySettings();
        Assert.Equal((!autoSwitch, reconnect), (reloaded.AutoSwitchRegion, reloaded.ReconnectVpn));
    }
}
