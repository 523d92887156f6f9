/*
 * Turns a stored measurement snapshot into a PNG attachment by drawing it on a newly built chart
 * model. BuildModel constructs an OxyPlot model from the snapshot's magnitude and phase arrays and
 * the current chart style. RenderSnapshotAttachment exports that model at a fixed size and the
 * style's DPI, then wraps the bytes through AttachmentImageMetadataFactory with a caption and the
 * snapshot id. BuildSnapshotFileName supplies the zip path the capture service uses for each
 * snapshot.
 */
using System.IO;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MineLix.Models;
using MineLix.Models.MeasurementPackage;
using MineLix.Services.Ui;

namespace MineLix.Services.Imaging;

/// <summary>
/// Renders a snapshot to PNG via a cloned PlotModel — never borrows the live OxyPlot in MainWindow.
/// </summary>
public static class SnapshotChartPngExportService
{
    public static GalbevelAttachmentDto RenderSnapshotAttachment(MeasurementSnapshot snap, string relativeFileName)
    {
        var style = ChartVisualStyle.Current;
        // Width and height are fixed and passed both to the exporter and to the attachment record,
        // regardless of the snapshot.
        var w = 1600;
        var h = 1000;
        // The style's DPI is rounded to a whole number for the exporter, and the same value is
        // recorded as both DpiX and DpiY.
        var dpi = (int)Math.Round(style.SnapshotExportDpi);

        var model = BuildModel(snap, style);

        var exporter = new PngExporter
        {
            Width = w,
            Height = h,
            Resolution = dpi,
        };

        using var ms = new MemoryStream();
        exporter.Export(model, ms);
        var bytes = ms.ToArray();

        // Prefer the effective delay captured with the snapshot.
        var effDelay = snap.NoiseTfEffectiveDelayMsAtCapture ?? snap.DelayMs;
        // The delay is shown with up to three decimals in invariant culture, e.g. "2.5 ms", or as
        // a dash when neither delay is set; the timestamp is converted to local time.
        var caption = $"{snap.Name} · {snap.MeasurementMode} · EffDelay={(effDelay is { } v ? v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " ms" : "—")} · {snap.TimestampUtc.ToLocalTime():yyyy-MM-dd HH:mm}";

        // The snapshot id is stored as 32 hex digits without hyphens, the same format used for
        // AttachmentId.
        return AttachmentImageMetadataFactory.Create(
            relativeFileName,
            GalbevelAttachmentKind.SnapshotChart,
            bytes,
            w,
            h,
            dpi,
            dpi,
            caption,
            "oxyplot_snapshot_clone",
            relatedSnapshotIds: new[] { snap.Id.ToString("N") });
    }

    public static string BuildSnapshotFileName(MeasurementSnapshot snap, int index)
    {
        // The role only matters when the profile is neither Full nor Sub.
        var role = snap.DisplayRole switch
        {
            SnapshotDisplayRole.FullReference => "FULL",
            SnapshotDisplayRole.SubAdjust => "SUB",
            _ => "SNAP",
        };
        var profile = snap.MeasurementProfile switch
        {
            SnapshotMeasurementProfile.Full => "FULL",
            SnapshotMeasurementProfile.Sub => "SUB",
            _ => role,
        };
        // Keep "Mode" out of the filename (profile + index is enough).
        var token = AttachmentImageMetadataFactory.SanitizeRelativePath($"{profile}_{index}");
        // Produces names such as snapshots/SUB_3.png; these tokens already contain only allowed
        // characters.
        return "snapshots/" + token + ".png";
    }

