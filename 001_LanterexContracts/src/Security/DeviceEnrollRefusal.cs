/*
 * String codes for reasons a device enrollment is refused, such as retry, a taken name, a revoked
 * key or a shared fingerprint.
 */
namespace Lanterex.Contracts.Security;

public static class DeviceEnrollRefusal
{
    public const string Retry = "retry";
    public const string Code = "code";
    public const string KeyRevoked = "key-revoked";
    public const string NameTaken = "name-taken";
    public const string PendingOther = "pending-other";
    public const string Invalid = "invalid";
    public const string Admin = "admin";
    public const string FingerprintShared = "fingerprint-shared";
}
