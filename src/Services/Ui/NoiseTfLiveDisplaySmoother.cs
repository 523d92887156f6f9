/*
 * Smooths live magnitude and phase per bin with an exponential moving average whose state arrays
 * the caller owns and passes by ref; Reset drops that state so the next Apply reseeds it. Apply
 * copies the first frame, or any frame whose length differs from the state, straight into state
 * and output, and blends later frames in. Output arrays are reused when the caller supplies ones
 * of matching length.
 */
using System;

namespace MineLix.Services.Ui;

/// <summary>
/// Display-only EMA for live Noise TF points. Does not change measurement, averaging, or export.
/// </summary>
public static class NoiseTfLiveDisplaySmoother
{
    public const double DefaultAlpha = 0.28;

    public static void Reset(ref double[]? magState, ref double[]? phaseState)
    {
        magState = null;
        phaseState = null;
    }

    public static (double[] Mag, double[] Phase) Apply(
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double> phaseDegrees,
        ref double[]? magState,
        ref double[]? phaseState,
        double alpha = DefaultAlpha,
        double[]? reuseOutMag = null,
        double[]? reuseOutPhase = null)
    {
        var n = magnitudeDb.Count;
        // Empty or mismatched input is returned unsmoothed, and the state is left as it was.
        if (n == 0 || phaseDegrees.Count != n)
        {
            return (magnitudeDb as double[] ?? magnitudeDb.ToArray(),
                phaseDegrees as double[] ?? phaseDegrees.ToArray());
        }

        // Alpha is the weight given to the new sample: a held 0 dB with a 10 dB input and alpha
        // 0.28 moves to 2.8 dB.
        alpha = Math.Clamp(alpha, 0.05, 1.0);
        var memory = 1.0 - alpha;

        if (magState == null || magState.Length != n || phaseState == null || phaseState.Length != n)
        {
            magState = new double[n];
            phaseState = new double[n];
            UiPerformanceCounters.RecordPointBufferCreate(n * sizeof(double) * 2);
            for (var i = 0; i < n; i++)
            {
                magState[i] = magnitudeDb[i];
                phaseState[i] = phaseDegrees[i];
            }

            var outMag = EnsureOutBuffer(ref reuseOutMag, n);
            var outPhase = EnsureOutBuffer(ref reuseOutPhase, n);
            Array.Copy(magState, outMag, n);
            Array.Copy(phaseState, outPhase, n);
            return (outMag, outPhase);
        }

        var outMagFinal = EnsureOutBuffer(ref reuseOutMag, n);
        var outPhaseFinal = EnsureOutBuffer(ref reuseOutPhase, n);

        for (var i = 0; i < n; i++)
        {
            var rawM = magnitudeDb[i];
            var rawP = phaseDegrees[i];
            var prevM = magState[i];
            var prevP = phaseState[i];

            // A non-finite magnitude stores NaN, so the next finite value restarts the average
            // from that raw value.
            if (!double.IsFinite(rawM))
            {
                outMagFinal[i] = double.NaN;
                magState[i] = double.NaN;
            }
            else if (!double.IsFinite(prevM))
            {
                outMagFinal[i] = rawM;
                magState[i] = rawM;
            }
            else
            {
                var smoothed = memory * prevM + alpha * rawM;
                magState[i] = smoothed;
                outMagFinal[i] = smoothed;
            }

            // A non-finite phase shows the held phase but leaves the state unchanged.
            if (!double.IsFinite(rawP))
            {
                outPhaseFinal[i] = double.IsFinite(prevP) ? prevP : double.NaN;
                continue;
            }

            if (!double.IsFinite(prevP))
            {
                outPhaseFinal[i] = rawP;
                phaseState[i] = rawP;
                continue;
            }

            // Phase is blended along the shorter arc. Going from 170° toward -170°, the delta
            // wraps from -340° to +20°, giving 175.6°; any result past 180° is folded back into
            // range.
            var delta = rawP - prevP;
            while (delta > 180.0)
            {
                delta -= 360.0;
            }

            while (delta < -180.0)
            {
                delta += 360.0;
            }

            var smoothedP = prevP + alpha * delta;
            if (smoothedP > 180.0)
            {
                smoothedP -= 360.0;
            }
            else if (smoothedP < -180.0)
            {
                smoothedP += 360.0;
            }

            phaseState[i] = smoothedP;
            outPhaseFinal[i] = smoothedP;
        }

        return (outMagFinal, outPhaseFinal);
    }

    /// <summary>
    /// Returns the buffer unchanged when its length matches. Otherwise it allocates, counting a
    /// resize when an old non-empty buffer existed and a create otherwise.
    /// </summary>
    private static double[] EnsureOutBuffer(ref double[]? buffer, int n)
    {
        if (buffer != null && buffer.Length == n)
        {
            UiPerformanceCounters.RecordPointBufferReuse();
            return buffer;
        }

        if (buffer != null && buffer.Length != 0)
        {
            UiPerformanceCounters.RecordPointBufferResize(n * sizeof(double));
            UiPerformanceCounters.RecordCapacityGrowth();
        }
        else
        {
            UiPerformanceCounters.RecordPointBufferCreate(n * sizeof(double));
        }

        buffer = new double[n];
        return buffer;
    }
}
