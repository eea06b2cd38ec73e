using System.Security.Cryptography;

namespace Lanterex.Core.Update;

/// <summary>Файловые операции обновления агента.</summary>
public static class UpdateFetcher
{
    /// <summary>Удаляет файл, если он есть; никогда не бросает (занятый или чужой файл остаётся).</summary>
    public static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>SHA-256 содержимого файла, 64 шестнадцатеричные цифры (заглавные).</summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
