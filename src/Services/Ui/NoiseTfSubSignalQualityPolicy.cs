using System.Globalization;

namespace MineLix.Services.Ui;

/// <summary>
/// Sub signal quality evaluation over the 35–140 Hz window.
///
/// Bins inside the window that pass the magnitude gate are "potential" bins; those with a
/// valid γ² in [0, 1] are "active". The score combines the median and the 25th percentile
/// of the active γ² values.
/// </summary>
public static class NoiseTfSubSignalQualityPolicy
{
    /// <summary>Lower bound of the sub evaluation window (inclusive).</summary>
    public const double EvaluationLowHz = 35.0;

    /// <summary>Upper bound of the sub evaluation window (inclusive).</summary>
    public const double EvaluationHighHz = 140.0;

    /// <summary>
    /// Magnitude gate: keep bins within this many dB of the in-window magnitude peak.
    /// Example: peak +6 dB → bins with mag &lt; −19 dB are gated out. Bins without magnitude data
    /// skip the magnitude gate (potential bins remain the full in-window set).
    /// </summary>
    public const double MagPeakRelativeDb = 25.0;

    /// <summary>
    /// Minimum "active" bins required for the evaluation. Fewer than this and the result is
    /// <c>IsValid == false</c>.
    /// </summary>
    public const int MinimumActiveBins = 5;

    /// <summary>Active-bin coverage threshold for Preview.</summary>
    public const double PreviewCoverageMin = 0.6;

    /// <summary>Active-bin coverage threshold for Trusted.</summary>
    public const double TrustedCoverageMin = 0.75;

    /// <summary>Score01 weights: 0.7 * median01 + 0.3 * p25_01.</summary>
    public const double ScoreMedianWeight = 0.7;
    /// <summary>
    /// The weights sum to 1, so γ² values in [0, 1] keep the score in [0, 1]. Example: median 0.8
    /// and p25 0.6 give 0.56 + 0.18 = 0.74.
    /// </summary>
    public const double ScoreP25Weight = 0.3;

    /// <summary>Score thresholds for good and excellent signal quality.</summary>
    public const double GoodScoreMin = 0.6;
    public const double ExcellentScoreMin = 0.85;

    private static long _lastDiagTicks;

    /// <param name="frequenciesHz">
    /// Raw FFT bin centers. May be empty (TF buffer cleared) — returns an invalid evaluation.
    /// </param>
    /// <param name="coherenceGamma2">γ² per bin. Must be the same length as <paramref name="frequenciesHz"/>.</param>
    /// <param name="magnitudeDb">
    /// Optional magnitude trace per bin (dB). When present, used as the magnitude gate.
    /// </param>
    public static Evaluation Evaluate(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> coherenceGamma2,
        IReadOnlyList<double>? magnitudeDb = null)
    {
        int nFreq = frequenciesHz.Count;
        int nCoh = coherenceGamma2.Count;

        // The empty check runs before the length check, so 0 frequencies against 3 coherence
        // values reports "empty" with LengthMismatch false.
        if (nFreq == 0 || nCoh == 0)
        {
            return Invalid(nFreq, nCoh, lengthMismatch: false, reason: "empty TF bins");
        }

        bool lengthMismatch = nFreq != nCoh;
        if (lengthMismatch)
        {
            // Never silently truncate.
            return Invalid(nFreq, nCoh, lengthMismatch: true, reason: "frequency/coherence length mismatch");
        }

        // A magnitude length mismatch also sets LengthMismatch, so that flag does not mean only
        // frequency against coherence.
        if (magnitudeDb is not null && magnitudeDb.Count != nFreq)
        {
            return Invalid(nFreq, nCoh, lengthMismatch: true, reason: "frequency/magnitude length mismatch");
        }

        // Pass 1 — locate the in-window magnitude peak (if magnitude data is available).
        double magPeakDb = double.NegativeInfinity;
        int rawInWindow = 0;
        for (int i = 0; i < nFreq; i++)
        {
            double f = frequenciesHz[i];
            // Both window bounds are inclusive. Non-finite frequencies are skipped, and so are
            // never counted in any bin total.
            if (!double.IsFinite(f) || f < EvaluationLowHz || f > EvaluationHighHz) continue;
            rawInWindow++;
            if (magnitudeDb is not null)
            {
                double m = magnitudeDb[i];
                if (double.IsFinite(m) && m > magPeakDb) magPeakDb = m;
            }
        }

        // If every in-window magnitude is non-finite, the peak stays −∞ and the gate is turned
        // off. All in-window bins then become potential.
        bool magGateAvailable = magnitudeDb is not null && double.IsFinite(magPeakDb);
        double magThreshold = magGateAvailable ? magPeakDb - MagPeakRelativeDb : double.NaN;

        // Pass 2 — collect potential and active γ² values.
        // "Potential" = in-window AND magnitude gate would not reject (when gate data exists).
        // "Active"    = potential AND γ² in [0, 1].
        var potentialIndices = new List<int>(rawInWindow);
        var activeValues = new List<double>(rawInWindow);
        for (int i = 0; i < nFreq; i++)
        {
            double f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < EvaluationLowHz || f > EvaluationHighHz) continue;

            // With the gate on, a bin whose magnitude is non-finite is rejected even though its
            // frequency is in the window.
            bool passesMag = true;
            if (magGateAvailable)
            {
                double m = magnitudeDb![i];
                passesMag = double.IsFinite(m) && m >= magThreshold;
            }
            if (!passesMag) continue;

            potentialIndices.Add(i);
            double g = coherenceGamma2[i];
            // A NaN or out-of-range γ² keeps the bin potential but not active, so it lowers
            // coverage. Example: 8 active of 10 potential gives 0.8.
            if (double.IsFinite(g) && g >= 0.0 && g <= 1.0)
            {
                activeValues.Add(g);
            }
        }

