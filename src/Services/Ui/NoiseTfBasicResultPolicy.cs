/*
 * Turns a Noise TF result into display values for the results section. Resolve picks which delay
 * to show, converts it to a distance and, when there is a delay and positive finite coherence,
 * maps the mean γ² to a percent, a band and a colour, returning all of it in one Snapshot. The
 * Format helpers turn those fields into text with invariant culture and "--" placeholders for
 * missing values. Bands come from the three thresholds checked in descending order, and each band
 * maps to one brush.
 */
using System;
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Wartości presentacyjne właściwej sekcji wyników Noise TF (bez dotyku miernika).
/// </summary>
public static class NoiseTfBasicResultPolicy
{
    /// <summary>
    /// Prędkość dźwięku używana tylko wewnątrz NoiseTf (tooltip metrowy).
    /// Nie jest ustawieniem użytkownika i nie wpływa na żadne pomiary.
    /// </summary>
    public const double DefaultSpeedOfSoundMetersPerSecond = 343.0;

    /// <summary>Modelowe progi etykiet pewności (instrukcja 10: Smaart 9.4 < 0,60 zwykle słaby kontekst).</summary>
    public const double VeryGoodThreshold = 0.90;
    /// <inheritdoc cref="VeryGoodThreshold"/>
    public const double GoodThreshold = 0.75;
    /// <inheritdoc cref="VeryGoodThreshold"/>
    public const double AcceptableThreshold = 0.60;

    /// <summary>Zielony — bardzo dobry.</summary>
    public const string BrushVeryGood = "#22C55E";
    /// <summary>Jasnozielony — dobry.</summary>
    public const string BrushGood = "#4ADE80";
    /// <summary>Pomarańcz — akceptowalny, ostrożnie.</summary>
    public const string BrushAcceptable = "#F59E0B";
    /// <summary>Ciemnopomarańczowy — niestabilny.</summary>
    public const string BrushUnstable = "#F97316";
    /// <summary>Szary — brak wyniku.</summary>
    public const string BrushNone = "#9FA8B8";

    /// <summary>
    /// Ujednolicony snapshot do kart INS / RAW / CONF politykę KPI operatora 11 (delay wyświetlany + dystans + pewność).
    /// </summary>
    public static Snapshot Resolve(
        bool hasFound,
        bool isInserted,
        double? effectiveInsertedDelayMs,
        double? foundDelayMs,
        double coherenceMeanGamma2,
        double speedOfSoundMetersPerSecond = DefaultSpeedOfSoundMetersPerSecond)
    {
        double? displayDelay = null;
        var showNote = false;
        // Inserted state wins: when isInserted is true the found delay is never used, even if the
        // inserted delay is invalid, so no delay is shown at all.
        if (isInserted)
        {
            if (IsValidDelayMs(effectiveInsertedDelayMs))
                displayDelay = effectiveInsertedDelayMs;
        }
        else if (hasFound && IsValidDelayMs(foundDelayMs))
        {
            displayDelay = foundDelayMs;
            // The not-inserted note appears only when the shown delay comes from the found value.
            showNote = true;
        }

        double? meters = null;
        // Example: 10 ms at 343 m/s gives 10 * 343 / 1000 = 3.43 m.
        if (displayDelay is { } d)
            meters = ToDistanceMeters(d, speedOfSoundMetersPerSecond);

        // Confidence also requires a shown delay, so without one the band stays None and the brush
        // grey even for good coherence.
        var hasConfidence = displayDelay is not null && HasConfidenceData(coherenceMeanGamma2);
        int? percent = null;
        var band = NoiseTfBasicConfidenceBand.None;
        var hex = BrushNone;
        if (hasConfidence)
        {
            // Clamping before rounding keeps the percent in 0..100, e.g. 1.2 gives 100. The
            // snapshot still carries the unclamped coherenceMeanGamma2.
            var pct = Math.Clamp(coherenceMeanGamma2, 0, 1);
            // AwayFromZero rounds midpoints up, e.g. 0.875 gives 87.5, which becomes 88.
            percent = (int)Math.Round(pct * 100, MidpointRounding.AwayFromZero);
            band = ResolveConfidenceBand(pct);
            hex = ResolveConfidenceBrushHex(band);
        }

        return new Snapshot(
            HasDisplayDelay: displayDelay is not null,
            DisplayDelayMs: displayDelay,
            DistanceMeters: meters,
            ShowNotInsertedNote: showNote,
            HasConfidenceData: hasConfidence,
            CoherenceMeanGamma2: hasConfidence ? coherenceMeanGamma2 : null,
            ConfidencePercent: percent,
            ConfidenceBand: band,
            ConfidenceBrushHex: hex);
    }

