namespace Lanterex.Contracts;

/// <summary>Отклонение часов ККТ от часов ПК.</summary>
public static class KktClockDrift
{
    /// <summary>Граница правдоподобного отклонения: 366 дней. Больше — мусорные даты ККТ, дрифт не считаем.</summary>
    public const int SaneMaxSec = 31_622_400;

    /// <summary>Год раньше 2000 — сбой или пустая дата.</summary>
    public const int MinPlausibleYear = 2000;

    /// <summary>
    /// Year 0001 (default DateTime) and other pre-2000 values count as an unset or faulty date.
    /// </summary>
    public static bool IsPlausible(DateTime stamp) => stamp.Year >= MinPlausibleYear;

    /// <summary>Отклонение по раздельным полям даты и времени драйвера. Неправдоподобная дата, пустое время
    /// или отклонение вне диапазона — <c>null</c> и причина в <see cref="ClockRead"/>.</summary>
    public static (int? Drift, ClockRead Read) FromDriverParts(DateTime date, DateTime time, System.DateTimeOffset pcNow)
    {
        if (!IsPlausible(date))
        {
            return (null, ClockRead.EmptyDate);
        }

        // A default time means the driver returned no time; midnight on a real date cannot be told
        // apart from this and is treated as empty.
        if (time == default)
        {
            return (null, ClockRead.EmptyTime);
        }

        // Date and time are combined and read as the PC's local time, so the result is only right
        // when the register shows the same time zone as the PC.
        DateTimeOffset kkt = new(DateTime.SpecifyKind(date.Date + time.TimeOfDay, DateTimeKind.Local));
        int? drift = FromReadings(kkt, pcNow);
        if (drift == null)
        {
            return (null, ClockRead.OutOfRange);
        }

        return (drift, ClockRead.Measured);
    }

    /// <summary>Одна точка часов ККТ (дата и время вместе) — тот же расчёт, что и с раздельными полями.</summary>
    public static (int? Drift, ClockRead Read) FromDriverStamp(DateTime kktNow, DateTimeOffset pcNow)
    {
        if (!IsPlausible(kktNow))
        {
            return (null, ClockRead.EmptyDate);
        }

        // Kind is forced to Local, so the offset comes from the PC's time zone whatever kind the
        // driver set.
        int? drift = FromReadings(new DateTimeOffset(DateTime.SpecifyKind(kktNow, DateTimeKind.Local)), pcNow);
        if (drift == null)
        {
            return (null, ClockRead.OutOfRange);
        }

        return (drift, ClockRead.Measured);
    }

    /// <summary>ККТ − ПК в секундах (плюс — часы ККТ спешат). null — год ККТ раньше 2000
    /// или отклонение больше <see cref="SaneMaxSec"/>.</summary>
    public static int? FromReadings(DateTimeOffset kktNow, DateTimeOffset pcNow)
    {
        if (kktNow.Year < MinPlausibleYear)
        {
            return null;
        }

        // Example: register 12:00:30, PC 12:00:00 gives +30; register 11:59:00 gives -60.
        double d = (kktNow - pcNow).TotalSeconds;
        if (double.IsNaN(d) || Math.Abs(d) > SaneMaxSec)
        {
            return null;
        }

        // Rounds to the nearest second; the cast is safe because |d| has already been limited to
        // SaneMaxSec.
        return (int)Math.Round(d);
    }

    /// <summary><c>|Δ| ≤ <see cref="SaneMaxSec"/></c> — значение, иначе <c>null</c>.</summary>
    public static int? Sane(int? driftSec)
    {
        if (driftSec is not { } v)
        {
            return null;
        }

        // The cast to long keeps Math.Abs from throwing on int.MinValue.
        return Math.Abs((long)v) <= SaneMaxSec ? v : null;
    }

    public enum ClockRead
    {
        Measured,
        EmptyDate,
        EmptyTime,
        OutOfRange
    }
}
