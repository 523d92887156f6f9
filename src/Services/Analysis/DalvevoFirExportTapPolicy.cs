/*
 * Turns builder FIR taps into a fixed-length DALVEVO export: PrepareForLabExport picks 512 or 1024
 * as the target, passes the taps through FirDalvevoTapLayout.ForDalvevoExport, then ResizeCentered
 * crops or zero-pads that layout symmetrically to the target length. The returned record carries
 * the coefficients together with the profile id and format string that describe them.
 */
using System.Linq;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Phase 1.5.26 — DALVEVO lab export tap resolution + centered resize.
/// Default 512; optional 1024 only when advanced flag is set and enough builder taps exist.
/// </summary>
public static class DalvevoFirExportTapPolicy
{
    public const string Advanced1024Warning =
        "DALVEVO hiện tại đang nhận 512 taps. 1024 taps có thể báo file format wrong.";

    public sealed record PrepareResult(
        double[] Coefficients,
        int ExportedTapCount,
        string DalvevoProfileId,
        string FirFormat,
        bool UsedAdvanced1024);

    public static PrepareResult PrepareForLabExport(double[] builderTaps, bool allowAdvanced1024)
    {
        if (builderTaps.Length == 0)
            return new PrepareResult(System.Array.Empty<double>(), 0, "DALVEVO_48K_512TAP", "HeaderlessOneColumn", false);

        // The advanced flag alone is not enough: with the flag set but only 800 builder taps, the
        // target stays 512.
        int target = allowAdvanced1024 && builderTaps.Length >= 1024
            ? 1024
            : 512;

        double[] layout = FirDalvevoTapLayout.ForDalvevoExport(builderTaps);
        double[] export = ResizeCentered(layout, target);
        string profile = target == 512 ? "DALVEVO_48K_512TAP" : $"DALVEVO_48K_{target}TAP_ADVANCED";
        return new PrepareResult(export, target, profile, "HeaderlessOneColumn",
            allowAdvanced1024 && target == 1024);
    }

    public static int ResolveDefaultLabTapCount(bool allowAdvanced1024)
        => allowAdvanced1024 ? 1024 : 512;

    /// <summary>Center-crop (if longer) or zero-pad (if shorter) around the linear-phase core.</summary>
    internal static double[] ResizeCentered(IReadOnlyList<double> centered, int targetTaps)
    {
        if (targetTaps <= 0)
            return System.Array.Empty<double>();

        // Equal length still returns a new array, so the caller never shares storage with the
        // input.
        if (centered.Count == targetTaps)
            return centered is double[] arr ? (double[])arr.Clone() : centered.ToArray();

        if (centered.Count > targetTaps)
        {
            // Example: 1001 taps to 512 gives trim 244, keeping indices 244 through 755; an odd
            // difference drops the extra tap from the end.
            int trim = (centered.Count - targetTaps) / 2;
            var cropped = new double[targetTaps];
            for (int i = 0; i < targetTaps; i++)
                cropped[i] = centered[trim + i];
            return cropped;
        }

        var result = new double[targetTaps];
        // Example: 300 taps into 512 gives offset 106, leaving 106 zeros before and 106 after; an
        // odd gap puts the extra zero at the end.
        int offset = (targetTaps - centered.Count) / 2;
        for (int i = 0; i < centered.Count; i++)
            result[offset + i] = centered[i];
        return result;
    }
}
