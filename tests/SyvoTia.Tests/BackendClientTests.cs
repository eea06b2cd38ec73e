/*
 * Drives BackendClient, and the payment, promo, registration and family clients built on it,
 * against the in-process BackendStub. Each test changes the stub's state, such as granted days, an
 * e-mail, trial days or the server list, and reads the effect back through BootstrapAsync, so
 * bootstrap is the common point of observation. DeadBase addresses stand for an unreachable
 * primary or fallback route: with one dead the other is used, and with both dead the calls report
 * network failure.
 */
using SyvoTia.Stubs;
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.Config;
using SyvoTia.Windows.Domain;
using static SyvoTia.Tests.TestSupport;

namespace SyvoTia.Tests;

public class BackendClientTests
{
    /// <summary>
    /// Expiry dates are compared with the UTC calendar date plus the granted days.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    [Fact]
    public async Task Bootstrap_gives_an_unpaid_device_no_access_and_a_granted_one_its_connection()
    {
        using var stub = StubWithServers();
        // Before any grant the device gets NoAccess and no identity, but it still receives the
        // server list, renewal options and a Classic family snapshot. After a 30-day grant the
        // same client gets Ready, an identity and an expiry 30 days out.
        var client = Client(stub, "device-1");

        var denied = await client.BootstrapAsync(default);
        Assert.Equal(BootstrapState.NoAccess, denied.State);
        Assert.Null(denied.XrayUuid);
        // Server keys are host:port in the order the stub lists them. The first server uses the
        // Reality transport; the second uses ShadowTls and carries a city.
        Assert.Equal(["127.0.0.1:8443", "127.0.0.1:9443"], denied.Servers!.Select(server => server.Key));
        var reality = Assert.IsType<RealityTransport>(denied.Servers![0].Transport);
        Assert.Equal(("pk", "ab12", "www.example.com", "xtls-rprx-vision", "chrome"),
            (reality.PublicKey, reality.ShortId, reality.ServerName, reality.Flow, reality.Fingerprint));
        var shadowTls = Assert.IsType<ShadowTlsTransport>(denied.Servers[1].Transport);
        Assert.Equal(("secret", "www.example.org", "Амстердам"), (shadowTls.Password, shadowTls.Handshake, denied.Servers[1].City));
        // Renewal options come through in the order 12, 3, 1 months.
        Assert.Equal([12, 3, 1], denied.RenewalOptions!.Select(option => option.Months));
        Assert.Equal(new FamilySnapshot(FamilyRole.Classic, false), denied.Family);
        // The request names the device, its descriptor and the stamped build.
        Assert.Equal("device-1", (string?)stub.LastRequest!["device_id"]);
        Assert.Equal(WindowsDeviceMetadataProvider.Create().GetDeviceType(), (string?)stub.LastRequest["device_type"]);
        Assert.Equal("2.4(37)", (string?)stub.LastRequest["build"]);

        stub.Grant("device-1", 30);
        var ready = await client.BootstrapAsync(default);
        Assert.Equal(BootstrapState.Ready, ready.State);
        Assert.False(string.IsNullOrWhiteSpace(ready.XrayUuid));
        Assert.Equal(Today.AddDays(30), ready.ExpiresAt);
        Assert.True(ready.Family!.Available);
    }

    [Fact]
    public async Task Bootstrap_carries_the_landing_telegram_and_update_links_and_the_build_status()
    {
        using var stub = StubWithServers();
        (stub.LandingUrl, stub.TelegramChannelUrl, stub.WindowsUrl) = ("https://example.com/", "https://t.me/syvotia", "https://example.com/win.exe");
        (stub.WindowsLatestBuild, stub.BuildStatus) = (41, "expired");

        var result = await Client(stub, "device-6").BootstrapAsync(default);

        Assert.Equal(("https://example.com/", "https://t.me/syvotia", "https://example.com/win.exe", 41, WindowsBuildStatus.Expired),
            (result.LandingUri?.AbsoluteUri, result.TelegramChannelUri?.AbsoluteUri, result.WindowsDownloadUri?.AbsoluteUri,
                result.WindowsLatestBuildNumber, result.BuildStatus));
    }

