namespace MineLix.Services.Ui;

/// <summary>
/// Display-only magnitude Y viewport: fixed ±24 dB default with optional pan on right-drag.
/// </summary>
public static class NoiseTfMagnitudeViewportPolicy
{
    public const double DefaultMinimumDb = -24.0;
    public const double DefaultMaximumDb = 24.0;
    /// <summary>
    /// A 48 dB span. Panning shifts this window and never resizes it.
    /// </summary>
    public const double DefaultSpanDb = DefaultMaximumDb - DefaultMinimumDb;

    public const double PanStepDb = 6.0;
    public const double PanOffsetMinDb = -180.0;
    public const double PanOffsetMaxDb = 180.0;

    public static double ClampPanOffset(double panOffsetDb)
    {
        return Math.Clamp(panOffsetDb, PanOffsetMinDb, PanOffsetMaxDb);
    }

    public static double ResetPan()
    {
        return 0.0;
    }

    public static double MoveViewUp(double panOffsetDb, double stepDb = PanStepDb)
    {
        // Only the size of the step is used; up always lowers the offset and down always raises
        // it.
        return ClampPanOffset(panOffsetDb - Math.Abs(stepDb));
    }

    public static double MoveViewDown(double panOffsetDb, double stepDb = PanStepDb)
    {
        return ClampPanOffset(panOffsetDb + Math.Abs(stepDb));
    }

    /// <summary>
    /// Maps right-drag delta (screen px, down positive) to Y pan in dB.
    /// Dragging down increases pan (shows higher dB values); returns clamped offset.
    /// </summary>
    public static double PanByScreenDelta(double panOffsetDb, double deltaScreenYPx, double plotHeightPx,
        double visibleSpanDb = DefaultSpanDb)
    {
        // Invalid geometry or span leaves the offset unchanged apart from clamping.
        if (!double.IsFinite(deltaScreenYPx) || !double.IsFinite(plotHeightPx) || plotHeightPx < 1.0 ||
            !double.IsFinite(visibleSpanDb) || visibleSpanDb <= 0.0)
        {
            return ClampPanOffset(panOffsetDb);
        }

        // For example, a 100 px drag on a 400 px plot showing 48 dB pans by +12 dB.
        var deltaDb = (deltaScreenYPx / plotHeightPx) * visibleSpanDb;
        return ClampPanOffset(panOffsetDb + deltaDb);
    }

    public static (double MinDb, double MaxDb) ResolveVisibleRange(double panOffsetDb)
    {
        var clamped = ClampPanOffset(panOffsetDb);
        // With a pan of 12, the range is −12 to 36 dB.
        return (DefaultMinimumDb + clamped, DefaultMaximumDb + clamped);
    }

    /// <summary>
    /// 0 = bottom edge, 1 = top edge for a data value in dB.
    /// </summary>
    public static double DataValueScreenFraction(double dataDb, double visibleMinDb, double visibleMaxDb)
    {
        if (!double.IsFinite(dataDb) || !double.IsFinite(visibleMinDb) || !double.IsFinite(visibleMaxDb))
        {
            return double.NaN;
        }

        var span = visibleMaxDb - visibleMinDb;
        if (span <= 0.0)
        {
            return double.NaN;
        }

        // Not clamped: values outside the range give fractions below 0 or above 1.
        return (dataDb - visibleMinDb) / span;
    }
}
