/*
 * Classifies a sweep's REF, MIC and transfer-function (TF) spectra by comparing the median level
 * in a low band (80–150 Hz) with the median level in a mid band (500–1000 Hz). Analyze calls
 * ComputeBandMedians for six medians. Each median is gathered by MedianInBand from the rows'
 * frequencies and one selected magnitude. Analyze then turns the low-minus-mid differences into
 * roll-off and flat flags and picks the first verdict whose pattern matches. The Result carries
 * the verdict, a readable reason and the medians, and FormatVerdictTag maps a verdict to a
 * lowercase tag for logs.
 */
using System;
using System.Collections.Generic;
using MineLix.Models.Diagnostics;
using MineLix.Services.Measurement;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// MEMO-088: separate REF and MIC spectra — where TF shape may be misread as HPF.
/// </summary>
public static class RefMicSpectrumAnalyzer
{
    public enum RefMicSpectrumVerdict
    {
        Unknown,
        /// <summary>REF and MIC show matching HPF — TF may appear flat but both filtered.</summary>
        RefFilteredLikely,
        /// <summary>REF flat (dry) while MIC rolls off — TF correctly shows HPF shape.</summary>
        RefDryMicFilteredTfRollOff,
        /// <summary>REF dry, MIC filtered, but compacted TF shows flat — normalization/display.</summary>
        RefDryMicFilteredTfFlat,
        /// <summary>REF flat and MIC flat — HPF may not be heard / not in measured path.</summary>
        HpfNotInMicPath
    }

    /// <summary>
    /// A low-minus-mid difference counts as roll-off only when it is strictly below -3 dB, so
    /// exactly -3 dB is not roll-off.
    /// </summary>
    public const double RollOffThresholdDb = 3.0;
    /// <summary>
    /// TF counts as flat when the absolute low-minus-mid difference is under 1.5 dB. A TF
    /// difference between -3 and -1.5 dB, or above 1.5 dB, is neither flat nor roll-off.
    /// </summary>
    public const double TfFlatThresholdDb = 1.5;

    /// <summary>Analyze diagnostic rows (low band 80–150 Hz against mid band 500–1000 Hz).</summary>
    public static Result Analyze(SweepRefMicSpectrumDiagnostic? diagnostic)
    {
        if (diagnostic == null || diagnostic.Rows.Count == 0)
            return new Result(RefMicSpectrumVerdict.Unknown, "separate REF/MIC spectra unavailable",
                new BandMedians(null, null, null, null, null, null));

        var bands = ComputeBandMedians(diagnostic.Rows);
        // A band with no usable rows yields null, and one missing median is enough to stop
        // classification while still returning the partial medians.
        if (bands.RefLowBandDb == null || bands.RefMidBandDb == null ||
            bands.MicLowBandDb == null || bands.MicMidBandDb == null ||
            bands.TfLowBandDb == null || bands.TfMidBandDb == null)
        {
            return new Result(RefMicSpectrumVerdict.Unknown, "insufficient band medians for REF/MIC/TF", bands);
        }

        // Example: REF low -12 dB and mid -2 dB give -10 dB, below -3, so refRollOff is true; REF
        // low -3 and mid -1 give -2, so it is false.
        var refRollOff = bands.RefLowBandDb.Value - bands.RefMidBandDb.Value < -RollOffThresholdDb;
        var micRollOff = bands.MicLowBandDb.Value - bands.MicMidBandDb.Value < -RollOffThresholdDb;
        var tfDelta = bands.TfLowBandDb.Value - bands.TfMidBandDb.Value;
        var tfRollOff = tfDelta < -RollOffThresholdDb;
        var tfFlat = Math.Abs(tfDelta) < TfFlatThresholdDb;

        // Checks run in order and the first match wins. Only this branch accepts a rolling-off
        // REF, so REF rolling off with a non-flat TF or a flat MIC ends as the mixed Unknown.
        if (refRollOff && micRollOff && tfFlat)
        {
            return new Result(
                RefMicSpectrumVerdict.RefFilteredLikely,
                "REF and MIC share similar HPF roll-off; TF cancels filter",
                bands);
        }

        if (!refRollOff && micRollOff && tfRollOff)
        {
            return new Result(
                RefMicSpectrumVerdict.RefDryMicFilteredTfRollOff,
                "REF flat, MIC rolls off, TF shows HPF — REF likely dry",
                bands);
        }

        if (!refRollOff && micRollOff && tfFlat)
        {
            return new Result(
                RefMicSpectrumVerdict.RefDryMicFilteredTfFlat,
                "REF flat and MIC rolls off but TF flat — check display/normalization",
                bands);
        }

        // Both REF and MIC are flat here, and the TF flags are not consulted.
        if (!refRollOff && !micRollOff)
        {
            return new Result(
                RefMicSpectrumVerdict.HpfNotInMicPath,
                "REF and MIC both flat in low band — HPF may not be in measured MIC path",
                bands);
        }

        return new Result(RefMicSpectrumVerdict.Unknown, "mixed REF/MIC/TF band pattern", bands);
    }

