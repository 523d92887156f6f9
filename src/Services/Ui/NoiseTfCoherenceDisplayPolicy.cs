using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Wyłącza wiarygodność fazy i linię na wykresie na binach o niskim γ² (instrukcja 10 §8).
/// Metryka pomiaru pozostaje w silniku; tu tylko prezentacja.
/// </summary>
public static class NoiseTfCoherenceDisplayPolicy
{
    /// <summary>Domyślny próg wyświetlania (γ² ≥ 0,65).</summary>
    public const double DefaultBlankingThreshold = 0.65;

    /// <summary>Pasmo LF z wiarygodną fazą przy γ² ≥ ten próg (Smaart: „strong-LF” until Pro).</summary>
    public const double SubPhaseDisplayMinimumCoherence = 0.20;

    /// <summary>Tytuł serii overlay (strojenie AXES/graph order w UI).</summary>
    public const string OverlaySeriesTitle = "Coherence γ²";

    /// <summary>Klucz osi γ² po prawej stronie wykresu (stabilny wobec refresh i wielokrotnego addlabel).</summary>
    public const string AxisKey = "NoiseTfCoherenceAxis";

    /// <summary>Górny zakres LF „energii w paśmie” dla wykrywania LF-limited TF.</summary>
    public const double LfLimitedEnergyHighHz = 250.0;

    /// <summary>Minimalny udział binów o niskiej częstotliwości (do 250 Hz) wśród winning w paśmie dla flagi LF.</summary>
    public const double LfLimitedEnergyFractionMin = 0.70;

    /// <summary>Magnitude floor below the winning FFT bin used to help qualify the LF-limited passband.</summary>
    public const double MagPeakRelativeDbForPhaseBlank = 25.0;

    public static double ClampCoherence(double rawCoherence)
    {
        // Math.Clamp would turn +infinity into 1. Returning NaN here keeps non-finite input from
        // reading as perfect coherence.
        if (!double.IsFinite(rawCoherence)) return double.NaN;
        return Math.Clamp(rawCoherence, 0.0, 1.0);
    }

    /// <summary>
    /// Converts γ² to γ (square root of the clamped value).
    /// </summary>
    public static double ConvertSquaredToLinear(double gammaSquared)
    {
        var g2 = ClampCoherence(gammaSquared);
        if (!double.IsFinite(g2)) return double.NaN;
        // For example, γ² 0.64 shows as γ 0.8, so the linear scale always sits at or above the
        // squared one.
        return Math.Sqrt(g2);
    }

    /// <summary>Single bin under selected scale (pure, headless).</summary>
    public static double ToDisplayValue(double rawGammaSquared, NoiseTfCoherenceDisplayMode mode)
    {
        if (mode == NoiseTfCoherenceDisplayMode.Linear)
            return ConvertSquaredToLinear(rawGammaSquared);
        return ClampCoherence(rawGammaSquared);
    }

    public static double[] BuildDisplayValues(
        IReadOnlyList<double> rawCoherenceGamma2,
        NoiseTfCoherenceDisplayMode mode = NoiseTfCoherenceDisplayMode.Squared)
    {
        var n = rawCoherenceGamma2.Count;
        var result = new double[n];
        for (var i = 0; i < n; i++)
            result[i] = ToDisplayValue(rawCoherenceGamma2[i], mode);
        return result;
    }

    public static void BuildDisplayValuesInto(
        IReadOnlyList<double> rawCoherenceGamma2,
        double[] destination,
        NoiseTfCoherenceDisplayMode mode = NoiseTfCoherenceDisplayMode.Squared)
    {
        var n = rawCoherenceGamma2.Count;
        // A longer destination is allowed, and its entries past the input count are left
        // unchanged.
        if (destination.Length < n)
            throw new ArgumentException("Destination shorter than coherence array.", nameof(destination));
        for (var i = 0; i < n; i++)
            destination[i] = ToDisplayValue(rawCoherenceGamma2[i], mode);
    }

    public static bool IsBinDisplayTrusted(double rawCoherenceGamma2, double thresholdGamma2)
    {
        if (!double.IsFinite(rawCoherenceGamma2)) return false;
        // The comparison is inclusive, and the threshold is clamped to 0–1. A threshold above 1
        // therefore acts as 1, and a NaN bin is never trusted.
        var threshold = Math.Clamp(thresholdGamma2, 0.0, 1.0);
        return ClampCoherence(rawCoherenceGamma2) >= threshold;
    }

