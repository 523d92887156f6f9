/*
 * Assembles the image attachments for a measurement export and can write them as standalone PNGs.
 * CaptureForExport holds a process-wide gate for its whole run and starts from the caller-supplied
 * attachments that carry bytes. Then, for each option flag, it captures the measurement screen or
 * the charts area from named elements of the main window, or renders each given snapshot through
 * the snapshot chart service. Each new capture is checked for bytes and size, and each requested
 * kind is checked once more at the end. File names are then cleaned and made unique.
 * WriteSidecarPngsBesidePackage later writes the embedded images beside the package file, naming
 * each one by its kind.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using MineLix.Models;
using MineLix.Models.MeasurementPackage;
using MineLix.Views;

namespace MineLix.Services.Imaging;

/// <summary>
/// Coordinates WPF visual PNG capture, OxyPlot snapshot clones, embedded package attachments, and optional sidecar PNGs.
/// Capture must run on the UI dispatcher (call from user action / command handler).
/// </summary>
public static class MeasurementScreenshotService
{
    /// <summary>
    /// Holds 0 when idle and 1 while a capture runs; it is only changed through Interlocked, so two
    /// callers cannot both see it free.
    /// </summary>
    private static int _captureGate;

    /// <summary>
    /// Returns true only for the caller that flips 0 to 1; a caller that gets true must later call
    /// ExitCaptureGate.
    /// </summary>
    public static bool TryEnterCaptureGate() =>
        Interlocked.CompareExchange(ref _captureGate, 1, 0) == 0;

    public static void ExitCaptureGate() =>
        Interlocked.Exchange(ref _captureGate, 0);

    /// <summary>
    /// Produces PNG attachments for the export bundle.
    /// Combines optional <see cref="GalbevelMeasurementExportOptions.Attachments"/> with newly captured images per options flags.
    /// </summary>
    public static IReadOnlyList<GalbevelAttachmentDto> CaptureForExport(
        Window? mainWindow,
        IReadOnlyList<MeasurementSnapshot> snapshotsForImages,
        GalbevelMeasurementExportOptions options)
    {
        // A second concurrent or re-entrant call fails at once instead of waiting; the throw
        // happens before the try, so it does not release another caller's gate.
        if (!TryEnterCaptureGate())
        {
            throw new InvalidOperationException("Another image capture is already running.");
        }

        try
        {
            var list = new List<GalbevelAttachmentDto>();

            if (options.Attachments is { Count: > 0 })
            {
                // Supplied attachments with null or empty Data are dropped silently.
                list.AddRange(options.Attachments.Where(a => a.Data is { Length: > 0 }));
            }

            if (!options.CaptureMeasurementScreen &&
                !options.CaptureChartsOnly &&
                !options.CaptureSelectedSnapshots)
            {
                // With no capture flags set, no window is needed, but the supplied attachments
                // still get cleaned, unique names.
                return DeduplicateFileNames(list);
            }

            // An explicit window wins, otherwise the application's main window is used; in either
            // case it must be a MainWindow.
            var main = mainWindow as MainWindow ?? Application.Current?.MainWindow as MainWindow;
            if (main is null)
            {
                throw new InvalidOperationException("MainWindow is not available for PNG capture.");
            }

            // Layout is updated and the render flush helper is called before any capture, so the
            // element sizes are current.
            main.UpdateLayout();
            WpfVisualPngCaptureService.FlushDispatcherRender();

            if (options.CaptureMeasurementScreen)
            {
                // Falls back from the workspace element to the shell element to the whole window,
                // so this capture always has a target.
                var root =
                    ResolveNamedElement(main, "MeasurementWorkspaceRoot") ??
                    ResolveNamedElement(main, "RootShell") ??
                    (FrameworkElement)main;

                var att = WpfVisualPngCaptureService.CaptureElement(
                    root,
                    "measurement-screen.png",
                    GalbevelAttachmentKind.MeasurementScreen,
                    "Current measurement screen",
                    captureSource: root.Name is { Length: > 0 } ? root.Name : "MainWindow");
                // Empty bytes or a non-positive size aborts the whole export, and the message
                // names the file.
                EnsureNonEmptyPng(att, "measurement-screen.png");
                list.Add(att);
            }

            if (options.CaptureChartsOnly)
            {
                // Unlike the screen capture, the charts capture has no fallback element.
                var chartsRoot = ResolveNamedElement(main, "MeasurementChartsCaptureRoot");
                if (chartsRoot is null)
                {
                    throw new InvalidOperationException(
                        "MeasurementChartsCaptureRoot not found — cannot capture charts PNG.");
                }

                var att = WpfVisualPngCaptureService.CaptureElement(
                    chartsRoot,
                    "charts.png",
                    GalbevelAttachmentKind.ChartsOnly,
                    "Phase / Magnitude charts",
                    captureSource: "MeasurementChartsCaptureRoot");
                EnsureNonEmptyPng(att, "charts.png");
                list.Add(att);
            }

            if (options.CaptureSelectedSnapshots)
            {
                if (snapshotsForImages.Count == 0)
                {
                    throw new InvalidOperationException(
                        "No snapshots available for snapshot PNG capture.");
                }

                // The index is 1-based and follows list order, giving names such as
                // snapshots/FULL_1.png.
                var idx = 1;
                foreach (var snap in snapshotsForImages)
                {
                    var rel = SnapshotChartPngExportService.BuildSnapshotFileName(snap, idx);
                    var att = SnapshotChartPngExportService.RenderSnapshotAttachment(snap, rel);
                    EnsureNonEmptyPng(att, rel);
                    list.Add(att);
                    idx++;
                }
            }

            // Checks that each requested kind has at least one non-empty attachment; a
            // caller-supplied attachment of that kind also satisfies the check.
            ValidateRequestedCapturesPresent(options, list);
            return DeduplicateFileNames(list);
        }
        finally
        {
            // The gate is released on every exit from the try, including the exceptions above, so
            // a failed capture does not block later ones.
            ExitCaptureGate();
        }
    }

    /// <summary>
    /// Uses the same test that the sidecar writer uses as its filter. An attachment counts when it
    /// has bytes and is one of the four capture kinds, or when its content type starts with image/,
    /// whatever its kind.
    /// </summary>
    public static int CountEmbeddedPngAttachments(IEnumerable<GalbevelAttachmentDto> attachments) =>
        attachments.Count(IsEmbeddedCaptureOrImage);

    /// <summary>Embedded PNG payload per attachment (capture kinds or legacy image content type).</summary>
    public static bool IsEmbeddedCaptureOrImage(GalbevelAttachmentDto a) =>
        a.Data is { Length: > 0 } &&
        (a.Kind is GalbevelAttachmentKind.MeasurementScreen or GalbevelAttachmentKind.ChartsOnly or GalbevelAttachmentKind.SnapshotChart or GalbevelAttachmentKind.UserPhoto ||
         (!string.IsNullOrWhiteSpace(a.ContentType) &&
          a.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Writes each embedded capture as a standalone PNG next to the package (same base name pattern).</summary>
    public static void WriteSidecarPngsBesidePackage(
        string packageFilePath,
        IReadOnlyList<GalbevelAttachmentDto> attachments)
    {
        // When the path yields no directory, the files go to the current directory.
        var dir = Path.GetDirectoryName(packageFilePath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(packageFilePath);

        foreach (var att in attachments.Where(IsEmbeddedCaptureOrImage))
        {
            var kindLabel = ResolveSidecarSuffix(att);
            // For example, package run.zip with a charts capture gives run_charts.png.
            var fileName = SanitizeFileName(baseName + "_" + kindLabel + ".png");
            File.WriteAllBytes(Path.Combine(dir, fileName), att.Data!);
        }
    }

    /// <summary>
    /// Snapshot charts use their file stem, so snapshots/SUB_2.png gives SUB_2; for other kinds
    /// slashes are flattened, so the folder name becomes part of the stem.
    /// </summary>
    public static string ResolveSidecarSuffix(GalbevelAttachmentDto att) =>
        att.Kind switch
        {
            GalbevelAttachmentKind.MeasurementScreen => "screen",
            GalbevelAttachmentKind.ChartsOnly => "charts",
            GalbevelAttachmentKind.SnapshotChart => SnapshotSidecarToken(att.FileName),
            GalbevelAttachmentKind.UserPhoto => "user_" + Path.GetFileNameWithoutExtension(att.FileName),
            _ => Path.GetFileNameWithoutExtension(att.FileName.Replace('/', '_')),
        };

    private static string SnapshotSidecarToken(string relativePath)
    {
        var stem = Path.GetFileNameWithoutExtension(relativePath.Replace('\\', '/'));
        return string.IsNullOrWhiteSpace(stem) ? "snapshot" : stem;
    }

    private static void EnsureNonEmptyPng(GalbevelAttachmentDto att, string label)
    {
        // Shared check for every newly captured image; supplied attachments are not passed through
        // it.
        if (att.Data is not { Length: > 0 })
        {
            throw new InvalidOperationException("PNG capture produced empty bytes: " + label);
        }

        if (att.Width <= 0 || att.Height <= 0)
        {
            throw new InvalidOperationException("PNG capture has invalid size: " + label);
        }
    }

    private static void ValidateRequestedCapturesPresent(
        GalbevelMeasurementExportOptions options,
        List<GalbevelAttachmentDto> list)
    {
        if (options.CaptureMeasurementScreen &&
            !list.Any(a => a.Kind == GalbevelAttachmentKind.MeasurementScreen && a.Data.Length > 0))
        {
            throw new InvalidOperationException(
                "Requested measurement-screen.png was not created.");
        }

        if (options.CaptureChartsOnly &&
            !list.Any(a => a.Kind == GalbevelAttachmentKind.ChartsOnly && a.Data.Length > 0))
        {
            throw new InvalidOperationException(
                "Requested charts.png was not created.");
        }

        if (options.CaptureSelectedSnapshots &&
            !list.Any(a => a.Kind == GalbevelAttachmentKind.SnapshotChart && a.Data.Length > 0))
        {
            throw new InvalidOperationException(
                "Requested snapshot PNG images were not created.");
        }
    }

    /// <summary>
    /// Tries the root itself, then its name scope through FindName, then a depth-first walk of the
    /// visual tree.
    /// </summary>
    private static FrameworkElement? ResolveNamedElement(DependencyObject root, string name)
    {
        if (root is FrameworkElement fe)
        {
            if (string.Equals(fe.Name, name, StringComparison.Ordinal))
            {
                return fe;
            }

            if (fe.FindName(name) is FrameworkElement direct)
            {
                return direct;
            }
        }

        return FindDescendantByName(root, name);
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order; elements that are not in the
    /// visual tree are not reached.
    /// </summary>
    private static FrameworkElement? FindDescendantByName(DependencyObject root, string name)
    {
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && string.Equals(fe.Name, name, StringComparison.Ordinal))
            {
                return fe;
            }

            var deep = FindDescendantByName(child, name);
            if (deep is not null)
            {
                return deep;
            }
        }

        return null;
    }

    private static List<GalbevelAttachmentDto> DeduplicateFileNames(List<GalbevelAttachmentDto> source)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in source)
        {
            // Names are cleaned first, so the uniqueness test runs on the final form of each name.
            var san = AttachmentImageMetadataFactory.SanitizeRelativePath(a.FileName);
            var candidate = san;
            var n = 1;
            // Collisions are compared case-insensitively and get -1, -2 and so on before the
            // extension; after charts.png, a second CHARTS.png becomes CHARTS-1.png.
            while (!used.Add(candidate))
            {
                var ext = Path.GetExtension(san);
                var baseName = san[..^ext.Length];
                candidate = $"{baseName}-{n}{ext}";
                n++;
            }

            // The attachments are changed in place, including the caller-supplied ones taken from
            // the options.
            a.FileName = candidate;
        }

        return source;
    }

    private static string SanitizeFileName(string name)
    {
        // Characters that are invalid in a file name on the current OS become '_'; a result that
        // is blank after trimming becomes image.png.
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray();
        var s = new string(chars).Trim();
        return s.Length == 0 ? "image.png" : s;
    }
}
