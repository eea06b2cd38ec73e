/*
 * String constants naming network adapter kinds, plus ReadOk, a Russian status word kept alongside
 * them.
 */
namespace Lanterex.Contracts;

public static class NetworkAdapterKind
{
    public const string ReadOk = "прочитано";
    public const string Ethernet = "ethernet";
    public const string Wifi = "wifi";
    public const string Radmin = "radmin";
    public const string ZeroTier = "zerotier";
    public const string UsbDevice = "usbdevice";
    public const string Other = "other";
}
