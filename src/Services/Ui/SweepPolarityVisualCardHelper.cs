/*
 * Builds the data for a polarity mini card on a 120×48 canvas from a SweepPolarityResult: the
 * verdict kind, the accent, an impulse direction of +1, -1 or 0, a mode hint, and two polylines.
 * BuildWaveformLayers maps every preview sample through ToCanvasPoint into the side-lobe layer. It
 * then maps a window of samples around the main peak into a second layer that overlays the first
 * on the same x scale. The stroke helpers map a kind, an accent or a direction to one of four
 * colors. The mute flag is kept only for positive and negative verdicts.
 */
using System;
using System.Windows;
using System.Windows.Media;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Polarity verdict + normalized direct-IR waveform for mini cards and the verdict banner.
/// </summary>
public static class SweepPolarityVisualCardHelper
{
    public const double CanvasWidth = 120;
    public const double CanvasHeight = 48;
    /// <summary>
    /// Half of CanvasHeight, so a zero sample sits on the vertical center line.
    /// </summary>
    public const double MidY = 24;
    /// <summary>About MidY * 0.8 — waveform nearly fills 48px.</summary>
    public const double AmplitudeScale = 19.200000000000003;
    /// <summary>
    /// Minimum number of samples drawn on each side of the peak; longer previews widen this window.
    /// </summary>
    public const int MainPeakHalfWidth = 3;
    public const double SideLobeThickness = 0.9;
    public const double MainPeakThickness = 2.2;
    public const double SideLobeOpacity = 0.4;

    public static readonly Color ColorPositive = Color.FromRgb(0x00, 0xE6, 0x76);
    public static readonly Color ColorNegative = Color.FromRgb(0xFF, 0x17, 0x44);
    public static readonly Color ColorMixed = Color.FromRgb(0xF5, 0xC5, 0x42);
    public static readonly Color ColorUnknown = Color.FromRgb(0x8A, 0x96, 0xA3);

    public sealed record Model(
        MeasuredPolarityKind Kind,
        SweepDelayOverlayPolarityAccentKind Accent,
        int ImpulseDirection,
        string ModeHint,
        PointCollection SideLobePoints,
        PointCollection MainPeakPoints,
        bool HasWaveform,
        int MainPeakIndex,
        bool MuteWaveformColor);

    /// <summary>
    /// Returns empty collections rather than null, with HasWaveform false and a peak index of -1.
    /// </summary>
    public static Model Unknown(string modeHint = "")
        => new(
            MeasuredPolarityKind.Unknown,
            SweepDelayOverlayPolarityAccentKind.Neutral,
            0,
            modeHint,
            new PointCollection(),
            new PointCollection(),
            false,
            -1,
            false);

    public static Model From(SweepPolarityResult? polarity)
    {
        // The hint is computed before the null check, so a null result yields an empty hint.
        string modeHint = polarity == null
            ? string.Empty
            : SweepPolarityTargetCatalog.FormatCardHint(
                polarity.SelectedTargetMode,
                polarity.ResolvedTargetMode);

        if (polarity == null)
            return Unknown(modeHint);

        // A missing preview is replaced with Empty, so it goes through the same path as an invalid
        // one.
        SweepPolarityDirectIrPreview preview = polarity.PrimaryDirectIrPreview ?? SweepPolarityDirectIrPreview.Empty;
        BuildWaveformLayers(preview, out PointCollection sideLobePoints, out PointCollection mainPeakPoints, out int mainPeakIndex);
        // Needs at least two side-lobe points; BuildWaveformLayers leaves the layer empty when
        // there are fewer than two samples.
        bool hasWaveform = preview.HasValidWaveform && sideLobePoints.Count > 1;
        // This flag is used only in the Positive and Negative arms; Mixed and the default arm
        // force it to false.
        bool mute = polarity.MuteMiniIrWaveformColor;

        // ImpulseDirection is 1 for Positive, -1 for Negative and 0 otherwise, which matches the
        // cases in StrokeForDirection.
        return polarity.DetectedPolarity switch
        {
            MeasuredPolarityKind.Positive => new Model(
                MeasuredPolarityKind.Positive,
                SweepDelayOverlayPolarityAccentKind.Positive,
                1,
                modeHint,
                sideLobePoints,
                mainPeakPoints,
                hasWaveform,
                mainPeakIndex,
                mute),
            MeasuredPolarityKind.Negative => new Model(
                MeasuredPolarityKind.Negative,
                SweepDelayOverlayPolarityAccentKind.Negative,
                -1,
                modeHint,
                sideLobePoints,
                mainPeakPoints,
                hasWaveform,
                mainPeakIndex,
                mute),
            MeasuredPolarityKind.Mixed => new Model(
                MeasuredPolarityKind.Mixed,
                SweepDelayOverlayPolarityAccentKind.Mixed,
                0,
                modeHint,
                sideLobePoints,
                mainPeakPoints,
                hasWaveform,
                mainPeakIndex,
                false),
            _ => new Model(
                MeasuredPolarityKind.Unknown,
                SweepDelayOverlayPolarityAccentKind.Neutral,
                0,
                modeHint,
                sideLobePoints,
                mainPeakPoints,
                hasWaveform,
                mainPeakIndex,
                false)
        };
    }