    /// <summary>
    /// Flaga LF-limited w popularnym sensie: ≥ <see cref="LfLimitedEnergyFractionMin"/> winning-binów ≤ <see cref="LfLimitedEnergyHighHz"/> w paśmie [peak−15 dB, peak].
    /// (Czytelność diagnostyki w rdzeniu; w UI <see cref="IsPhaseBinDisplayableSmaart"/> używa osobnego paska LF 0,20.)
    /// </summary>
    public static bool LooksLikeLfLimitedTf(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        // At least five bins within 15 dB of the peak are required. For example, 7 of 10 such bins
        // at or below 250 Hz gives 0.70, which sets the flag.
        if (frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count) return false;
        var peak = FindFiniteMagnitudePeakDb(magnitudeDb);
        if (!double.IsFinite(peak)) return false;
        var minAccepted = peak - 15.0;
        var bandCount = 0;
        var lowEnergyCount = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            var m = magnitudeDb[i];
            if (!double.IsFinite(f) || !double.IsFinite(m)) continue;
            if (m < minAccepted) continue;
            bandCount++;
            if (f <= LfLimitedEnergyHighHz) lowEnergyCount++;
        }
        if (bandCount < 5) return false;
        return (double)lowEnergyCount / bandCount >= LfLimitedEnergyFractionMin;
    }

    /// <summary>
    /// Strojenie tylko UI: przy flagierze LF-limited dopuszcza fazę przy γ² ≥ <paramref name="subPhaseDisplayMinimumCoherence"/>
    /// (Smaart-style pasmo LF, podział na sekcje w UI) zamiast twardego γ² ≥ próg GUI.
    /// Binów z peak −25 dB i poziomem poniżej tego progu faza pozostaje ukryta (oba tryby).
    /// </summary>
    public static bool IsPhaseBinDisplayableSmaart(
        double magnitudeDb,
        double peakMagnitudeDb,
        double coherenceGamma2,
        double strictThresholdGamma2,
        bool lfLimitedPassband,
        double passbandThresholdGamma2 = SubPhaseDisplayMinimumCoherence,
        double magPeakRelativeDb = MagPeakRelativeDbForPhaseBlank)
    {
        // Without the LF-limited flag, only the strict threshold applies. With it, a bin more than
        // 25 dB below the peak is hidden whatever its γ². For example, with a 0 dB peak, a −30 dB
        // bin stays hidden even at γ² 0.9.
        if (!double.IsFinite(coherenceGamma2)) return false;
        if (!lfLimitedPassband)
            return IsBinDisplayTrusted(coherenceGamma2, strictThresholdGamma2);
        // With no finite peak or magnitude, the magnitude gate is skipped and only the passband
        // threshold decides.
        if (!double.IsFinite(peakMagnitudeDb) || !double.IsFinite(magnitudeDb))
            return IsBinDisplayTrusted(coherenceGamma2, passbandThresholdGamma2);
        if (magnitudeDb < peakMagnitudeDb - magPeakRelativeDb) return false;
        return IsBinDisplayTrusted(coherenceGamma2, passbandThresholdGamma2);
    }

    public static double FindFiniteMagnitudePeakDb(IReadOnlyList<double> magnitudeDb)
    {
        // Returns negative infinity when the list is empty or has no finite values. Callers test
        // for this with IsFinite.
        var peak = double.NegativeInfinity;
        for (var i = 0; i < magnitudeDb.Count; i++)
        {
            var v = magnitudeDb[i];
            if (!double.IsFinite(v)) continue;
            if (v > peak) peak = v;
        }
        return peak;
    }

    /// <summary>
    /// In-place: faza NaN przy klipowaniu któregoś kanału, gdzie małe γ², i przy LF-limited poniżej peak−25 dB.
    /// </summary>
    public static void ApplySmaartPhaseBlanking(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> displayMagnitudeDb,
        IReadOnlyList<double> coherenceGamma2,
        double[] phaseDegreesInOut,
        double strictThresholdGamma2,
        bool refClipping,
        bool micClipping)
    {
        if (frequenciesHz.Count != displayMagnitudeDb.Count ||
            displayMagnitudeDb.Count != coherenceGamma2.Count ||
            displayMagnitudeDb.Count != phaseDegreesInOut.Length)
            throw new ArgumentException("Smaart phase blanking requires matching array lengths.");

        // Clipping on either channel blanks every phase bin before any coherence check.
        if (refClipping || micClipping)
        {
            for (var i = 0; i < phaseDegreesInOut.Length; i++)
                phaseDegreesInOut[i] = double.NaN;
            return;
        }

        var strict = Math.Clamp(strictThresholdGamma2, 0.0, 1.0);
        // The LF flag and the peak are computed once for the whole frame, then applied per bin.
        var lfLimitedPassband = LooksLikeLfLimitedTf(frequenciesHz, displayMagnitudeDb);
        var peak = FindFiniteMagnitudePeakDb(displayMagnitudeDb);
        for (var i = 0; i < phaseDegreesInOut.Length; i++)
        {
            if (!IsPhaseBinDisplayableSmaart(
                    displayMagnitudeDb[i],
                    peak,
                    coherenceGamma2[i],
                    strict,
                    lfLimitedPassband,
                    passbandThresholdGamma2: SubPhaseDisplayMinimumCoherence,
                    magPeakRelativeDb: MagPeakRelativeDbForPhaseBlank))
            {
                phaseDegreesInOut[i] = double.NaN;
            }
        }
    }

    public static string FormatMean(double coherenceMeanGamma2, bool asPercent = false)
    {
        // Percent mode rounds to whole numbers (0.876 gives "88%"). Otherwise the value shows two
        // decimals ("0.88").
        if (!double.IsFinite(coherenceMeanGamma2)) return "—";
        var g = Math.Clamp(coherenceMeanGamma2, 0.0, 1.0);
        return asPercent
            ? FormattableString.Invariant($"{(g * 100.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture)}%")
            : FormattableString.Invariant($"{g.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Blanks magnitude/phase bins below the γ² threshold into new arrays.
    /// </summary>
    public static void ApplyBlanking(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawCoherenceGamma2,
        IReadOnlyList<double> displayMagnitudeDb,
        IReadOnlyList<double> displayPhaseDegrees,
        double thresholdGamma2,
        bool blankMagnitude,
        bool blankPhase,
        out double[] blankedMagnitudeDb,
        out double[] blankedPhaseDegrees,
        out double[] coherenceDisplayValues)
    {
        var n = frequenciesHz.Count;
        if (rawCoherenceGamma2.Count != n || displayMagnitudeDb.Count != n || displayPhaseDegrees.Count != n)
            throw new ArgumentException("Noise TF coherence blanking requires matching array lengths.");

        // Coherence values are always the squared scale and are never blanked themselves.
        coherenceDisplayValues = BuildDisplayValues(rawCoherenceGamma2, NoiseTfCoherenceDisplayMode.Squared);
        blankedMagnitudeDb = new double[n];
        blankedPhaseDegrees = new double[n];
        var thr = Math.Clamp(thresholdGamma2, 0.0, 1.0);
        for (var i = 0; i < n; i++)
        {
            var raw = rawCoherenceGamma2[i];
            var trusted = IsBinDisplayTrusted(raw, thr);
            // Blanked bins become NaN in new arrays rather than zero, so they carry no false
            // value. The input lists are not changed.
            blankedMagnitudeDb[i] = blankMagnitude && !trusted ? double.NaN : displayMagnitudeDb[i];
            blankedPhaseDegrees[i] = blankPhase && !trusted ? double.NaN : displayPhaseDegrees[i];
        }
    }

    public static bool ArraysAligned(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double> phaseDegrees,
        IReadOnlyList<double> coherenceGamma2)
    {
        // Empty input counts as not aligned.
        return frequenciesHz.Count > 0 &&
               frequenciesHz.Count == magnitudeDb.Count &&
               frequenciesHz.Count == phaseDegrees.Count &&
               frequenciesHz.Count == coherenceGamma2.Count;
    }

    /// <summary>
    /// Kwartał do pełnej wysokości panelu wykresu (0 = dno panelu).
    /// UI używa tej wartości jako wspólnej podstawy do przeliczenia na oś globalnego zakresu serii.
    /// </summary>
    public static double QuarterHeightScreenFraction(double coherenceDisplay01)
    {
        var c = ClampCoherence(coherenceDisplay01);
        return c;
    }

    /// <summary>
    /// Legacy helper zachowany dla stabilności innych wywołań; nie jest już używany w renderze UI.
    /// </summary>
    public static double MapOntoMagnitudeAxis(double coherenceDisplay01, double magMinDb, double magMaxDb)
    {
        if (!double.IsFinite(coherenceDisplay01)) return double.NaN;
        if (!double.IsFinite(magMinDb) || !double.IsFinite(magMaxDb) || magMaxDb <= magMinDb)
            return double.NaN;
        var c = Math.Clamp(coherenceDisplay01, 0.0, 1.0);
        // Maps coherence into the top quarter of the magnitude range. For example, with −40 to 20
        // dB and 0.5, the result is −40 + 60 × 0.875 = 12.5 dB.
        return magMinDb + (magMaxDb - magMinDb) * (0.75 + 0.25 * c);
    }
}