    /// <summary>
    /// Null, NaN, infinities and negative values are rejected. Zero is a valid delay.
    /// </summary>
    public static bool IsValidDelayMs(double? delayMs) =>
        delayMs is { } d && double.IsFinite(d) && d >= 0;

    /// <summary>
    /// A mean of exactly 0 counts as no data, so it yields no result rather than Unstable.
    /// </summary>
    public static bool HasConfidenceData(double coherenceMeanGamma2) =>
        double.IsFinite(coherenceMeanGamma2) && coherenceMeanGamma2 > 0;

    /// <summary>
    /// The delay is in milliseconds, hence the division by 1000 to get seconds before multiplying
    /// by speed.
    /// </summary>
    public static double ToDistanceMeters(double delayMs, double speedOfSoundMetersPerSecond) =>
        delayMs * speedOfSoundMetersPerSecond / 1000.0;

    public static NoiseTfBasicConfidenceBand ResolveConfidenceBand(double coherenceMeanGamma2)
    {
        if (!HasConfidenceData(coherenceMeanGamma2))
            return NoiseTfBasicConfidenceBand.None;

        var c = Math.Clamp(coherenceMeanGamma2, 0, 1);
        // Thresholds are inclusive lower bounds checked from highest down, e.g. 0.75 is Good and
        // 0.5999 is Unstable.
        if (c >= VeryGoodThreshold)
            return NoiseTfBasicConfidenceBand.VeryGood;
        if (c >= GoodThreshold)
            return NoiseTfBasicConfidenceBand.Good;
        if (c >= AcceptableThreshold)
            return NoiseTfBasicConfidenceBand.Acceptable;
        return NoiseTfBasicConfidenceBand.Unstable;
    }

    /// <summary>
    /// None and any undefined enum value fall through to the grey brush.
    /// </summary>
    public static string ResolveConfidenceBrushHex(NoiseTfBasicConfidenceBand band) => band switch
    {
        NoiseTfBasicConfidenceBand.VeryGood => BrushVeryGood,
        NoiseTfBasicConfidenceBand.Good => BrushGood,
        NoiseTfBasicConfidenceBand.Acceptable => BrushAcceptable,
        NoiseTfBasicConfidenceBand.Unstable => BrushUnstable,
        _ => BrushNone,
    };

    public static string FormatDelayMs(double? delayMs)
    {
        // The "0.00" format with invariant culture always uses a dot and two decimals, e.g. 3.4
        // becomes "3.40 ms".
        if (!IsValidDelayMs(delayMs))
            return "-- ms";
        return FormattableString.Invariant(
            $"{delayMs!.Value.ToString("0.00", CultureInfo.InvariantCulture)} ms");
    }

    public static string FormatDistanceMeters(double? meters)
    {
        // Applies the same finite, non-negative rule as IsValidDelayMs, written inline because the
        // value here is in metres.
        if (meters is not { } m || !double.IsFinite(m) || m < 0)
            return "-- m";
        return FormattableString.Invariant(
            $"{m.ToString("0.00", CultureInfo.InvariantCulture)} m");
    }

    /// <summary>Linia pewności mapowana na etykietę locale (bez zmiany progu).</summary>
    public static string FormatConfidenceLine(
        bool hasConfidenceData,
        int? percent,
        NoiseTfBasicConfidenceBand band,
        string noResultLabel,
        string veryGoodLabel,
        string goodLabel,
        string acceptableLabel,
        string unstableLabel)
    {
        // The no-result label is returned if any of the three is missing, so a percent without a
        // band still shows no result.
        if (!hasConfidenceData || percent is null || band == NoiseTfBasicConfidenceBand.None)
            return noResultLabel;

        var tag = band switch
        {
            NoiseTfBasicConfidenceBand.VeryGood => veryGoodLabel,
            NoiseTfBasicConfidenceBand.Good => goodLabel,
            NoiseTfBasicConfidenceBand.Acceptable => acceptableLabel,
            NoiseTfBasicConfidenceBand.Unstable => unstableLabel,
            _ => noResultLabel,
        };
        // Example: 88 with Good gives "88% · " followed by goodLabel.
        return FormattableString.Invariant($"{percent.Value}% · {tag}");
    }

    /// <summary>Pojedynczy snapshot KPI właściwej sekcji wyników.</summary>
    public readonly record struct Snapshot(
        bool HasDisplayDelay,
        double? DisplayDelayMs,
        double? DistanceMeters,
        bool ShowNotInsertedNote,
        bool HasConfidenceData,
        double? CoherenceMeanGamma2,
        int? ConfidencePercent,
        NoiseTfBasicConfidenceBand ConfidenceBand,
        string ConfidenceBrushHex);
}
