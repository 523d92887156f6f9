using System.Globalization;
using System.Text;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Checks FIR taps before and after a DALVEVO export: tap count, finite values, energy, and the
/// centred layout of <see cref="FirDalvevoTapLayout"/> (unit REF at the centre tap, nothing ahead
/// of it).
/// </summary>
public static class FirExportTapValidator
{
    public const string AllZeroBlockMessage = "FIR export blocked — generated taps are all zero / invalid.";
    public const string LatencyOnlyBlockMessage = "FIR phase correction not generated — would export latency-only FIR.";

    /// <summary>Total energy below this counts as all zero.</summary>
    public const double MinEnergy = 1e-12;

    /// <summary>Largest share of the energy allowed ahead of the centre tap.</summary>
    public const double MaxPreCenterEnergyRatio = 0.01;

    /// <summary>Tolerance for a tap to count as part of the unit impulse.</summary>
    public const double IdentityTolerance = 1e-6;

    /// <summary>Lab correction exports need at least this median FIR correction unless the report is meaningful.</summary>
    public const double MinLabCorrectionMedianDeg = 10.0;

    public sealed record Result(
        bool IsValid,
        bool IsAllZero,
        bool IsCenteredIdentity,
        int TapCount,
        int PeakIndex,
        double PeakAbs,
        double PreCenterEnergyRatio,
        string? BlockReason);

    /// <summary>Causal unit impulse (tap 0 = 1); the DALVEVO layout moves it to the centre tap.</summary>
    public static double[] BuildCausalIdentityImpulse(int taps)
    {
        if (taps <= 0)
            return Array.Empty<double>();
        var impulse = new double[taps];
        impulse[0] = 1.0;
        return impulse;
    }

    /// <summary>
    /// Checks laid-out DALVEVO taps. The count must equal <paramref name="expectedTapCount"/> and
    /// every tap must be finite. With <paramref name="validateEnergy"/> the taps must carry energy
    /// and almost none of it may sit before the centre tap. With <paramref name="expectIdentity"/>
    /// (latency test export) the taps must be the centred unit impulse.
    /// </summary>
    public static Result ValidateDalvevoCenteredTaps(
        IReadOnlyList<double> coefficients,
        int expectedTapCount,
        bool expectIdentity = false,
        bool validateEnergy = true)
    {
        int n = coefficients.Count;
        if (n == 0)
            return new Result(false, true, false, 0, -1, 0, 0, "FIR export blocked — no taps.");
        if (n != expectedTapCount)
            return Invalid(n, $"FIR tap count {n} != expected {expectedTapCount}.");

        int center = FirDalvevoTapLayout.ResolveCenterTapIndex(n);
        double energy = 0, preCenter = 0, peakAbs = 0;
        int peakIndex = 0;
        bool identity = true;
        for (int i = 0; i < n; i++)
        {
            double v = coefficients[i];
            if (!double.IsFinite(v))
                return Invalid(n, $"FIR tap {i + 1} is not a finite number.");
            double e = v * v;
            energy += e;
            if (i < center)
                preCenter += e;
            if (Math.Abs(v) > peakAbs)
            {
                peakAbs = Math.Abs(v);
                peakIndex = i;
            }

            if (Math.Abs(v - (i == center ? 1.0 : 0.0)) > IdentityTolerance)
                identity = false;
        }

        bool allZero = energy < MinEnergy;
        double preRatio = allZero ? 0 : preCenter / energy;
        string? block = null;
        if (validateEnergy && allZero)
            block = AllZeroBlockMessage;
        else if (validateEnergy && preRatio > MaxPreCenterEnergyRatio)
            block = string.Create(CultureInfo.InvariantCulture,
                $"FIR taps are not in DALVEVO centred layout ({preRatio * 100:0.#}% of energy before the centre tap).");
        else if (expectIdentity && !identity)
            block = "Latency test FIR must be the centred unit impulse.";

        return new Result(block is null, allZero, identity, n, peakIndex, peakAbs, preRatio, block);
    }

    /// <summary>
    /// Lab preview gate on the laid-out taps. Latency test and phase-failed lab exports only need
    /// valid taps; a correction export also needs a phase report showing a real correction.
    /// </summary>
    public static bool TryValidateLabPhaseExport(
        IReadOnlyList<double> coefficients,
        FirPhaseEffectVerificationReport? report,
        bool nearIdentityLab,
        bool phaseFailedLab,
        out string? blockReason)
    {
        var validation = ValidateDalvevoCenteredTaps(coefficients, coefficients.Count, nearIdentityLab);
        if (!validation.IsValid)
        {
            blockReason = validation.BlockReason;
            return false;
        }

        if (nearIdentityLab || phaseFailedLab)
        {
            blockReason = null;
            return true;
        }

        if (report is null)
        {
            blockReason = "FIR phase effect not verified — run Auto FIR again before export.";
            return false;
        }

        if (report.EffectType != FirPhaseEffectType.MeaningfulPhaseCorrection
            && report.ActualFirCorrectionMedianDeg < MinLabCorrectionMedianDeg)
        {
            blockReason = LatencyOnlyBlockMessage;
            return false;
        }

        blockReason = null;
        return true;
    }

    /// <summary>Text of the summary dialog shown before the lab save dialog.</summary>
    public static string BuildPreSaveSummary(
        FirPhaseEffectVerificationReport report,
        Result validation,
        bool nearIdentityLab)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        if (nearIdentityLab)
        {
            sb.AppendLine("Latency test FIR: centred unit impulse. DALVEVO delay changes, phase does not.");
        }
        else
        {
            sb.AppendLine(string.IsNullOrWhiteSpace(report.SummaryLine)
                ? $"FIR effect: {report.EffectType}"
                : report.SummaryLine);
            sb.AppendLine(inv, $"Phase before: median |{report.BeforeMedianAbsPhaseDeg:0.#}°| · predicted after: {report.AfterMedianAbsPhaseDeg:0.#}°");
            sb.AppendLine(inv, $"FIR correction: median {report.ActualFirCorrectionMedianDeg:0.#}° · max {report.MaxAbsFirCorrectionDeg:0.#}° · improvement {report.ImprovementDeg:0.#}°");
            if (!string.IsNullOrWhiteSpace(report.BlockReason))
                sb.AppendLine(report.BlockReason);
        }

        sb.AppendLine(inv, $"Taps: {validation.TapCount} · peak {validation.PeakAbs:0.###} at tap {validation.PeakIndex + 1}");
        sb.Append(validation.IsValid ? "Tap check: OK" : "Tap check: " + validation.BlockReason);
        return sb.ToString();
    }

    private static Result Invalid(int count, string reason) =>
        new(false, false, false, count, -1, 0, 0, reason);
}
