/*
 * Converts FIR taps between a causal layout, where the response starts at index 0, and a centered
 * layout, where the identity reference's delta sits at index taps/2 for DALVEVO export. Both
 * conversions keep the length n, so shifting drops taps at one end. For n=5 the center is 2:
 * causal [c0,c1,c2,c3,c4] becomes [0,0,c0,c1,c2], and converting back gives [c0,c1,c2,0,0]. The
 * phase helper feeds taps to ExportedFirEffectAnalyzer and returns only its in-region phase
 * correction RMS.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Services.Analysis;

/// <summary>
/// DALVEVO 匯出的 FIR tap 佈局：單位 REF 的 delta 位於中心 tap。
/// </summary>
public static class FirDalvevoTapLayout
{
    public const string IdentityReferenceName = "DALVEVO_IDENTITY_CENTER";

    /// <summary>單位脈衝 REF：中心 tap = 1。</summary>
    public static double[] BuildCenteredIdentityImpulse(int taps)
    {
        if (taps <= 0)
            return Array.Empty<double>();

        var imp = new double[taps];
        imp[ResolveCenterTapIndex(taps)] = 1.0;
        return imp;
    }

    public static int ResolveCenterTapIndex(int taps)
    {
        // Integer division picks the exact middle for odd counts (5 gives 2) and the upper of the
        // two middles for even counts (4 gives 2). Non-positive counts give 0.
        return taps > 0 ? taps / 2 : 0;
    }

    /// <summary>
    /// 因果 FIR → 單位 REF 中心佈局（無前向洩漏）：
    /// <c>centered[j] = 0</c> for j &lt; center；<c>centered[center + m] = causal[m]</c>。
    /// <c>[1, 0.3, …] → [0, 0, 1, 0.3, …]</c>。
    /// </summary>
    public static double[] ToCenteredLayout(IReadOnlyList<double> causalTaps)
    {
        if (causalTaps.Count == 0)
            return Array.Empty<double>();

        var n = causalTaps.Count;
        var centered = new double[n];
        var center = ResolveCenterTapIndex(n);

        // For j below center, m is negative and the slot stays 0. The last center causal taps have
        // no slot and are dropped.
        for (var j = 0; j < n; j++)
        {
            var m = j - center;
            if (m >= 0 && m < n)
                centered[j] = causalTaps[m];
        }

        return centered;
    }

    /// <summary>DALVEVO 匯出佈局，即 <see cref="ToCenteredLayout"/>。</summary>
    public static double[] ForDalvevoExport(IReadOnlyList<double> builderTaps) =>
        ToCenteredLayout(builderTaps);

    /// <summary>
    /// 將單位 REF／置中 FIR 轉回因果佈局。
    /// <c>causal[m] = centered[center + m]</c>，其餘為 0。
    /// </summary>
    public static double[] ToCausalLayout(IReadOnlyList<double> centeredTaps)
    {
        if (centeredTaps.Count == 0)
            return Array.Empty<double>();

        var n = centeredTaps.Count;
        var center = ResolveCenterTapIndex(n);
        var causal = new double[n];

        // Indices at or past n - center read beyond the array and stay 0, so the leading center
        // taps of the input are discarded.
        for (var m = 0; m < n; m++)
        {
            var j = m + center;
            if (j >= 0 && j < n)
                causal[m] = centeredTaps[j];
        }

        return causal;
    }

    public static double MeasurePhaseCorrectionRmsDeg(
        IReadOnlyList<double> taps,
        double sampleRateHz,
        double regionLowHz,
        double regionHighHz)
    {
        // An array input is passed through as is; any other list is copied first.
        var arr = taps as double[] ?? taps.ToArray();
        return ExportedFirEffectAnalyzer.Analyze(arr, sampleRateHz, regionLowHz, regionHighHz, null, null)
            .PhaseCorrectionRmsDegInRegion;
    }
}
