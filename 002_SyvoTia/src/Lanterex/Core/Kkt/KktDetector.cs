using System.Diagnostics;
using System.IO.Ports;
using Lanterex.Contracts;
using Lanterex.Core.Config;

namespace Lanterex.Core.Kkt;

/// <summary>Итог определения ККТ: найдена ли, что за устройство, уверенность 0..1 и ошибки.</summary>
public sealed record KktDetection(bool Found, KktStatusDto? Device, double Confidence, IReadOnlyList<string> Errors);

/// <summary>Определение кассового аппарата безопасным зондом (порт, занятый кассовой программой, не трогается).</summary>
public sealed class KktDetector
{
    public KktDetector(AppConfig config)
        : this(new KktDriverClient(new HttpClient { Timeout = TimeSpan.FromMinutes(3) }, config.Kkt.DriverUrl))
    {
    }

    public KktDetector(KktDriverClient driver)
    {
        Driver = driver;
    }

    /// <summary>Драйвер ККТ, через который идут опросы шагов сценария.</summary>
    public KktDriverClient Driver { get; }

    /// <summary>COM-порты компьютера по имени; пусто, если их нет или список не читается.</summary>
    public static IEnumerable<string> AvailableComPorts()
    {
        try
        {
            return SerialPort.GetPortNames().Order(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return [];
        }
    }

    /// <summary>
    /// dkktList, затем, если порт свободен, прямой опрос по найденному каналу. Methods — попытки по
    /// методам (для отчёта).
    /// </summary>
    public async Task<(KktDetection Detection, List<KktMethodResult> Methods)> DetectAsync(CancellationToken ct)
    {
        var methods = new List<KktMethodResult>();
        var clock = Stopwatch.StartNew();
        var list = await Driver.ListAsync(ct);
        methods.Add(new KktMethodResult { Ok = list.Found, Method = "dkktList", Detail = list.Error ?? "", ElapsedMs = clock.ElapsedMilliseconds });
        if (!list.Found)
        {
            return (new KktDetection(false, null, 0, [list.Error ?? "кассовый аппарат не найден."]), methods);
        }
        var device = new KktStatusDto
        {
            Vendor = list.Vendor, Model = list.Model, SerialNumber = list.SerialNumber,
            ConnectionType = list.ConnectionType, Address = list.Address,
            IsBusy = list.Held, QueriedVia = "dkktList", Presence = KktPresence.Working,
        };
        var confidence = 0.6;
        var errors = new List<string>();
        // A port held by the cash app is the normal state: the list answer is all a safe probe gets.
        if (!list.Held)
        {
            clock.Restart();
            var read = await Driver.ReadAsync(list.Vendor, list.ConnectionType, list.Address, ct);
            methods.Add(new KktMethodResult { Ok = read.Ok, Method = list.ConnectionType, Detail = read.Error ?? "", ElapsedMs = clock.ElapsedMilliseconds });
            if (read is { Ok: true, Device: not null })
            {
                device = read.Device;
                device.QueriedVia = list.ConnectionType;
                confidence = 1.0;
            }
            else
            {
                errors.Add(read.Error ?? "прямой опрос не прошёл.");
            }
        }
        device.Confidence = confidence;
        return (new KktDetection(true, device, confidence, errors), methods);
    }
}
