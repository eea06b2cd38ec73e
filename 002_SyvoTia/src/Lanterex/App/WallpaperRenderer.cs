using Lanterex.Core.SystemIntegration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.Versioning;

namespace Lanterex.App;

/// <summary>
/// Рисует техническую информацию поверх исходных обоев рабочего стола ТС.
/// Текст — в правом нижнем углу, с полупрозрачной подложкой, чтобы его читали и на тёмных, и на светлых обоях.
/// Результат сохраняется в BMP.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WallpaperRenderer
{
    /// <summary>false — база была указана, но нарисовать её не удалось (вместо неё сплошной цвет).</summary>
    public static bool Render(string baseImg, string title, IReadOnlyList<string> lines,
        int width, int height, string outPath)
    {
        // The canvas is at least 640x480 whatever the screen reports.
        width = Math.Max(640, width);
        height = Math.Max(480, height);

        using var bmp = new Bitmap(width, height);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var drawnBase = false;
        if (baseImg != null && File.Exists(baseImg))
        {
            try
            {
                using var bg = new Bitmap(baseImg);
                // «Fill»: масштаб до покрытия экрана с обрезкой по центру — та же логика, что у Windows.
                var scale = Math.Max((double)width / bg.Width, (double)height / bg.Height);
                var w = (int)(bg.Width * scale);
                var h = (int)(bg.Height * scale);
                g.DrawImage(bg, (width - w) / 2, (height - h) / 2, w, h);
                drawnBase = true;
            }
            catch
            {
                // база есть, но битая — рисуем на сплошном цвете и идём дальше
            }
        }
        if (!drawnBase)
        {
            g.Clear(Color.FromArgb(27, 42, 65));  // тёмно-синий фон
        }

        // Масштаб шрифта — от высоты экрана; если блок не влезает в экран, уменьшаем.
        var fontScale = Math.Max(1, height) / 1080f;
        var layout = Measure(g, title, lines, fontScale);
        // A factor below 1 shrinks the font by that factor times 0.97 for a small margin, then the
        // box is measured again, because minimum font sizes stop the text from scaling exactly.
        var fit = (float)WallpaperLayout.ShrinkFactor(layout.BoxW, layout.BoxH,
            width - 32f,
            height - 60 * fontScale - 16f);
        if (fit < 1f)
        {
            fontScale *= fit * 0.97f;
            layout = Measure(g, title, lines, fontScale);
        }

        // Текст в правом нижнем углу, с отступом снизу.
        var x = Math.Max(8, width - layout.BoxW - Math.Min(40 * fontScale, 40));
        var y = Math.Max(8, height - layout.BoxH - 60 * fontScale);

        using (var panel = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
        using (var path = RoundedRect(x, y, layout.BoxW, layout.BoxH, 14 * fontScale))
        {
            g.FillPath(panel, path);
        }

        using var titleFont = TitleFont(fontScale);
        using var lineFont = LineFont(fontScale);
        using var titleBrush = new SolidBrush(Color.White);
        using var lineBrush = new SolidBrush(Color.FromArgb(230, 235, 235, 235));

        g.DrawString(title, titleFont, titleBrush, x + layout.Pad, y + layout.Pad);
        // The first line starts 8*fontScale below the title, and each line is LineH below the one
        // before.
        var ly = y + layout.Pad + layout.TitleH + 8 * fontScale;
        foreach (var line in lines)
        {
            g.DrawString(line, lineFont, lineBrush, x + layout.Pad, ly);
            ly += layout.LineH;
        }

        bmp.Save(outPath, ImageFormat.Bmp);
        return baseImg == null | drawnBase;
    }

    /// <summary>
    /// The 10 px and 7 px minimums keep text readable on small canvases; at those minimums the box
    /// no longer shrinks with k.
    /// </summary>
    private static Font TitleFont(float k) => new("Segoe UI", Math.Max(10, 34 * k), FontStyle.Bold, GraphicsUnit.Pixel);
    private static Font LineFont(float k) => new("Segoe UI", Math.Max(7, 16 * k), FontStyle.Regular, GraphicsUnit.Pixel);

    private readonly record struct Layout(float BoxW, float BoxH, float Pad, float TitleH, float LineH);

    private static Layout Measure(Graphics g, string title, IReadOnlyList<string> lines, float k)
    {
        using var titleFont = TitleFont(k);
        using var lineFont = LineFont(k);
        var titleSize = g.MeasureString(title, titleFont);
        var maxW = 0f;
        foreach (var line in lines)
        {
            maxW = Math.Max(maxW, g.MeasureString(line, lineFont).Width);
        }

        var pad = 18 * k;
        // Line height is the fontScale height plus 4*k spacing.
        var lineH = lineFont.GetHeight(g) + 4 * k;
        var boxW = Math.Max(titleSize.Width, maxW) + pad * 2;
        var boxH = titleSize.Height + 8 * k + lines.Count * lineH + pad * 2;
        return new Layout(boxW, boxH, pad, titleSize.Height, lineH);
    }

    private static GraphicsPath RoundedRect(float x, float y, float w, float h, float r)
    {
        var p = new GraphicsPath();
        p.AddArc(x, y, r * 2, r * 2, 180, 90);
        p.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        p.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
        p.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
        p.CloseFigure();
        return p;
    }
}
