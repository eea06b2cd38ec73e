using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Lanterex.Core.SystemIntegration;

/// <summary>Сессии пользователей Windows.</summary>
[SupportedOSPlatform("windows")]
public static class UserSessionInventory
{
    private const ushort VerSuiteTerminal = 0x0010;
    private const ushort VerSuiteSingleUserTs = 0x0100;

    private static readonly Lazy<bool> MultiUser = new(QueryMultiUser);

    /// <summary>
    /// true — Windows в режиме сервера терминалов (службы удалённых рабочих столов, несколько
    /// одновременных сессий). Обычная Windows и сервер с одним удалённым администратором — false.
    /// </summary>
    public static bool IsMultiUserTerminalServer => MultiUser.Value;

    /// <summary>
    /// The suite mask has TERMINAL whenever Remote Desktop exists; SINGLEUSERTS is set unless the
    /// system runs in application server mode. A failed query counts as single-user.
    /// </summary>
    private static bool QueryMultiUser()
    {
        var info = new OsVersionInfoEx { Size = (uint)Marshal.SizeOf<OsVersionInfoEx>() };
        if (RtlGetVersion(ref info) != 0)
        {
            return false;
        }
        return (info.SuiteMask & VerSuiteTerminal) != 0 && (info.SuiteMask & VerSuiteSingleUserTs) == 0;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfoEx
    {
        public uint Size;
        public uint MajorVersion;
        public uint MinorVersion;
        public uint BuildNumber;
        public uint PlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string CsdVersion;
        public ushort ServicePackMajor;
        public ushort ServicePackMinor;
        public ushort SuiteMask;
        public byte ProductType;
        public byte Reserved;
    }

    [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
    private static extern int RtlGetVersion(ref OsVersionInfoEx info);
}
