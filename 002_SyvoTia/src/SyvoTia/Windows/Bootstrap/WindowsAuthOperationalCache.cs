/*
 * Keeps a short-lived, validated snapshot of a bootstrap result in a per-user file under local
 * application data, encrypted with Windows DPAPI. Save converts the result into private records
 * through TryCreate, serializes them as web-style JSON, protects the bytes and replaces the file
 * by way of a temporary file and an overwriting move. Load does the reverse: it reads and
 * unprotects the file, deserializes it, and lets TryRestore check age, schema, state consistency,
 * links, amounts and servers before building a fresh result. Content that is empty, undecryptable,
 * not JSON or rejected is deleted, while I/O and access errors only yield null.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using SyvoTia.Windows.Domain;

namespace SyvoTia.Windows.Bootstrap;

/// <summary>Short-lived DPAPI copy of the last bootstrap. Schema-mismatched entries are deleted as a unit.</summary>
internal sealed class WindowsAuthOperationalCache
{
    /// <summary>
    /// Stamped into each saved entry. TryRestore accepts versions 1 through 7 and reads later
    /// fields only when the stored version is high enough: renewal options and build status from 6,
    /// family at 7.
    /// </summary>
    private const int SchemaVersion = 7;
    private const string FileName = "auth-operational-cache.v1.bin"; // stable for existing local installations
    /// <summary>
    /// The same entropy is passed to Protect and Unprotect. A different value makes existing files
    /// fail to decrypt, which Load treats as invalid and deletes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyvoTia.Windows.AuthOperationalCache.v1");
    private readonly string _path;
    /// <summary>
    /// Web defaults use camelCase property names with case-insensitive matching, so the record
    /// parameter names define the stored JSON shape.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The path is fixed per user profile under LocalApplicationData\SyvoTia. The folder is only
    /// created by Save.
    /// </summary>
    internal WindowsAuthOperationalCache() => _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyvoTia", FileName);

    /// <summary>
    /// Returns null both when there is no cache and when the cache is rejected. A missing file and
    /// I/O or access errors leave the file in place; every other failure also deletes it through
    /// InvalidCache.
    /// </summary>
    internal BootstrapResult? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var protectedBytes = File.ReadAllBytes(_path);
            if (protectedBytes.Length == 0) return InvalidCache();
            // CurrentUser scope ties decryption to the same Windows account. A failure throws
            // CryptographicException, which the catch below turns into deletion.
            var clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // The property pattern also rejects the JSON literal null, which deserializes to a
            // null Entry.
            return JsonSerializer.Deserialize<Entry>(clear, _json) is { } entry && TryRestore(entry, out var result) ? result : InvalidCache();
        }
        catch (CryptographicException) { return InvalidCache(); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return InvalidCache(); }
    }

    /// <summary>
    /// Validation runs before any file access, so a rejected result leaves the previous cache
    /// untouched. Crypto, I/O and access failures are swallowed, and the old file stays in place.
    /// </summary>
    internal void Save(BootstrapResult result)
    {
        if (!TryCreate(result, out var entry)) return;
        try
        {
            var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(entry, _json), Entropy, DataProtectionScope.CurrentUser);
            var folder = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(folder);
            // A random hidden name in the same folder keeps the move on one volume and stops
            // concurrent saves from colliding. CreateNew throws rather than reuse an existing
            // file.
            var temp = Path.Combine(folder, $".{FileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                           bufferSize: 4096, FileOptions.WriteThrough))
                {
                    file.Write(protectedBytes);
                    // The bytes are flushed to disk before the move, so the content has been
                    // written out before it appears under the final name.
                    file.Flush(flushToDisk: true);
                }

                // Replacing the file by a move, not by writing in place, means a failure during
                // the write leaves the old cache file intact.
                File.Move(temp, _path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file is gone, so this only cleans up when
                // writing or moving threw. Delete errors are ignored so the original exception
                // still reaches the outer catches.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        catch (CryptographicException) { }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns null so Load can use it directly as its result. Delete errors are ignored, so a
    /// locked file is simply re-read and re-judged next time.
    /// </summary>
    private BootstrapResult? InvalidCache()
    {
        try { File.Delete(_path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Write-time rules: State must be Ready or NoAccess, Ready needs a non-blank UUID, and
    /// NoAccess must have none. The discount must be a multiple of 5 within 0..100, so 15 passes
    /// and 12 fails. Renewal options and family must be valid, and there must be at least one
    /// server with ordinally unique keys.
    /// </summary>
    private static bool TryCreate(BootstrapResult result, out Entry entry)
    {
        entry = null!;
        if (result.State is not (BootstrapState.Ready or BootstrapState.NoAccess)
            || result.Servers is not { Count: > 0 }
            || result.State == BootstrapState.Ready && string.IsNullOrWhiteSpace(result.XrayUuid)
            || result.State == BootstrapState.NoAccess && result.XrayUuid is not null
            || result.DiscountFinal is < 0 or > 100 || result.DiscountFinal % 5 != 0
            || !TryCreateRenewalOptions(result.RenewalOptions, out var renewalOptions)
            || result.Family is not null && !result.Family.IsValid())
            return false;
        // Load revalidates uniqueness and node canonicality before anything can influence live state.
        if (result.Servers.Select(server => server.Key).Distinct(StringComparer.Ordinal).Count() != result.Servers.Count)
            return false;
        // A single server that fails TryCreateServer aborts the whole save instead of being
        // dropped.
        var servers = new List<ServerEntry>(result.Servers.Count);
        foreach (var server in result.Servers)
            if (!TryCreateServer(server, out var persisted)) return false;
            else servers.Add(persisted);
        // Links are stored as AbsoluteUri text. ReceivedAtUtc is stamped now, which starts the
        // three-day window that TryRestore checks.
        entry = new Entry(
            SchemaVersion, DateTimeOffset.UtcNow, result.State, result.XrayUuid, servers, result.Email, result.ExpiresAt,
            UriText(result.LandingUri), result.MyRefId, result.RefIdUsed, result.RefUsesCount, result.WindowsLatestBuildNumber,
            result.BuildStatus, UriText(result.ApkDownloadUri), UriText(result.DmgDownloadUri), UriText(result.WindowsDownloadUri),
            UriText(result.TelegramChannelUri), result.DiscountFinal, renewalOptions, result.Family);
        return true;
    }

    private static bool TryRestore(Entry entry, out BootstrapResult result)
    {
        result = null!;
        // The empty block passes only when every condition holds. ReceivedAtUtc must carry a zero
        // offset and must not lie in the future, so a clock set back below the stored time rejects
        // the entry.
        if (entry is not (null)
            && entry.SchemaVersion is >= 1 and <= 7
            && entry.ReceivedAtUtc.Offset == TimeSpan.Zero && entry.ReceivedAtUtc <= DateTimeOffset.UtcNow
            && DateTimeOffset.UtcNow - entry.ReceivedAtUtc < TimeSpan.FromDays(3) // three-day maximum validity
            && entry.State is BootstrapState.Ready or BootstrapState.NoAccess
            && entry.Servers is { Count: > 0 })
        {}
        else return false;
        if (entry.State == BootstrapState.Ready && string.IsNullOrWhiteSpace(entry.XrayUuid)) return false;
        if (entry.State == BootstrapState.NoAccess && entry.XrayUuid is not null) return false;
        // A null link is accepted as absent, but a present value must be an absolute https URI
        // with a host and no user info. A negative RefUsesCount or an undefined build status
        // rejects the entry.
        if (!(TryUri(entry.LandingUri, out var landing)
            && TryUri(entry.ApkDownloadUri, out var apkDownload)
            && TryUri(entry.DmgDownloadUri, out var dmgDownload)
            && TryUri(entry.WindowsDownloadUri, out var windowsDownload)
            && TryUri(entry.TelegramChannelUri, out var telegramChannel)
            && entry.WindowsLatestBuildNumber is null or > 0
            && (entry.BuildStatus is not { } status || Enum.IsDefined(status))
            && entry.RefUsesCount >= 0))
            return false;
        if (entry.DiscountFinal is < 0 or > 100 || entry.DiscountFinal % 5 != 0) return false;
        IReadOnlyList<RenewalOption>? renewalOptions = null;
        // Entries older than version 6 skip renewal options, leaving them null.
        if (entry.SchemaVersion >= 6 && !TryRestoreRenewalOptions(entry.RenewalOptions, out renewalOptions)) return false;

        var servers = new List<VpnServer>(entry.Servers.Count);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in entry.Servers)
        {
            // HashSet.Add returns false on a repeated key, so two servers with the same Host:Port
            // reject the whole entry.
            if (!TryRestoreServer(item, out var server) || !keys.Add(server.Key)) return false;
            servers.Add(server);
        }

        // A stored fresh-UUID payload may survive offline across midnight. On startup
        // an elapsed expiry must not resurrect an implicit Free payload as access.
        var state = entry.State;
        var xrayUuid = entry.XrayUuid;
        // The comparison is strict and uses the UTC date. An expiry earlier than today downgrades
        // the entry to NoAccess and clears the UUID, while an expiry of today still loads as
        // Ready.
        if (state == BootstrapState.Ready && entry.ExpiresAt is { } expiresAt
            && expiresAt < DateOnly.FromDateTime(DateTime.UtcNow))
        {
            state = BootstrapState.NoAccess;
            xrayUuid = null;
        }
        // Schema 1..5 predate the build-completion marker and default below. Never coerce a true schema-6 null to a different truth.
        var buildStatus = entry.SchemaVersion < 6 ? null : entry.BuildStatus;
        // Family is read only from version 7 entries and is revalidated after deserialization.
        var persistedFamily = entry.SchemaVersion == 7 ? entry.Family : null;
        if (persistedFamily is not null && !persistedFamily.IsValid()) return false;
        // Email and referral ids are trimmed, and blank values become null.
        result = new BootstrapResult(
            state, xrayUuid, servers, Normalize(entry.Email), entry.ExpiresAt, landing, Normalize(entry.MyRefId),
            Normalize(entry.RefIdUsed), entry.RefUsesCount, entry.WindowsLatestBuildNumber, buildStatus,
            apkDownload, dmgDownload, windowsDownload, telegramChannel, entry.DiscountFinal, renewalOptions, persistedFamily);
        return true;
    }

    /// <summary>
    /// A present list must hold exactly three options in the order 12, 3, 1 months, and the 1-month
    /// option must have no period discount. Amount 9.99 with ListAmount 12.00 is stored as "9.99"
    /// and "12.00"; 9.999 is rejected because rounding to two places changes it.
    /// </summary>
    private static bool TryCreateRenewalOptions(IReadOnlyList<RenewalOption>? options, out List<RenewalOptionEntry>? entries)
    {
        entries = null;
        if (options is null) return true; // legacy valid schema 1..5: unknown yields an empty periods toolbar, not one fake period.
        if (options.Count != 3) return false;
        int[] months = [12, 3, 1];
        var persisted = new List<RenewalOptionEntry>(3);
        for (var index = 0; index < months.Length; index++)
        {
            var option = options[index];
            if (option.Months != months[index] || option.PeriodDiscount is < 0 or > 100
                || option.Months == 1 && option.PeriodDiscount != 0
                || option.Amount < 0 || option.ListAmount < 0 || option.Amount > option.ListAmount
                || decimal.Round(option.Amount, 2) != option.Amount
                || decimal.Round(option.ListAmount, 2) != option.ListAmount) return false;
            // Invariant two-decimal strings keep amounts exact and independent of the machine's
            // locale, and TryAmount requires exactly this form on load.
            persisted.Add(new RenewalOptionEntry(option.Months, option.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                option.ListAmount.ToString("0.00", CultureInfo.InvariantCulture), option.PeriodDiscount));
        }

        entries = persisted;
        return true;
    }

    /// <summary>
    /// Applies the same rules as TryCreateRenewalOptions to the stored strings. A null item inside
    /// the list rejects it.
    /// </summary>
    private static bool TryRestoreRenewalOptions(List<RenewalOptionEntry>? entries, out IReadOnlyList<RenewalOption>? options)
    {
        options = null;
        if (entries is null) return true;
        if (entries.Count != 3) return false;
        int[] months = [12, 3, 1];
        var restored = new List<RenewalOption>(3);
        for (var index = 0; index < months.Length; index++)
        {
            var entry = entries[index];
            if (entry is null || entry.Months != months[index] || entry.PeriodDiscount is < 0 or > 100
                || entry.Months == 1 && entry.PeriodDiscount != 0
                || !TryAmount(entry.Amount, out var amount) || !TryAmount(entry.ListAmount, out var listAmount) || amount > listAmount) return false;
            restored.Add(new RenewalOption(entry.Months, amount, listAmount, entry.PeriodDiscount));
        }

        options = restored;
        return true;
    }

    private static bool TryAmount(string? value, out decimal amount)
    {
        amount = 0;
        // The amount has no sign, no leading zero and exactly two fraction digits: "0.50" and
        // "12.00" pass, while "012.00", "1.5" and "-1.00" fail.
        return value is not null && Regex.IsMatch(value, @"^(?:0|[1-9]\d*)\.\d{2}$")
            && decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) && amount >= 0;
    }

    /// <summary>
    /// Only Reality and ShadowTls transports with every field non-blank are stored. Any other
    /// transport falls to the null arm and fails. The kind tags must match those tested in
    /// TryRestoreServer, and fields of the other kind are stored as null.
    /// </summary>
    private static bool TryCreateServer(VpnServer server, out ServerEntry entry)
    {
        entry = null!;
        if (string.IsNullOrWhiteSpace(server.Key) || string.IsNullOrWhiteSpace(server.Host)
            || server.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(server.Country)
            || string.IsNullOrWhiteSpace(server.City)) return false;
        entry = server.Transport switch
        {
            RealityTransport r when AllPresent(r.PublicKey, r.ShortId, r.ServerName, r.Flow, r.Fingerprint) =>
                new ServerEntry(server.Key, server.Host, server.Port, server.Country, server.City,
                    "reality", r.PublicKey, r.ShortId, r.ServerName, r.Flow, r.Fingerprint, null, null),
            ShadowTlsTransport st when AllPresent(st.Password, st.Handshake) =>
                new ServerEntry(server.Key, server.Host, server.Port, server.Country, server.City,
                    "shadowtls", null, null, null, null, null, st.Password, st.Handshake),
            _ => null!
        };
        return entry is not null;
    }

    /// <summary>
    /// Key must equal Host:Port, so host a.example on port 443 needs the key "a.example:443".
    /// Fields belonging to the other kind must be null, so a mixed record is rejected.
    /// </summary>
    private static bool TryRestoreServer(ServerEntry item, out VpnServer server)
    {
        server = null!;
        if (item is null || string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Host)
            || item.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(item.Country)
            || string.IsNullOrWhiteSpace(item.City) || item.Key != $"{item.Host}:{item.Port}") return false;
        VpnTransport transport;
        if (item.Kind == "reality" && AllPresent(item.PublicKey, item.ShortId, item.ServerName, item.Flow, item.Fingerprint)
            && item.Password is null && item.Handshake is null)
            transport = new RealityTransport(item.PublicKey!, item.ShortId!, item.ServerName!, item.Flow!, item.Fingerprint!);
        else if (item.Kind == "shadowtls" && AllPresent(item.Password, item.Handshake) && item.PublicKey is null
                 && item.ShortId is null && item.ServerName is null && item.Flow is null && item.Fingerprint is null)
            transport = new ShadowTlsTransport(item.Password!, item.Handshake!);
        else return false;
        server = new VpnServer(item.Key, item.Host, item.Port, transport, item.Country, item.City);
        return true;
    }

    // Increment the schema whenever the persisted shape changes; an unsupported entry is deleted entirely.

    private static bool TryUri(string? value, out Uri? uri)
    {
        uri = null;
        // An absent link is valid and yields a null Uri.
        if (value is null) return true;
        // The trailing assignment sets uri only after every check has passed; otherwise it stays
        // null.
        return Uri.TryCreate(value, UriKind.Absolute, out var parsed)
            && parsed.Scheme == Uri.UriSchemeHttps && !string.IsNullOrWhiteSpace(parsed.Host)
            && string.IsNullOrEmpty(parsed.UserInfo) && (uri = parsed) is not null;
    }

    private static string? UriText(Uri? value) => value?.AbsoluteUri;
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Blank and whitespace-only values count as missing.
    /// </summary>
    private static bool AllPresent(params string?[] values) => values.All(value => !string.IsNullOrWhiteSpace(value));


    /// <summary>
    /// Trailing parameters carry defaults for fields that later schemas added.
    /// </summary>
    private sealed record Entry(int SchemaVersion, DateTimeOffset ReceivedAtUtc, BootstrapState State, string? XrayUuid,
        List<ServerEntry> Servers, string? Email, DateOnly? ExpiresAt, string? LandingUri, string? MyRefId,
        string? RefIdUsed, int RefUsesCount, int? WindowsLatestBuildNumber, WindowsBuildStatus? BuildStatus,
        string? ApkDownloadUri, string? DmgDownloadUri, string? WindowsDownloadUri, string? TelegramChannelUri = null,
        int DiscountFinal = 0, List<RenewalOptionEntry>? RenewalOptions = null, FamilySnapshot? Family = null);

    /// <summary>
    /// Amounts are kept as strings in the exact form that TryAmount parses.
    /// </summary>
    private sealed record RenewalOptionEntry(int Months, string Amount, string ListAmount, int PeriodDiscount);

    /// <summary>
    /// One flat shape serves both transport kinds, and Kind decides which fields must be set and
    /// which must be null.
    /// </summary>
    private sealed record ServerEntry(string Key, string Host, int Port, string Country, string City, string Kind, string? PublicKey,
        string? ShortId, string? ServerName, string? Flow, string? Fingerprint, string? Password, string? Handshake);
}
