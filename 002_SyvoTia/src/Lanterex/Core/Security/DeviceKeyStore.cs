using System.Security.Cryptography;
using System.Text.Json;

namespace Lanterex.Core.Security;

/// <summary>
/// Ключ кассы и идентификатор агента: создаются один раз и хранятся на этом ПК (по умолчанию в
/// <see cref="DefaultDir"/>, общей для всех сеансов). Ключ — ECDsa P-256; его закрытая часть не
/// покидает компьютер: в Windows она зашифрована DPAPI в области машины, так что перенесённый на
/// другой ПК файл не читается, в других системах файл доступен только владельцу. Рядом хранится
/// принятая сервером заявка подключения.
/// </summary>
public sealed class DeviceKeyStore
{
    private const string KeyFileName = "device-key.json";
    private const string EnrollmentFileName = "enrollment.json";
    private const string DpapiMachine = "dpapi-machine";
    private const string OwnerOnlyFile = "owner-only-file";

    // Binds the DPAPI blob to this use, so another program's DPAPI data of this PC is not taken
    // for the key.
    private static readonly byte[] Entropy = "Lanterex.DeviceKey"u8.ToArray();

    public DeviceKeyStore(string dir)
    {
        Dir = dir;
    }

    /// <summary>Папка ключа по умолчанию: %ProgramData%\Lanterex\device.</summary>
    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanterex", "device");

    public string Dir { get; }

    /// <summary>
    /// Открытая часть ключа и идентификатор агента; при первом вызове ключ создаётся и записывается.
    /// Бросает, если папка недоступна или файл ключа не читается (например, перенесён с другого ПК).
    /// </summary>
    public DeviceIdentity LoadOrCreate()
    {
        var path = Path.Combine(Dir, KeyFileName);
        if (!File.Exists(path))
        {
            Create(path);
        }
        var stored = JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Файл ключа кассы пуст.");
        var pkcs8 = Convert.FromBase64String(stored.PrivateKey);
        if (stored.Protection == DpapiMachine)
        {
            pkcs8 = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(pkcs8, Entropy, DataProtectionScope.LocalMachine)
                : throw new PlatformNotSupportedException("Ключ кассы зашифрован DPAPI, он читается только в Windows.");
        }
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(pkcs8, out _);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        return new DeviceIdentity(stored.AgentId, Convert.ToBase64String(publicKey), DeviceIdentity.FingerprintOf(publicKey));
    }

    private void Create(string path)
    {
        Directory.CreateDirectory(Dir);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = key.ExportPkcs8PrivateKey();
        var file = OperatingSystem.IsWindows()
            ? new KeyFile(Guid.NewGuid().ToString("N"), DpapiMachine,
                Convert.ToBase64String(ProtectedData.Protect(pkcs8, Entropy, DataProtectionScope.LocalMachine)))
            : new KeyFile(Guid.NewGuid().ToString("N"), OwnerOnlyFile, Convert.ToBase64String(pkcs8));
        // Written whole under a temporary name, then moved into place: a crash leaves no half key,
        // and of two agents of this PC creating keys at once, the first one moved in is kept.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        try
        {
            using (var stream = new FileStream(tmp, options))
            {
                JsonSerializer.Serialize(stream, file);
            }
            File.Move(tmp, path);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Другой агент этого ПК записал ключ первым — остаётся его ключ.
        }
        finally
        {
            File.Delete(tmp);
        }
    }

    /// <summary>Принятая сервером заявка подключения или null, если её нет (или файл не читается).</summary>
    public EnrollmentRecord? LoadEnrollment()
    {
        try
        {
            var path = Path.Combine(Dir, EnrollmentFileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<EnrollmentRecord>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void SaveEnrollment(EnrollmentRecord record) =>
        File.WriteAllText(Path.Combine(Dir, EnrollmentFileName), JsonSerializer.Serialize(record));

    private sealed record KeyFile(string AgentId, string Protection, string PrivateKey);
}

/// <summary>
/// Открытая часть ключа кассы: идентификатор агента, открытый ключ (SubjectPublicKeyInfo в Base64)
/// и отпечаток.
/// </summary>
public sealed record DeviceIdentity(string AgentId, string PublicKey, string Fingerprint)
{
    /// <summary>Отпечаток: SHA-256 открытой части ключа, 64 строчные шестнадцатеричные цифры.</summary>
    public static string FingerprintOf(byte[] subjectPublicKeyInfo) =>
        Convert.ToHexStringLower(SHA256.HashData(subjectPublicKeyInfo));
}

/// <summary>
/// Заявка подключения, принятая сервером: её код, состояние, номер карточки ожидания и короткий
/// номер кассы (0 — ещё не присвоен).
/// </summary>
public sealed record EnrollmentRecord(string Code, string State, int? Number, int ShortId);
