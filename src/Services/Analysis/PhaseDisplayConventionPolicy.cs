using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

/// <summary>
/// 1.8.0 — Smaart-compatible sign test (VPA Help): unwrapped phase must decrease across
/// XLow→XHigh sweep, i.e. phase angle ≈ −360 × frequency × delay.
/// Native uses transfer = Ref·conj(Mic) (legacy); phase = atan2(Im(transfer), Re(transfer)).
/// </summary>
public static class PhaseDisplayConventionPolicy
{
    /// <summary>
    /// SmaartCompatible is the convention used when none is chosen.
    /// </summary>
    public const PhaseDisplayConvention DefaultConvention = PhaseDisplayConvention.SmaartCompatible;

    public const string TransferMicOverRef = "MicOverRef";

    /// <summary>
    /// The decreasing-phase sign test applies only under SmaartCompatible. Every other convention
    /// skips it.
    /// </summary>
    public static bool UseSmaartSignTest(PhaseDisplayConvention convention)
        => convention == PhaseDisplayConvention.SmaartCompatible;

    public static string FormatStatusLine(PhaseDisplayConvention convention)
        => convention == PhaseDisplayConvention.SmaartCompatible
            ? "Phase convention: Smaart-compatible"
            : "Phase convention: Native";

    /// <summary>
    /// SmaartCompatible reports the MicOverRef transfer label, and all others report Native.
    /// </summary>
    public static string FormatTransferLabel(PhaseDisplayConvention convention)
        => convention == PhaseDisplayConvention.SmaartCompatible
            ? $"transfer={TransferMicOverRef}"
            : "transfer=Native";

    public static void LogConventionHeader(PhaseDisplayConvention convention)
        => ZenveTecDiag.Log($"[Phase] convention={convention} {FormatTransferLabel(convention)}");

    /// <summary>Unwrapped radians are passed through unchanged (VSE .spn export contract).</summary>
    public static double[] PrepareExportPhaseRadians(PhaseDisplayConvention convention, IReadOnlyList<double> phaseRadians)
    {
        // Empty input returns a shared empty array rather than allocating.
        if (phaseRadians.Count == 0)
        {
            return Array.Empty<double>();
        }

        // Values are copied unchanged into a new array for every convention, so callers may modify
        // the result without affecting the input.
        return phaseRadians.ToArray();
    }
}