        int potentialCount = potentialIndices.Count;
        int measuredCount = activeValues.Count;

        // This also guarantees a nonzero divisor for the coverage ratios below.
        if (potentialCount <= 0)
        {
            return Invalid(
                nFreq,
                nCoh,
                lengthMismatch: false,
                reason: "no potential active bins (energy) in 35–140 Hz");
        }

        // Coverage is still reported on this invalid result. Example: 3 active of 6 potential
        // gives 0.5 alongside NaN statistics.
        if (measuredCount < MinimumActiveBins)
        {
            return new Evaluation(
                IsValid: false,
                LengthMismatch: false,
                Score01: double.NaN,
                ArithmeticMean01: double.NaN,
                Median01: double.NaN,
                P10_01: double.NaN,
                P25_01: double.NaN,
                Min01: double.NaN,
                Max01: double.NaN,
                RawFrequencyBinCount: nFreq,
                RawCoherenceBinCount: nCoh,
                SelectedBinCount: rawInWindow,
                PotentialActiveBins: potentialCount,
                MeasuredActiveBins: measuredCount,
                ActiveCoverageRatio: (double)measuredCount / potentialCount,
                RejectionReason: $"insufficient active bins ({measuredCount} < {MinimumActiveBins})");
        }

        // Aggregate over MEASURED active bins only. Sorting makes percentile math
        // independent of FFT bin ordering; callers' collections are never mutated.
        activeValues.Sort();

        double median = PercentileSorted(activeValues, 0.5);
        double p10 = PercentileSorted(activeValues, 0.1);
        double p25 = PercentileSorted(activeValues, 0.25);
        double min = activeValues[0];
        double max = activeValues[^1];
        double sum = 0.0;
        for (int i = 0; i < activeValues.Count; i++) sum += activeValues[i];
        double mean = sum / activeValues.Count;

        double score = Clamp01(ScoreMedianWeight * median + ScoreP25Weight * p25);
        double coverage = (double)measuredCount / potentialCount;

