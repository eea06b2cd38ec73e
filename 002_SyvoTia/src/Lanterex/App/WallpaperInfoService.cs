using Lanterex.Core.SystemIntegration;
using Lanterex.Core.Update;
using Microsoft.Win32;
using Serilog;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanterex.App;

/// <summary>
/// Выводит техническую информацию Lanterex прямо на экран ТС.
///
/// Агент при каждом изменении данных пишет текст поверх обоев рабочего стола (база — обои, если они были).
///
/// Обои ставятся через <c>SystemParametersInfo(SPI_SETDESKWALLPAPER)</c>, который пишет путь в реестр
/// и рассылает WM_SETTINGCHANGE. Исходные обои запоминаются и возвращаются при выключении.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WallpaperInfoService : IDisposable
{
    /// <summary>
    /// Период фонового обновления — <b>только страховка</b> на случай, если текст поменялся, а
    /// рабочий путь (вызов <see cref="RefreshAsync"/> при изменении данных) не пришёл.
    /// </summary>
    private static readonly TimeSpan Period = TimeSpan.FromDays(30);

    /// <summary>
    /// A folder shared by all user accounts; Refresh and DisableAsync check ownership of each file
    /// in it before use.
    /// </summary>
    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanterex");

    /// <summary>Исходные обои, поверх которых рисуется текст.</summary>
    private static string BaseImg => Path.Combine(Dir, "wallpaper-base.img");

    /// <summary>Текущие обои пользователя из реестра (пустая строка, если их нет или реестр недоступен).</summary>
    private static string CurrentWallpaperPath()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            return k?.GetValue("WallPaper")?.ToString() ?? "";
        }
        catch
        {
            // Any registry error reads as no wallpaper.
            return "";
        }
    }

    /// <summary>Кэш обоев Windows — на случай, когда файла из реестра нет (см. <see cref="Refresh"/>).</summary>
    private static string TranscodedWallpaper()
    {
        var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
        // Returns null rather than an empty string when the cache file is absent.
        return File.Exists(p) ? p : null;
    }

    private static bool SlideshowActive()
    {
        var ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Themes", "slideshow.ini");
        // A non-empty slideshow.ini counts as slideshow on; any IO error counts as off.
        try { return File.Exists(ini) && new FileInfo(ini).Length > 0; } catch { return false; }
    }

    /// <summary>
    /// Null or empty paths are never equal, not even to each other; full paths are compared
    /// ignoring case.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
        && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static string OutBmp => Path.Combine(Dir, "wallpaper-info.bmp");
    private static string StateFile => Path.Combine(Dir, "wallpaper-state.json");

    private readonly Func<(int deskNumber, string agentStatus, string hubLinkStatus, string version)> _info;
    private readonly ILogger _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource _loop;
    private readonly Action<string, IReadOnlyList<string>, string> _onRendered;

    public WallpaperInfoService(
        Func<(int deskNumber, string agentStatus, string hubLinkStatus, string version)> info,
        ILogger log,
        Action<string, IReadOnlyList<string>, string> onRendered = null)
    {
        _info = info;
        _log = log;
        _onRendered = onRendered;
    }

    /// <summary>
    /// Агент упал без корректной остановки — обои могут остаться изменёнными. Если state-файла нет,
    /// это дешёвый no-op; иначе обои восстанавливаются.
    /// </summary>
    public static async Task CleanupStaleAsync(ILogger log)
    {
        // No state file means nothing was rendered since the last disable, so there is nothing to
        // restore.
        if (!File.Exists(StateFile)) return;
        // The info delegate is never called here, because DisableAsync does not render.
        using var svc = new WallpaperInfoService(() => (0, "", "", ""), log);
        await svc.DisableAsync();
    }

    public void Start(CancellationToken ct)
    {
        // A second Start while running is ignored; Stop clears _loop so Start can run again.
        if (_loop != null) return;
        _loop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _loop.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { await RefreshAsync().ConfigureAwait(false); }
                catch (Exception ex) { _log.Warning("Обои-инфо: {Msg}", ex.Message); }
                // Only cancellation of the delay ends the loop; refresh errors are logged and the
                // loop carries on.
                try { await Task.Delay(Period, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, token);
    }

    public void Stop()
    {
        _loop?.Cancel();
        _loop?.Dispose();
        _loop = null;
    }

    /// <summary>
    /// Перерисовка вне фонового цикла — когда обновились данные, из которых собирается текст.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            // The gate serialises refreshes with DisableAsync, so a refresh cannot rewrite the
            // wallpaper while it is being restored.
            await _gate.WaitAsync().ConfigureAwait(false);
            try { Refresh(); }
            finally { _gate.Release(); }
        }
        catch (Exception ex)
        {
            // Failures are logged at Debug and swallowed, so callers that react to data changes
            // never get an exception.
            _log.Debug(ex, "Обои-инфо: RefreshAsync — не удалось перерисовать (не критично)");
        }
    }

    /// <summary>Остановка с восстановлением обоев — на старте агента (упавший агент оставил свою надпись) и при выключении.</summary>
    public async Task DisableAsync()
    {
        Stop();
        await _gate.WaitAsync().ConfigureAwait(false);  // не затираем обои, пока идёт Refresh
        try
        {
            // A state file or base written by another account is deleted, as in Refresh, and not used.
            var st = EnsureTrustedOrAbsent(StateFile) ? LoadState() : new State();
            // Возвращаем исходные обои, только если сейчас стоит наша картинка (не трогаем чужую замену).
            if (PathsEqual(CurrentWallpaperPath(), OutBmp))
            {
                // Restore order: the original wallpaper, then the saved base copy, then an empty
                // path, which the log reports as a solid colour.
                var restore = File.Exists(st.OriginalWallpaperPath) ? st.OriginalWallpaperPath
                    : EnsureTrustedOrAbsent(BaseImg) && File.Exists(BaseImg) ? BaseImg : "";
                SetWallpaper(restore);
                _log.Information("Обои-инфо: выключено, обои восстановлены ({Path})",
                    string.IsNullOrEmpty(restore) ? "сплошной цвет" : restore);
            }
            // Bitmap and state are deleted even when a different wallpaper is set, so the next
            // CleanupStaleAsync finds no state file and does nothing.
            UpdateFetcher.SafeDelete(OutBmp);
            UpdateFetcher.SafeDelete(StateFile);
        }
        finally { _gate.Release(); }
    }

    private void Refresh()
    {
        Directory.CreateDirectory(Dir);
        // Чужие файлы в рабочей папке удаляем; если удалить не вышло — ничего не рисуем.
        if (!EnsureTrustedOrAbsent(BaseImg) || !EnsureTrustedOrAbsent(StateFile) || !EnsureTrustedOrAbsent(OutBmp)) return;
        var st = LoadState();

        var i = _info();
        var (title, lines) = SystemInfoProbe.BuildWallpaperText(
            i.deskNumber, i.agentStatus, i.hubLinkStatus, i.version,
            SystemInfoProbe.Collect(), SystemInfoProbe.GetLocalIps());

        // Сначала отдаём текст подписчику; базу передаём, только если она своя.
        if (_onRendered != null)
        {
            try
            {
                _onRendered(title, lines,
                    File.Exists(BaseImg) && TerminalServerWallpaper.OwnedByTrusted(BaseImg) ? BaseImg : null);
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "Обои-инфо: публикация надписи не удалась");
            }
        }

        // Включено слайдшоу обоев — оно само переключает обои, надпись не рисуем.
        if (SlideshowActive())
        {
            _log.Warning("Обои-инфо: у пользователя включено слайдшоу обоев — надпись не рисуем");
            return;
        }

        var wallpaper = CurrentWallpaperPath();
        // The stored base counts as rendered when it came from a session-rendered wallpaper or
        // from our own bitmap.
        var baseIsRendered = TerminalServerWallpaper.IsSessionRenderedWallpaper(st.BaseSourcePath)
            || PathsEqual(st.BaseSourcePath, OutBmp);

        // Текущие обои или база уже содержат надпись — брать их за базу нельзя, иначе надпись
        // рисовалась бы поверх самой себя. Берём запомненные исходные обои, если они есть.
        if (TerminalServerWallpaper.IsSessionRenderedWallpaper(wallpaper) | baseIsRendered)
        {
            var remembered = TerminalServerWallpaper.TakeRememberedOriginal();
            // A remembered original is used only if it exists, is neither rendered nor our bitmap,
            // and its hash differs from the last render.
            if (!string.IsNullOrEmpty(remembered) && File.Exists(remembered)
                && !TerminalServerWallpaper.IsSessionRenderedWallpaper(remembered) && !PathsEqual(remembered, OutBmp)
                && !UpdateFetcher.Sha256File(remembered).Equals(st.LastRenderSha, StringComparison.OrdinalIgnoreCase))
            {
                ReplaceFile(BaseImg, tmp => File.Copy(remembered, tmp, false));
                st.BaseSourcePath = remembered;
                if (string.IsNullOrEmpty(st.OriginalWallpaperPath)) st.OriginalWallpaperPath = remembered;
                _log.Information("Обои-инфо: обои сессии были от задачи ТС — база из запомненных исходных ({Src})", remembered);
            }
            else if (baseIsRendered)
            {
                // База с надписью, исходных обоев нет — рисуем на сплошном цвете.
                UpdateFetcher.SafeDelete(BaseImg);
                st.BaseSourcePath = "";
                _log.Warning("Обои-инфо: база была взята из картинки с надписью, исходных обоев нет — рисую на сплошном цвете");
            }
            // Clearing the hash forces a full render on every pass while the session wallpaper
            // carries the panel.
            st.LastTextHash = "";  // обои сессии могут смениться при переподключении — повторим рендер
        }
        else if (!PathsEqual(wallpaper, OutBmp))
        {
            // Обои сменились — перенимаем новую базу (файл из реестра, иначе кэш Windows).
            var source = File.Exists(wallpaper) ? wallpaper : TranscodedWallpaper();
            if (source != null && File.Exists(source))
            {
                // A file whose hash equals the last render is our own bitmap seen again, for
                // example as the Windows cached copy; taking it as base would draw the panel over
                // itself, so the old base is kept.
                if (!UpdateFetcher.Sha256File(source).Equals(st.LastRenderSha, StringComparison.OrdinalIgnoreCase))
                {
                    ReplaceFile(BaseImg, tmp => File.Copy(source, tmp, false));
                    st.BaseSourcePath = source;
                    // OriginalWallpaperPath is set once, from the first registry file that exists;
                    // later changes replace only the base, so DisableAsync restores the first
                    // wallpaper seen.
                    if (string.IsNullOrEmpty(st.OriginalWallpaperPath) && File.Exists(wallpaper)) st.OriginalWallpaperPath = wallpaper;
                    st.LastTextHash = "";
                    _log.Information("Обои-инфо: перенял новую базу обоев ({Src})", source);
                }
            }
            else
            {
                // Обоев нет: рисуем по сплошному цвету.
                UpdateFetcher.SafeDelete(BaseImg);
                st.BaseSourcePath = "";
                st.LastTextHash = "";
            }
        }

        // The hash covers the title and every line joined by newlines; title "A" with lines "b",
        // "c" hashes "A\nb\nc".
        var textHash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(title + "\n" + string.Join("\n", lines))));
        // Skip only when the text hash matches and our bitmap is still the wallpaper; if the
        // wallpaper was switched away from OutBmp, the same text is drawn and applied again.
        if (textHash.Equals(st.LastTextHash, StringComparison.OrdinalIgnoreCase)
            && PathsEqual(wallpaper, OutBmp))
        {
            return;  // текст и обои те же — не перерисовываем и не дёргаем SPI
        }

        Render(title, lines);
        // The bitmap hash is kept so a later copy of it is recognised and never taken as a base.
        st.LastRenderSha = UpdateFetcher.Sha256File(OutBmp);
        st.LastTextHash = textHash;
        // State is saved before SetWallpaper, so a crash after the wallpaper changes still leaves
        // a state file for CleanupStaleAsync to undo.
        SaveState(st);

        // Повторная публикация — уже с актуальной базой.
        try { _onRendered?.Invoke(title, lines, File.Exists(BaseImg) ? BaseImg : null); }
        catch (Exception ex) { _log.Debug(ex, "Обои-инфо: публикация надписи не удалась"); }

        // A refusal is only logged; the wallpaper then is not OutBmp, so the next refresh renders
        // and tries again.
        if (!SetWallpaper(OutBmp))
        {
            _log.Warning("Обои-инфо: SystemParametersInfo отказал (GPO запрещает смену обоев?)");
            return;
        }
        _log.Information("Обои-инфо: обновлено («{Title}», строк: {N})", title, lines.Count);
    }

    private void Render(string title, List<string> lines)
    {
        // Without a primary screen the canvas is 1920x1080.
        var screen = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
        ReplaceFile(OutBmp, tmp => WallpaperRenderer.Render(
            File.Exists(BaseImg) ? BaseImg : null, title, lines, screen.Width, screen.Height, tmp));
    }

    /// <summary>true — файл свой (или его нет), можно работать; false — чужой и удалить его не удалось.
    /// Чужой файл удаляется.</summary>
    private bool EnsureTrustedOrAbsent(string path)
    {
        // A missing file, or one that passes OwnedByTrusted, is used as is.
        if (!File.Exists(path) || TerminalServerWallpaper.OwnedByTrusted(path)) return true;
        try
        {
            File.Delete(path);
            _log.Warning("Обои-инфо: удалён чужой файл {Path}", path);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning("Обои-инфо: чужой файл {Path} не удалён: {Msg}", path, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The content is written to a unique temp name and then moved over the target, so the target
    /// holds either the old or the new file; the temp is removed in finally if writing or moving
    /// throws.
    /// </summary>
    private static void ReplaceFile(string path, Action<string> writeTemp)
    {
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try { writeTemp(tmp); File.Move(tmp, path, overwrite: true); }
        finally { UpdateFetcher.SafeDelete(tmp); }
    }

    // --- Windows: смена обоев сессии (SystemParametersInfo) ---

    private const uint SPI_SETDESKWALLPAPER = 0x0014;
    private const uint SPIF_UPDATEINIFILE = 0x0001;
    private const uint SPIF_SENDCHANGE = 0x0002;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, string lparam, uint winIni);

    /// <summary>
    /// Ставит стиль «Fill» в реестре и меняет обои через SystemParametersInfo с записью в профиль
    /// и рассылкой WM_SETTINGCHANGE.
    /// </summary>
    private bool SetWallpaper(string path)
    {
        try
        {
            // The style write is best effort; if it fails, SystemParametersInfo still changes the
            // image.
            using var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", writable: true);
            k?.SetValue("WallpaperStyle", "10");  // 10 = Fill
            k?.SetValue("TileWallpaper", "0");
        }
        catch
        {
        }
        // UPDATEINIFILE writes the path to the user profile and SENDCHANGE broadcasts
        // WM_SETTINGCHANGE so the desktop picks it up.
        return SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
    }
    // --- state (исходные обои + база + идемпотентность), переживает перезапуск агента ---

    private sealed class State
    {
        public string BaseSourcePath { get; set; } = "";
        public string LastRenderSha { get; set; } = "";
        public string LastTextHash { get; set; } = "";
        public string OriginalWallpaperPath { get; set; } = "";
    }

    private State LoadState()
    {
        // A missing, unreadable or corrupt state file, or JSON null, gives an empty State.
        try { if (File.Exists(StateFile)) return JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new State(); }
        catch { /* начинаем с пустого */ }
        return new State();
    }

    private void SaveState(State st)
    {
        // A failed save is only logged; the next pass then sees the old hashes and renders again.
        try { ReplaceFile(StateFile, tmp => File.WriteAllText(tmp, JsonSerializer.Serialize(st))); }
        catch (Exception ex) { _log.Debug(ex, "Обои-инфо: не сохранился state"); }
    }

    public void Dispose()
    {
        Stop();
        _gate.Dispose();
    }
}
