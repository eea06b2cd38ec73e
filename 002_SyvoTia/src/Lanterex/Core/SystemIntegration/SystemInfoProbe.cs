using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Lanterex.Contracts;
using Microsoft.Win32;

namespace Lanterex.Core.SystemIntegration;

/// <summary>Сведения о компьютере — для надписи на обоях и для сервера.</summary>
public static class SystemInfoProbe
{
    /// <summary>ОС этого компьютера.</summary>
    public static InventoryDto Collect()
    {
        var info = new InventoryDto { Os = RuntimeInformation.OSDescription };
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                info.OsCaption = nt?.GetValue("ProductName") as string;
                info.OsDisplayVersion = nt?.GetValue("DisplayVersion") as string;
            }
            catch
            {
                // Без реестра остаются общие сведения среды .NET.
            }
        }
        return info;
    }

    /// <summary>
    /// IPv4-адреса работающих сетевых адаптеров, кроме петли и автонастройки (169.254.*).
    /// </summary>
    public static List<string> GetLocalIps()
    {
        var ips = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (var a in nic.GetIPProperties().UnicastAddresses)
                {
                    var text = a.Address.ToString();
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork
                        && !System.Net.IPAddress.IsLoopback(a.Address)
                        && !text.StartsWith("169.254.", StringComparison.Ordinal)
                        && !ips.Contains(text))
                    {
                        ips.Add(text);
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
            // Сведения о сети недоступны — адресов нет.
        }
        return ips;
    }

    /// <summary>
    /// Надпись на обоях: заголовок — номер кассы (<paramref name="deskNumber"/>, 0 — номер ещё не
    /// выдан), строки — имя компьютера, IP, ОС, состояние агента и связи с сервером (пустые
    /// состояния не выводятся), версия Lanterex.
    /// </summary>
    public static (string title, List<string> lines) BuildWallpaperText(int deskNumber, string agentStatus,
        string hubLinkStatus, string version, InventoryDto system, List<string> ips)
    {
        var title = deskNumber > 0 ? $"Касса № {deskNumber}" : "Касса (номер не выдан)";
        var os = string.IsNullOrWhiteSpace(system.OsCaption)
            ? system.Os
            : $"{system.OsCaption} {system.OsDisplayVersion}".Trim();
        var lines = new List<string>
        {
            $"Компьютер: {Environment.MachineName}",
            "IP: " + (ips.Count > 0 ? string.Join(", ", ips) : "нет сети"),
        };
        if (!string.IsNullOrWhiteSpace(os))
        {
            lines.Add("ОС: " + os);
        }
        if (!string.IsNullOrWhiteSpace(agentStatus))
        {
            lines.Add("Агент: " + agentStatus.Trim());
        }
        if (!string.IsNullOrWhiteSpace(hubLinkStatus))
        {
            lines.Add("Связь с сервером: " + hubLinkStatus.Trim());
        }
        lines.Add("Lanterex " + version);
        return (title, lines);
    }
}
