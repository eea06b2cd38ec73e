namespace Lanterex.Core.SystemIntegration;

/// <summary>Раскладка надписи на обоях.</summary>
public static class WallpaperLayout
{
    /// <summary>
    /// Во сколько раз уменьшить блок текста <paramref name="boxW"/>×<paramref name="boxH"/>, чтобы он
    /// влез в <paramref name="maxW"/>×<paramref name="maxH"/>: 1 — влезает; меньше 1 — по самой
    /// тесной стороне. Пустой блок влезает всегда; места нет совсем — 0.
    /// </summary>
    public static double ShrinkFactor(float boxW, float boxH, float maxW, float maxH)
    {
        var fit = 1.0;
        if (boxW > 0)
        {
            fit = Math.Min(fit, maxW / (double)boxW);
        }
        if (boxH > 0)
        {
            fit = Math.Min(fit, maxH / (double)boxH);
        }
        return Math.Max(0, fit);
    }
}
