/*
 * Installs or updates software to a server-given target version. InstallOrUpdateAsync refuses in a
 * fixed order: no target, already current, a blocking compatibility rule, no distribution, missing
 * or unwritable credentials, bad MSI arguments. It stops there on a dry run, and otherwise hands
 * over to InstallAsync. That method downloads the file, checks its SHA-256, puts the credentials
 * into the arguments and runs the installer. It then always deletes the file and re-reads the
 * installed version to judge the result. Refusals that need a person carry the call-operator
 * signal.
 */
using Lanterex.Contracts;
using Lanterex.Contracts.Scenarios;
using Lanterex.Core.Services;
using Lanterex.Core.Update;

namespace Lanterex.Core.Scenarios;

internal sealed partial class CashDeskBlocks
{
    /// <summary>
    /// The signal that scenarios receive when a person has to step in.
    /// </summary>
    private const string CallOperator = "call-operator";
    /// <summary>
    /// The installer may run for 40 minutes, a margin over the 35 minutes promised in the progress
    /// message.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(40);

    /// <summary>
    /// install-or-update: ставит ПО до целевой версии с сервера, только если его нет или оно старее;
    /// нет цели, дистрибутива или кредов, установка отказана или не удалась — сигнал call-operator.
    /// </summary>
    private async Task<BlockResult> InstallOrUpdateAsync(BlockCall call, CancellationToken ct)
    {
        // The normalized key is used for the config lookup, the installed version, the
        // compatibility rules and the distribution request.
        var key = call.Param("softwareKey").Trim().ToLowerInvariant();
        // The config title is used only when it is non-empty; otherwise the key itself names the
        // software in messages.
        var title = _config.Software.TryGetValue(key, out var sw) && sw.Title.Length > 0 ? sw.Title : key;
        var target = call.Param("targetVersion").Trim();
        // An empty target stops the run before anything is probed.
        if (target.Length == 0)
        {
            return Result(OperationOutcome.NeedsData, $"Для {title} на сервере не задана целевая версия — позовите оператора.", CallOperator);
        }
        var installed = _esp.InstalledVersion(key);
        // A null version means the software is not installed, and it never counts as current.
        if (installed is not null && IsCurrent(installed, target))
        {
            return Result(OperationOutcome.Skipped, $"{title} {installed} — уже нужная версия ({target}).");
        }
        // Only rules that name a required package are checked here. Compare yields null for an
        // unreadable version, and null >= 0 is false, so the negation counts such a version as too
        // old. For example, have "1.2" with a minimum of "1.3" blocks, and have null blocks too.
        foreach (var rule in SoftwareCompat.RulesFor(key).Where(r => r.RequiresSoftware is not null))
        {
            var have = _esp.InstalledVersion(rule.RequiresSoftware!);
            var tooOld = have is null || (rule.MinRequiredVersion is { } min && !(VersionText.Compare(have, min) >= 0));
            // ЛМ ЧЗ v2 also needs a configured ТС ПИоТ: installing it over an unregistered ЕСМ wipes
            // the working offline base.
            if (tooOld || (rule.RequiresSoftware == "esm" && await _esp.EsmRegStateAsync(ct) != EspProbe.RegStateConfigured))
            {
                // The rule's note explains the block to the operator.
                return Result(OperationOutcome.NeedsData, "Установка заблокирована: " + rule.Note, CallOperator);
            }
        }
        // Credentials are the ЛМ ЧЗ pair only; other software ignores secretsRef.
        var secretsRef = key == "lmchz" ? call.Param("secretsRef").Trim() : "";
        // The distribution is fetched only after every local check has passed.
        var dist = await _hub.GetDistributionAsync(key, target, secretsRef, ct);
        if (dist is null)
        {
            return Result(OperationOutcome.NeedsData, $"На сервере нет дистрибутива {title} {target} — позовите оператора.", CallOperator);
        }
        // A requested secret that the server did not return stops the install before anything is
        // downloaded.
        if (secretsRef.Length > 0 && dist.Secret is null)
        {
            return Result(OperationOutcome.NeedsData, $"На сервере нет кредов {title} для этой кассы — позовите оператора.", CallOperator);
        }
        // A returned pair that the pair rule rejects is refused with that rule's own text.
        if (secretsRef.Length > 0 && !LmChzPairRule.Writable(dist.Secret))
        {
            return Result(OperationOutcome.NeedsData, LmChzPairRule.RejectedText + " Позовите оператора.", CallOperator);
        }
        // MSI packages are run through msiexec and only they go through argument validation. The
        // extension test ignores case.
        var msi = dist.FileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        // Joins the server arguments and the configured MSI arguments and drops blank parts: "A"
        // and "" give "A", not "A ".
        var extra = string.Join(' ', new[] { dist.Arguments, sw?.MsiArguments ?? "" }.Where(a => a.Trim().Length > 0));
        if (msi && !MsiInstallArguments.TryValidate(extra, out var argsError))
        {
            return Result(OperationOutcome.Failed, $"Аргументы установки {title}: {argsError}.", CallOperator);
        }
        // Describes the before state: null means not installed, and an empty string means
        // installed but with an unknown version.
        var was = installed is null ? "не установлен" : installed.Length == 0 ? "версия неизвестна" : installed;
        // A dry run reports what would happen and stops before any download.
        if (call.Run.DryRun)
        {
            return Result(OperationOutcome.Success, $"Тест: {title} {was} — скачал бы {dist.FileName} и установил бы {target}.");
        }
        return await InstallAsync(call, dist, key, title, target, msi, extra, ct);
    }