    public static Color StrokeForKind(MeasuredPolarityKind kind)
        => kind switch
        {
            MeasuredPolarityKind.Positive => ColorPositive,
            MeasuredPolarityKind.Negative => ColorNegative,
            MeasuredPolarityKind.Mixed => ColorMixed,
            _ => ColorUnknown
        };

    public static Color StrokeForAccent(SweepDelayOverlayPolarityAccentKind accent)
        => accent switch
        {
            SweepDelayOverlayPolarityAccentKind.Positive => ColorPositive,
            SweepDelayOverlayPolarityAccentKind.Negative => ColorNegative,
            SweepDelayOverlayPolarityAccentKind.Mixed => ColorMixed,
            _ => ColorUnknown
        };

    /// <summary>
    /// Any value other than 1 or -1, including 0, gives the unknown color.
    /// </summary>
    public static Color StrokeForDirection(int impulseDirection)
        => impulseDirection switch
        {
            1 => ColorPositive,
            -1 => ColorNegative,
            _ => ColorUnknown
        };

    /// <summary>Converts preview samples to side-lobe + main-peak polylines.</summary>
    public static void BuildWaveformLayers(
        SweepPolarityDirectIrPreview? preview,
        out PointCollection sideLobePoints,
        out PointCollection mainPeakPoints,
        out int mainPeakIndex)
    {
        sideLobePoints = new PointCollection();
        mainPeakPoints = new PointCollection();
        mainPeakIndex = -1;

        // An early return leaves both layers empty and mainPeakIndex at -1.
        if (preview == null || !preview.HasValidWaveform || preview.Samples.Count < 2)
            return;

        int n = preview.Samples.Count;
        mainPeakIndex = preview.MainPeakIndex;
        // An out-of-range peak index falls back to the middle sample, for example 4 when n is 9
        // and also 4 when n is 10.
        if (mainPeakIndex < 0 || mainPeakIndex >= n)
            mainPeakIndex = (n - 1) / 2;

        // Draw the whole IR as the "side lobe" reference polyline (full context).
        for (int i = 0; i < n; i++)
        {
            double signed = preview.Samples[i];
            sideLobePoints.Add(ToCanvasPoint(i, n, signed));
        }

        // Main peak sample with a few context samples on each side, scaled with the preview length.
        int half = Math.Max(MainPeakHalfWidth, (int)Math.Round(MainPeakHalfWidth * n / 65.0));
        // The window is clipped at both ends, so a peak at index 1 with a half-width of 3 draws
        // indices 0 through 4.
        int start = Math.Max(0, mainPeakIndex - half);
        int end = Math.Min(n - 1, mainPeakIndex + half);
        for (int i = start; i <= end; i++)
        {
            double signed = preview.Samples[i];
            // Uses the same n as the side-lobe layer, so the peak segment lands exactly on top of
            // the full polyline.
            mainPeakPoints.Add(ToCanvasPoint(i, n, signed));
        }
    }

    /// <summary>Legacy helper — same as side lobe layer for older call sites.</summary>
    public static PointCollection BuildWaveformPoints(SweepPolarityDirectIrPreview? preview)
    {
        // Only the side-lobe layer is returned; the peak layer and index are discarded.
        BuildWaveformLayers(preview, out PointCollection sideLobe, out _, out _);
        return sideLobe;
    }

    /// <summary>
    /// Ánh xạ mẫu #<paramref name="i"/> trong <paramref name="n"/> mẫu sang Canvas:
    /// X dãn đều trên <see cref="CanvasWidth"/>, Y lệch từ <see cref="MidY"/> theo <see cref="AmplitudeScale"/>.
    /// <c>n == 1</c> đặt giữa canvas.
    /// </summary>
    private static Point ToCanvasPoint(int i, int n, double signedSample)
    {
        // Sample 0 maps to x=0 and sample n-1 maps to x=120.
        double x = n == 1 ? CanvasWidth / 2 : (i / (double)(n - 1)) * CanvasWidth;
        // Canvas y grows downward, so positive samples rise: 1.0 maps to y=4.8 and -1.0 to y=43.2.
        // Samples beyond ±1.25 fall outside the range 0–48.
        double y = MidY - signedSample * AmplitudeScale;
        return new Point(x, y);
    }
}
