using System.Text.RegularExpressions;
using Lanterex.Core.Orchestration;

namespace Lanterex.Core.Security;

/// <summary>
/// Код подключения кассы из пакета агента (его получает DeviceEnrollRequest.Code).
/// Администратор выдаёт файл агента с кодом в имени: <c>Lanterex_&lt;код&gt;.exe</c>
/// (буквы, цифры и дефисы, от 4 до 64 знаков; браузерное « (1)» при повторной загрузке не мешает).
/// Установленная копия называется просто Lanterex.exe, поэтому установка переписывает код в файл
/// <see cref="StoredFileName"/> рядом с ней.
/// </summary>
public static class InstallCodeSource
{
    public const string StoredFileName = "install-code.txt";

    private const string CodePattern = "[A-Za-z0-9][A-Za-z0-9-]{2,62}[A-Za-z0-9]";

    private static readonly Regex NameRx = new(
        @"^Lanterex_(?<code>" + CodePattern + @")(?: \(\d+\))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex CodeRx = new("^" + CodePattern + @"\z", RegexOptions.CultureInvariant);

    /// <summary>true — строка имеет вид кода подключения (тот же, что в имени файла агента).</summary>
    public static bool IsCodeForm(string code) => CodeRx.IsMatch(code);

    /// <summary>Код из имени файла программы или null, если имя его не несёт.</summary>
    public static string? FromFileName(string? processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }
        var m = NameRx.Match(Path.GetFileNameWithoutExtension(processPath.Trim()));
        return m.Success ? m.Groups["code"].Value : null;
    }

    /// <summary>
    /// Код, который несёт эта программа: из имени запущенного файла, иначе записанный установкой
    /// рядом с установленной копией; null — кода нет.
    /// </summary>
    public static string? Read() =>
        FromFileName(Environment.ProcessPath)
        ?? ReadStored(SelfInstaller.InstallDir);

    /// <summary>Код из файла <see cref="StoredFileName"/> в папке <paramref name="dir"/>; null — нет или пуст.</summary>
    public static string? ReadStored(string dir)
    {
        try
        {
            var path = Path.Combine(dir, StoredFileName);
            var code = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            return code.Length > 0 ? code : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Записывает код рядом с установленной программой (в папку <paramref name="dir"/>).</summary>
    public static void Store(string dir, string code) =>
        File.WriteAllText(Path.Combine(dir, StoredFileName), code);

    /// <summary>
    /// Приписка к сообщению об отказе от отката: файл нёс код подключения, но установлен не был,
    /// значит и код не применён. Пустая строка, если файл кода не несёт.
    /// </summary>
    public static string NotCarriedNote(string? processPath)
    {
        var code = FromFileName(processPath);
        return code is null
            ? ""
            : $"\n\nКод подключения из имени этого файла ({code}) не применён. Если касса ещё не подключена, " +
              "введите его в окне «Подробности» установленной версии (поле «Код от администратора»).";
    }
}