    [Fact]
    public async Task Requests_take_the_fallback_route_when_the_primary_fails_and_bootstrap_reports_why_it_has_no_answer()
    {
        using var stub = StubWithServers();
        // With a dead primary, PostAsync still succeeds through the fallback and reports
        // UsedPrimaryRoute false; with both routes live, the primary is used.
        var viaFallback = Client(stub, "device-2", primary: DeadBase());

        var response = await viaFallback.PostAsync(BackendClient.AuthPath, new BackendClient.BackendRequest(), default);
        Assert.True(response.IsSuccessfulHttpResponse);
        Assert.False(response.UsedPrimaryRoute);
        Assert.True((await Client(stub, "device-2").PostAsync(BackendClient.AuthPath, new BackendClient.BackendRequest(), default)).UsedPrimaryRoute);
        Assert.Equal(BootstrapState.NoAccess, (await viaFallback.BootstrapAsync(default)).State);

        // Bootstrap outcomes differ by cause: both routes dead gives NetworkError, and an
        // unavailable device identity gives LocalConfigurationError.
        Assert.Equal(BootstrapState.NetworkError, (await Client(stub, "device-2", DeadBase(), DeadBase()).BootstrapAsync(default)).State);
        var anonymous = new BackendClient(new DeviceIdentityProvider.Result.Unavailable(), primaryBase: stub.BaseUri, fallbackBase: stub.BaseUri);
        Assert.Equal(BootstrapState.LocalConfigurationError, (await anonymous.BootstrapAsync(default)).State);
        // An unrecognised transport name in the first server makes bootstrap report ProtocolError
        // for the whole answer.
        stub.Servers[0]!["transport"] = "wireguard";
        Assert.Equal(BootstrapState.ProtocolError, (await viaFallback.BootstrapAsync(default)).State);
    }

    [WindowsFact]
    public async Task The_last_answer_is_kept_for_an_offline_start()
    {
        using var stub = StubWithServers();
        stub.Grant("device-3", 5);
        // One cache instance is shared by both clients. The live bootstrap stores its Ready answer
        // there. The offline client reports NetworkError, yet LoadCached returns that stored
        // answer with identity, server keys and family unchanged.
        var cache = new WindowsAuthOperationalCache();
        var live = await new BackendClient(new DeviceIdentityProvider.Result.Available("device-3"), cache,
            primaryBase: stub.BaseUri, fallbackBase: stub.BaseUri).BootstrapAsync(default);
        var offline = new BackendClient(new DeviceIdentityProvider.Result.Available("device-3"), cache,
            primaryBase: DeadBase(), fallbackBase: DeadBase());

        Assert.Equal(BootstrapState.NetworkError, (await offline.BootstrapAsync(default)).State);
        var cached = offline.LoadCached();
        Assert.Equal(BootstrapState.Ready, cached!.State);
        Assert.Equal(live.XrayUuid, cached.XrayUuid);
        Assert.Equal(live.Servers!.Select(server => server.Key), cached.Servers!.Select(server => server.Key));
        Assert.Equal(live.Family, cached.Family);
    }

    [Fact]
    public async Task Payment_returns_the_confirmation_page_and_grants_nothing_by_itself()
    {
        using var stub = StubWithServers();
        var client = Client(stub, "device-4");
        var payment = new PaymentClient(client);

        // BeginAsync fails while the device has no e-mail.
        Assert.IsType<PaymentResult.Failed>(await payment.BeginAsync(1, default)); // no e-mail yet
        stub.Device("device-4").Email = "buyer@example.com";
        // Once an e-mail is set, the result is a URI under the stub's "pay/" path, and the request
        // carries the chosen months.
        var started = Assert.IsType<PaymentResult.ConfirmationUri>(await payment.BeginAsync(3, default));
        Assert.StartsWith(new Uri(stub.BaseUri, "pay/").AbsoluteUri, started.Value.AbsoluteUri);
        Assert.Equal(3, (int?)stub.LastRequest!["months"]);
        // The window opens the page in the browser; the stand-in goes on serving after that GET.
        using (var browser = new HttpClient { Timeout = TimeSpan.FromSeconds(10) }) await browser.GetAsync(started.Value);
        // Opening the page does not grant access; bootstrap still reports NoAccess.
        Assert.Equal(BootstrapState.NoAccess, (await client.BootstrapAsync(default)).State);
    }