        return new Evaluation(
            IsValid: true,
            LengthMismatch: false,
            Score01: score,
            ArithmeticMean01: mean,
            Median01: median,
            P10_01: p10,
            P25_01: p25,
            Min01: min,
            Max01: max,
            RawFrequencyBinCount: nFreq,
            RawCoherenceBinCount: nCoh,
            SelectedBinCount: rawInWindow,
            PotentialActiveBins: potentialCount,
            MeasuredActiveBins: measuredCount,
            ActiveCoverageRatio: coverage,
            RejectionReason: string.Empty);
    }

    /// <summary>
    /// Project an <see cref="Evaluation"/> into the <see cref="NoiseTfBandEvaluationPolicy.BandStats"/> shape.
    /// </summary>
    public static NoiseTfBandEvaluationPolicy.BandStats ToBandStats(Evaluation e)
    {
        // A NaN MeanCoherence makes Resolve treat the band as not usable. Max is taken because
        // Invalid() zeroes the potential and selected counts, while the insufficient-bins path
        // keeps both.
        if (!e.IsValid)
        {
            return new NoiseTfBandEvaluationPolicy.BandStats(
                MeanCoherence: double.NaN,
                ActivePointCount: e.MeasuredActiveBins,
                InBandPointCount: Math.Max(e.PotentialActiveBins, e.SelectedBinCount),
                CoverageRatio: e.ActiveCoverageRatio,
                IsValid: false);
        }

        // MeanCoherence receives Score01, the weighted median/p25, not ArithmeticMean01. Resolve's
        // thresholds compare against this score.
        return new NoiseTfBandEvaluationPolicy.BandStats(
            MeanCoherence: e.Score01,
            ActivePointCount: e.MeasuredActiveBins,
            InBandPointCount: e.PotentialActiveBins,
            CoverageRatio: e.ActiveCoverageRatio,
            IsValid: true);
    }

    public static bool IsSignalQualityGood(Evaluation e)
        => e.IsValid && e.Score01 >= PreviewCoverageMin && e.ActiveCoverageRatio >= PreviewCoverageMin;

    /// <summary>
    /// Excellent needs score ≥ 0.85 and coverage ≥ 0.75. Both must hold.
    /// </summary>
    public static bool IsSignalQualityExcellent(Evaluation e)
        => e.IsValid && e.Score01 >= ExcellentScoreMin && e.ActiveCoverageRatio >= TrustedCoverageMin;

    /// <summary>
    /// Diagnostic hook for sub evaluation; currently writes nothing.
    /// </summary>
    public static void LogThrottled(
        Evaluation e,
        IReadOnlyList<double>? frequenciesHz = null,
        IReadOnlyList<double>? coherenceGamma2 = null,
        IReadOnlyList<double>? magnitudeDb = null)
    {
        _ = _lastDiagTicks;
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static Evaluation Invalid(int nFreq, int nCoh, bool lengthMismatch, string reason)
        => new(
            IsValid: false,
            LengthMismatch: lengthMismatch,
            Score01: double.NaN,
            ArithmeticMean01: double.NaN,
            Median01: double.NaN,
            P10_01: double.NaN,
            P25_01: double.NaN,
            Min01: double.NaN,
            Max01: double.NaN,
            RawFrequencyBinCount: nFreq,
            RawCoherenceBinCount: nCoh,
            SelectedBinCount: 0,
            PotentialActiveBins: 0,
            MeasuredActiveBins: 0,
            ActiveCoverageRatio: 0.0,
            RejectionReason: reason);

    private static double PercentileSorted(IReadOnlyList<double> sortedAscending, double p)
    {
        if (sortedAscending.Count == 0) return double.NaN;
        if (sortedAscending.Count == 1) return sortedAscending[0];
        p = Math.Clamp(p, 0.0, 1.0);
        // Linear interpolation between neighbouring sorted values. With 5 values, p = 0.1 gives
        // pos 0.4, or 0.6·v[0] + 0.4·v[1]. p = 0.25 gives pos 1.0, exactly v[1].
        double pos = p * (sortedAscending.Count - 1);
        int lo = (int)Math.Floor(pos);
        int hi = (int)Math.Ceiling(pos);
        if (lo == hi) return sortedAscending[lo];
        double w = pos - lo;
        return sortedAscending[lo] * (1.0 - w) + sortedAscending[hi] * w;
    }

    private static double Clamp01(double v)
    {
        // A NaN or infinite score becomes 0 rather than NaN, so threshold comparisons fail
        // cleanly.
        if (!double.IsFinite(v)) return 0.0;
        return Math.Clamp(v, 0.0, 1.0);
    }

    private static string Fmt(double v) => double.IsFinite(v) ? v.ToString("0.000", CultureInfo.InvariantCulture) : "nan";

    /// <summary>
    /// When IsValid is false, all statistics are NaN and RejectionReason is non-empty. When it is
    /// true, RejectionReason is empty.
    /// </summary>
    public readonly record struct Evaluation(
        bool IsValid,
        bool LengthMismatch,
        double Score01,
        double ArithmeticMean01,
        double Median01,
        double P10_01,
        double P25_01,
        double Min01,
        double Max01,
        int RawFrequencyBinCount,
        int RawCoherenceBinCount,
        int SelectedBinCount,
        int PotentialActiveBins,
        int MeasuredActiveBins,
        double ActiveCoverageRatio,
        string RejectionReason);
}