    private async Task<BlockResult> InstallAsync(BlockCall call, Distribution dist, string key, string title, string target, bool msi, string extra, CancellationToken ct)
    {
        // A fixed temp subfolder; CreateDirectory returns the existing folder when it is already
        // there.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Lanterex", "dist")).FullName;
        // GetFileName keeps only the name part of the server-given file name, so the file lands in
        // the temp folder.
        var file = Path.Combine(dir, Path.GetFileName(dist.FileName));
        try
        {
            call.Report($"Скачиваю {dist.FileName}…");
            await _hub.DownloadAsync(dist, file, ct);
            // A hash mismatch stops before the installer runs. The finally block still deletes the
            // bad file.
            if (!string.Equals(Update.UpdateFetcher.Sha256File(file), dist.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return Result(OperationOutcome.Failed, $"Файл {dist.FileName} скачан с ошибкой (не сходится SHA-256) — установка не запускалась.", CallOperator);
            }
            if (dist.Secret is { } pair)
            {
                // The pair is split at its first colon: "user:pa:ss" gives login "user" and
                // password "pa:ss".
                var colon = pair.IndexOf(':');
                extra = extra.Replace("{login}", pair[..colon]).Replace("{password}", pair[(colon + 1)..]);
            }
            call.Report($"Устанавливаю {title} {target} — это может занять до 35 минут…");
            _log.Information("Установка {Title} {Version}: {File}", title, target, dist.FileName);
            // MSI runs quietly with no restart, and TrimEnd drops the trailing space when extra is
            // empty. Other files are run directly with extra as their arguments.
            var code = msi
                ? await _machine.RunAsync("msiexec.exe", $"/i \"{file}\" /qn /norestart {extra}".TrimEnd(), InstallTimeout, ct)
                : await _machine.RunAsync(file, extra, InstallTimeout, ct);
            // 3010: installed, a reboot finishes it.
            if (code is not (0 or 3010))
            {
                return Result(OperationOutcome.Failed, $"Установщик {title} завершился с кодом {code}.", CallOperator);
            }
        }
        finally
        {
            // The downloaded file is removed on every path, including failure, cancellation and a
            // bad hash.
            Update.UpdateFetcher.SafeDelete(file);
        }
        // An accepted exit code is not trusted alone: the version is read again, and a shortfall
        // gives Partial.
        var now = _esp.InstalledVersion(key);
        if (now is null || !IsCurrent(now, target))
        {
            return Result(OperationOutcome.Partial, $"Установщик {title} отработал, но версия {now ?? "не найдена"}, а нужна {target}.", CallOperator);
        }
        // Notes of rules with no required package are appended to the success message as advice
        // after the install.
        var after = SoftwareCompat.RulesFor(key).Where(r => r.RequiresSoftware is null).Select(r => " " + r.Note);
        return Result(OperationOutcome.Success, $"{title} {now} установлен." + string.Concat(after));
    }

    /// <summary>Installed is the target or newer; spellings that only differ in precision count as equal.</summary>
    private static bool IsCurrent(string installed, string target) =>
        VersionText.Compare(installed, target) >= 0 || VersionText.SameWithinReportedPrecision(installed, target);
}