    [Fact]
    public async Task Promo_codes_map_to_applied_days_or_the_backends_error_code()
    {
        using var stub = StubWithServers();
        // The friend device's MyRefId serves as the promo code.
        var friendCode = (await Client(stub, "friend").BootstrapAsync(default)).MyRefId!;
        var client = Client(stub, "device-5");
        var promo = new PromoClient(client);

        // Without active access, the backend's error code comes back as KnownFailure. After a
        // 10-day grant the promo adds PromoDays, records RefIdUsed and moves expiry to 10 +
        // PromoDays days after today.
        Assert.Equal(new PromoSubmitResult.KnownFailure("no_active_access"), await promo.ApplyAsync(friendCode, default));
        stub.Grant("device-5", 10);
        Assert.Equal(new PromoSubmitResult.Applied(BackendStub.PromoDays), await promo.ApplyAsync(friendCode, default));
        var after = await client.BootstrapAsync(default);
        Assert.Equal(friendCode, after.RefIdUsed);
        Assert.Equal(Today.AddDays(10 + BackendStub.PromoDays), after.ExpiresAt);
    }

    [Fact]
    public async Task Registration_grants_a_trial_only_where_the_backend_offers_one()
    {
        using var stub = StubWithServers();
        var friendCode = (await Client(stub, "friend").BootstrapAsync(default)).MyRefId!;
        var client = Client(stub, "device-6");
        var registration = new EmailRegistrationClient(client);

        // Registration fails with "trial_unavailable" until stub.TrialDays is set. With 3 days and
        // the friend's code, the result carries the trial days, the referral status "applied" and
        // the promo days, and the device becomes Ready with that e-mail. Unreachable routes give
        // Failed rather than a known failure.
        Assert.Equal(new EmailRegistrationResult.KnownFailure("trial_unavailable"), await registration.RegisterAsync("new@example.com", null, default));
        stub.TrialDays = 3;
        Assert.Equal(new EmailRegistrationResult.TrialGranted(3, "applied", BackendStub.PromoDays),
            await registration.RegisterAsync("new@example.com", friendCode, default));
        var after = await client.BootstrapAsync(default);
        Assert.Equal((BootstrapState.Ready, "new@example.com"), (after.State, after.Email));
        Assert.IsType<EmailRegistrationResult.Failed>(
            await new EmailRegistrationClient(Client(stub, "device-6", DeadBase(), DeadBase())).RegisterAsync("new@example.com", null, default));
    }

    [Fact]
    public async Task Family_mutations_enable_join_and_leave_and_carry_rejections()
    {
        using var stub = StubWithServers();
        stub.Grant("root", 30);
        var rootClient = Client(stub, "root");
        var childClient = Client(stub, "child");
        var child = new FamilyClient(childClient);

        // Enabling makes the root a Root of a one-device family capped at MaxFamilyDevices, and
        // the snapshot passes IsValid.
        Assert.Equal(new FamilyMutationResult.Success(), await new FamilyClient(rootClient).MutateAsync(FamilyMutation.Enable, null, default));
        var family = (await rootClient.BootstrapAsync(default)).Family!;
        Assert.Equal((FamilyRole.Root, 1, BackendStub.MaxFamilyDevices), (family.Role, family.TotalDevices, family.MaxDevices));
        Assert.True(family.IsValid());

        // A wrong code comes back as Rejected with the backend's error code.
        Assert.Equal(new FamilyMutationResult.Rejected("family_code_invalid"), await child.MutateAsync(FamilyMutation.Join, "AAAA0000", default));
        // The root's FamilyRefId is shown in display form and normalised back to its canonical
        // form, as typed input would be.
        var typed = FamilyCode.Normalize(FamilyCode.Format(family.FamilyRefId!));
        Assert.Equal(new FamilyMutationResult.Success(), await child.MutateAsync(FamilyMutation.Join, typed, default));
        var joined = await childClient.BootstrapAsync(default);
        Assert.Equal((BootstrapState.Ready, FamilyRole.Child), (joined.State, joined.Family!.Role));

        // The child was never granted access itself, so after leaving it falls back to NoAccess.
        // With dead routes, leaving reports NetworkError.
        Assert.Equal(new FamilyMutationResult.Success(), await child.MutateAsync(FamilyMutation.Leave, null, default));
        Assert.Equal(BootstrapState.NoAccess, (await childClient.BootstrapAsync(default)).State);
        Assert.IsType<FamilyMutationResult.NetworkError>(
            await new FamilyClient(Client(stub, "child", DeadBase(), DeadBase())).MutateAsync(FamilyMutation.Leave, null, default));
    }
}