    /// <summary>
    /// Bounds are inclusive, so rows at exactly 80, 150, 500 or 1000 Hz count. REF, MIC and TF are
    /// filtered separately, so a row can feed one median and not another.
    /// </summary>
    public static BandMedians ComputeBandMedians(IReadOnlyList<SweepRefMicSpectrumDiagnostic.Row> rows)
    {
        double? med(Func<SweepRefMicSpectrumDiagnostic.Row, double?> selector, double lo, double hi) =>
            MedianInBand(rows, selector, lo, hi);

        return new BandMedians(
            RefLowBandDb: med(r => r.RefMagnitudeDb, 80.0, 150.0),
            RefMidBandDb: med(r => r.RefMagnitudeDb, 500.0, 1000.0),
            MicLowBandDb: med(r => r.MicMagnitudeDb, 80.0, 150.0),
            MicMidBandDb: med(r => r.MicMagnitudeDb, 500.0, 1000.0),
            TfLowBandDb: med(r => r.TransferMagnitudeDb, 80.0, 150.0),
            TfMidBandDb: med(r => r.TransferMagnitudeDb, 500.0, 1000.0));
    }

    private static double? MedianInBand(
        IReadOnlyList<SweepRefMicSpectrumDiagnostic.Row> rows,
        Func<SweepRefMicSpectrumDiagnostic.Row, double?> selector,
        double loHz,
        double hiHz)
    {
        var freqs = new List<double>();
        var vals = new List<double>();
        foreach (var row in rows)
        {
            if (row.FrequencyHz < loHz || row.FrequencyHz > hiHz)
                continue;
            // Rows whose selected value is null, NaN or infinite are skipped so they cannot
            // distort the median.
            if (selector(row) is not { } v || !double.IsFinite(v))
                continue;
            freqs.Add(row.FrequencyHz);
            vals.Add(v);
        }

        // With no usable values the median is null, which Analyze reports as insufficient band
        // medians.
        return vals.Count == 0
            ? null
            : RepeatSweepDiagnosticsService.ComputeMedianDbInBand(freqs, vals, loHz, hiHz);
    }

    /// <summary>
    /// Unknown and any value not listed map to the tag unknown.
    /// </summary>
    public static string FormatVerdictTag(RefMicSpectrumVerdict verdict) =>
        verdict switch
        {
            RefMicSpectrumVerdict.RefFilteredLikely => "ref_filtered_likely",
            RefMicSpectrumVerdict.RefDryMicFilteredTfRollOff => "ref_dry_mic_filtered_tf_rolloff",
            RefMicSpectrumVerdict.RefDryMicFilteredTfFlat => "ref_dry_mic_filtered_tf_flat",
            RefMicSpectrumVerdict.HpfNotInMicPath => "hpf_not_in_mic_path",
            _ => "unknown"
        };

    public sealed record BandMedians(
        double? RefLowBandDb,
        double? RefMidBandDb,
        double? MicLowBandDb,
        double? MicMidBandDb,
        double? TfLowBandDb,
        double? TfMidBandDb);

    /// <summary>
    /// Bands is always set; it holds all-null medians when the diagnostic is missing or has no
    /// rows.
    /// </summary>
    public sealed record Result(
        RefMicSpectrumVerdict Verdict,
        string Reason,
        BandMedians Bands);
}
