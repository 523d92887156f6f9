/*
 * Builds a report PNG from an OxyPlot model. The plot is first rendered to a bitmap for the middle
 * band, then drawn on a pixel-sized canvas between an optional header bar (session, mode, signal,
 * time) and an optional footer, over a dark background. The canvas is rendered at 96 DPI and
 * encoded to OutputPath, whose directory is created first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OxyPlot;
using OxyPlot.Wpf;
using FontWeights = System.Windows.FontWeights;

namespace MineLix.Services.Reporting;

/// <summary>
/// Branded PNG report exporter for OxyPlot models.
/// </summary>
public static class GalbevelChartImageExporter
{
    public static void ExportPng(PlotModel model, GalbevelChartExportOptions options)
    {
        // Sizes are clamped, e.g. a 1000 px width becomes 1280; band heights scale with the total,
        // so the default 1800 px height gives a 180 px header, 100 px footer and 1520 px plot, and
        // 720 px gives 140, 70 and 510.
        var width = Math.Clamp(options.WidthPx, 1280, 8192);
        var height = Math.Clamp(options.HeightPx, 720, 8192);
        var headerHeight = options.IncludeMetadata ? Math.Max(140, height / 10) : 0;
        var footerHeight = options.IncludeBranding ? Math.Max(70, height / 18) : 0;
        var plotHeight = Math.Max(200, height - headerHeight - footerHeight);

        var exporter = new PngExporter
        {
            Width = width,
            Height = plotHeight,
            Resolution = 192
        };

        var renderedPlot = exporter.ExportToBitmap(model);

        var canvas = new DrawingVisual();
        using (var dc = canvas.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(5, 7, 10)), null, new Rect(0, 0, width, height));

            if (options.IncludeMetadata)
            {
                DrawTopBar(dc, width, headerHeight, options);
            }

            // DrawImage scales the rendered bitmap to fill this rectangle, so the plot takes width
            // × plotHeight units whatever resolution the PNG exporter used.
            dc.DrawImage(renderedPlot, new Rect(0, headerHeight, width, plotHeight));

            if (options.IncludeBranding)
            {
                // The footer starts where the plot ends.
                DrawFooter(dc, width, footerHeight, headerHeight + plotHeight);
            }
        }

        // The canvas is laid out in pixels (one unit per pixel), so it renders at 96 DPI; a higher
        // DPI would scale it past the bitmap and keep only its top-left part.
        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(canvas);

        // GetFullPath resolves a bare file name against the current directory, so a directory part
        // is available to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.OutputPath))!);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));

        // File.Create overwrites any existing file at this path.
        using var fs = File.Create(options.OutputPath);
        encoder.Save(fs);
    }

    private static void DrawTopBar(
        DrawingContext dc,
        int width,
        int headerHeight,
        GalbevelChartExportOptions options)
    {
        // Brush points are relative to the rectangle, so the gradient runs from its top-left to
        // its bottom-right corner.
        var gradient = new LinearGradientBrush(
            Color.FromRgb(11, 18, 30),
            Color.FromRgb(13, 26, 46),
            new Point(0, 0),
            new Point(1, 1));

        dc.DrawRectangle(gradient, null, new Rect(0, 0, width, headerHeight));

        // With branding off the title text is empty, leaving only the session and metadata lines.
        var leftTitle = Ft(
            options.IncludeBranding ? "GALBEVEL" : string.Empty,
            40,
            FontWeights.Bold,
            Color.FromRgb(94, 176, 255));
        dc.DrawText(leftTitle, new Point(36, 20));

        var sessionTitle = Ft(
            $"{options.SessionName} · Chart Export",
            28,
            FontWeights.SemiBold,
            Color.FromRgb(232, 238, 248));
        dc.DrawText(sessionTitle, new Point(36, 64));

        var timeStamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        var meta = Ft(
            $"Mode: {options.ModeDisplay}    Signal: {options.SignalType}    Time: {timeStamp}",
            18,
            FontWeights.Normal,
            Color.FromRgb(184, 196, 216));
        // The metadata line sits 36 px above the header's bottom, e.g. at y 144 in a 180 px
        // header.
        dc.DrawText(meta, new Point(36, headerHeight - 36));
    }

    private static void DrawFooter(DrawingContext dc, int width, int footerHeight, int top)
    {
        dc.DrawRectangle(
            new SolidColorBrush(Color.FromRgb(10, 14, 20)),
            null,
            new Rect(0, top, width, footerHeight));

        var footer = Ft(
            "MineLix · Professional measurement chart",
            16,
            FontWeights.Medium,
            Color.FromRgb(154, 167, 189));

        // Centres the text vertically within the footer band.
        dc.DrawText(footer, new Point(36, top + (footerHeight - footer.Height) * 0.5));
    }

    /// <summary>
    /// Builds Segoe UI text with pixelsPerDip 1.0, matching the 96 DPI canvas so font sizes are in
    /// pixels.
    /// </summary>
    private static FormattedText Ft(string text, double size, FontWeight weight, Color color)
    {
        var typeface = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            weight,
            FontStretches.Normal);

        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            new SolidColorBrush(color),
            1.0);
    }
}