    internal static PlotModel BuildModel(MeasurementSnapshot snap, ChartVisualStyle? style = null)
    {
        // When no style is passed, the current global style is used.
        style ??= ChartVisualStyle.Current;
        var effDelay = snap.NoiseTfEffectiveDelayMsAtCapture ?? snap.DelayMs;
        var sub = $"{snap.MeasurementMode} · Profile={snap.MeasurementProfile} · EffDelay={(effDelay is { } v ? v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " ms" : "—")} · {snap.TimestampUtc.ToLocalTime():yyyy-MM-dd HH:mm}";

        var model = new PlotModel
        {
            Title = snap.Name,
            Subtitle = sub,
            Background = style.BackgroundColor,
            TextColor = style.AxisTextColor,
            PlotAreaBorderColor = style.PlotBorderColor,
            PlotAreaBackground = style.BackgroundColor,
            TitleFontSize = 18,
            SubtitleFontSize = 12,
        };

        // The frequency axis is fixed to 20 Hz–20 kHz on a log scale, whatever range the data
        // covers.
        model.Axes.Add(new LogarithmicAxis
        {
            Position = AxisPosition.Bottom,
            Title = "Frequency (Hz)",
            Minimum = 20,
            Maximum = 20000,
            Base = 10,
            TextColor = style.AxisTextColor,
            TicklineColor = style.TickLineColor,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = style.GridMajorColor,
            MinorGridlineStyle = LineStyle.Solid,
            MinorGridlineColor = style.GridMinorColor,
        });

        // The magnitude axis has no fixed limits and is keyed so the magnitude series can bind to
        // it.
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "Magnitude (dB)",
            Key = "mag",
            TextColor = style.AxisTextColor,
            TicklineColor = style.TickLineColor,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = style.GridMajorColor,
            MinorGridlineStyle = LineStyle.Solid,
            MinorGridlineColor = style.GridMinorColor,
        });

        // Noise TF snapshots get a fixed, heavier trace weight.
        var noiseTfBand = MeasurementSnapshotOverlayHelper.IsNoiseTfSnapshot(snap);
        MeasurementSnapshotOverlayHelper.ResolveTraceColors(snap, out var magBase, out var phaseBase);
        // PNG exports always draw traces at full opacity.
        var magC = style.WithFullOpacity(magBase);
        var phC = style.WithFullOpacity(phaseBase);
        // Noise TF snapshots use a fixed thickness of 1.8 for both traces; other snapshots take
        // separate magnitude and phase thicknesses from the style.
        var magAmp = noiseTfBand ? 1.8 : style.SnapshotLineThickness;
        var phAmp = noiseTfBand ? 1.8 : style.SnapshotPhaseLineThickness;

        var f = snap.MagnitudeFrequenciesHz;
        if (f is { Length: > 0 })
        {
            var m = snap.MagnitudeDb;
            // The series is skipped when magnitude data is missing or its length differs from the
            // frequency array, because points are paired by index.
            if (m is { Length: > 0 } && f.Length == m.Length)
            {
                var ls = new LineSeries
                {
                    Title = "Magnitude",
                    Color = magC,
                    StrokeThickness = magAmp,
                    YAxisKey = "mag",
                    MarkerType = style.MarkerStyle,
                    EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
                };
                for (var i = 0; i < f.Length; i++)
                {
                    // Non-positive frequencies cannot sit on the log axis, and NaN or infinite
                    // values are dropped; the remaining points keep their order.
                    if (f[i] > 0 && double.IsFinite(m[i]))
                    {
                        ls.Points.Add(new DataPoint(f[i], m[i]));
                    }
                }

                model.Series.Add(ls);
            }
        }

        var pf = snap.PhaseFrequenciesHz;
        if (pf is { Length: > 0 })
        {
            var p = snap.PhaseDegrees;
            if (p is { Length: > 0 } && pf.Length == p.Length)
            {
                // The right-hand phase axis is added only when the phase data is usable, and it is
                // fixed to -180..180 degrees.
                model.Axes.Add(new LinearAxis
                {
                    Position = AxisPosition.Right,
                    Title = "Phase (°)",
                    Key = "phase",
                    TextColor = style.AxisTextColor,
                    TicklineColor = style.TickLineColor,
                    Minimum = -180,
                    Maximum = 180,
                });

                var ls = new LineSeries
                {
                    Title = "Phase",
                    Color = phC,
                    StrokeThickness = phAmp,
                    YAxisKey = "phase",
                    MarkerType = style.MarkerStyle,
                    EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
                };
                for (var i = 0; i < pf.Length; i++)
                {
                    if (pf[i] > 0 && double.IsFinite(p[i]))
                    {
                        ls.Points.Add(new DataPoint(pf[i], p[i]));
                    }
                }

                model.Series.Add(ls);
            }
        }

        // A new model is built on every call, so each export gets its own model.
        return model;
    }
}
