/*
 * Renders a WPF element to PNG bytes at a resolution raised until the image is at least 1600
 * device pixels wide, then wraps the bytes, size and DPI through AttachmentImageMetadataFactory.
 * With clean capture on, two named overlays that are visible are collapsed for the render and
 * restored in a finally block. FlushDispatcherRender runs before measuring and again after hiding,
 * so sizes and pixels reflect pending layout and visibility changes. Everything uses the element
 * and the current dispatcher, so calls belong on the element's UI thread.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MineLix.Models.MeasurementPackage;

namespace MineLix.Services.Imaging;

/// <summary>
/// Renders WPF FrameworkElements to PNG bytes for Galbevel attachment packages.
/// When a clean capture is requested, known transient overlays are hidden
/// before render and restored afterwards.
/// </summary>
public static class WpfVisualPngCaptureService
{
    public const int MinTargetWidthPx = 1600;

    public static GalbevelAttachmentDto CaptureElement(
        FrameworkElement element,
        string relativeFileName,
        GalbevelAttachmentKind kind,
        string? caption = null,
        string? captureSource = null,
        IReadOnlyList<string>? relatedSnapshotIds = null,
        bool captureClean = true)
    {
        ArgumentNullException.ThrowIfNull(element);

        FlushDispatcherRender();
        element.UpdateLayout();

        double logicalW = element.ActualWidth;
        double logicalH = element.ActualHeight;
        // Elements under 8 DIPs on either side, or with a NaN size, are refused rather than
        // rendered.
        if (logicalW < 8 || logicalH < 8 || double.IsNaN(logicalW) || double.IsNaN(logicalH))
        {
            throw new InvalidOperationException("Capture target has zero size.");
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(element);
        double scaleBoost = 1.0;
        double deviceW = logicalW * dpi.DpiScaleX;
        // Example: 500 DIPs wide at 100% scaling gives deviceW 500 and scaleBoost 3.2, so dpiX is
        // 307.2 and pixelWidth 1600. At 150% scaling, a 1200-DIP element is already 1800 pixels
        // wide and keeps a boost of 1.
        if (deviceW < MinTargetWidthPx)
        {
            scaleBoost = MinTargetWidthPx / Math.Max(1, deviceW);
        }

        double dpiX = 96.0 * dpi.DpiScaleX * scaleBoost;
        double dpiY = 96.0 * dpi.DpiScaleY * scaleBoost;

        // Ceiling rounds partial pixels up, and the same boost on both axes keeps the aspect
        // ratio.
        int pixelWidth = Math.Max(1, (int)Math.Ceiling(logicalW * dpi.DpiScaleX * scaleBoost));
        int pixelHeight = Math.Max(1, (int)Math.Ceiling(logicalH * dpi.DpiScaleY * scaleBoost));

        List<(UIElement Target, Visibility Original)> hidden = captureClean
            ? TemporarilyHideTransientOverlays(element)
            : [];

        try
        {
            // Re-layout and flush after collapsing overlays so their removal shows in the render.
            element.UpdateLayout();
            FlushDispatcherRender();

            var bmp = new RenderTargetBitmap(pixelWidth, pixelHeight, dpiX, dpiY, PixelFormats.Pbgra32);
            bmp.Render(element);
            bmp.Freeze();

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            var bytes = ms.ToArray();

            return AttachmentImageMetadataFactory.Create(
                relativeFileName,
                kind,
                bytes,
                pixelWidth,
                pixelHeight,
                dpiX,
                dpiY,
                caption,
                captureSource,
                relatedSnapshotIds);
        }
        finally
        {
            // Runs even when rendering or encoding throws, restoring each hidden overlay's
            // recorded visibility.
            foreach ((UIElement target, Visibility original) in hidden)
            {
                target.Visibility = original;
            }
        }
    }

    public static void FlushDispatcherRender()
    {
        // Queues a callback at Render priority and runs a nested message loop until that callback
        // ends the frame, so work queued earlier at Render priority or above is processed first.
        var frame = new DispatcherFrame();
        _ = Dispatcher.CurrentDispatcher.BeginInvoke(
            DispatcherPriority.Render,
            new DispatcherOperationCallback(f =>
            {
                ((DispatcherFrame)f).Continue = false;
                return null;
            }),
            frame);
        Dispatcher.PushFrame(frame);
    }

    private static List<(UIElement, Visibility)> TemporarilyHideTransientOverlays(DependencyObject root)
    {
        var list = new List<(UIElement, Visibility)>();
        HideByName(root, "DelayFinderOverlayRoot", list);
        HideByName(root, "RtaBandScreenshotLabelRoot", list);
        return list;
    }

    private static void HideByName(DependencyObject root, string name, List<(UIElement, Visibility)> list)
    {
        var fe = FindDescendantByName(root, name);
        // Only elements that are currently Visible are collapsed and recorded, so restoring never
        // changes ones that were already Hidden or Collapsed.
        if (fe != null && fe.Visibility == Visibility.Visible)
        {
            list.Add((fe, fe.Visibility));
            fe.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree with an ordinal name match. The first match wins, so
    /// at most one element per name is hidden.
    /// </summary>
    private static FrameworkElement? FindDescendantByName(DependencyObject root, string name)
    {
        if (root is FrameworkElement fe && string.Equals(fe.Name, name, StringComparison.Ordinal))
        {
            return fe;
        }

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            FrameworkElement? found = FindDescendantByName(VisualTreeHelper.GetChild(root, i), name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
