using System;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Giải quyết mục tiêu xung cực khi AWG chạy thông minh — dùng chung với diagnostics sweep.</summary>
public static class SweepPolarityTargetCatalog
{
    public const double SubPrimaryHz = 80;

    public const double BassPrimaryHz = 500;

    public const double TreblePrimaryHz = 4000;

    public const double CrossoverPrimaryHz = 2000;

    /// <summary>Tâm các octave.</summary>
    public static readonly double[] SubCentersHz = [63, 80, 100];

    /// <summary>
    /// Each list has its primary frequency as the middle entry.
    /// </summary>
    public static readonly double[] BassCentersHz = [315, 500, 800];

    public static readonly double[] TrebleCentersHz = [3150, 4000, 5000];

    public static readonly double[] CrossoverCentersHz = [1600, 2000, 2500];

    /// <summary>
    /// Only Auto is rewritten, and it becomes either Sub or FullTwoWay. Every hint other than Sub
    /// gives FullTwoWay, and any explicit selection passes through unchanged.
    /// </summary>
    public static SweepPolarityTargetMode Resolve(
        SweepPolarityTargetMode selected,
        SweepPolarityAutoHint autoHint) =>
        selected != SweepPolarityTargetMode.Auto
            ? selected
            : autoHint == SweepPolarityAutoHint.Sub
                ? SweepPolarityTargetMode.Sub
                : SweepPolarityTargetMode.FullTwoWay;

    /// <summary>
    /// Enum values not listed here fall back to the "AUTO" label.
    /// </summary>
    public static string FormatModeLabel(SweepPolarityTargetMode mode) =>
        mode switch
        {
            SweepPolarityTargetMode.Auto => "AUTO",
            SweepPolarityTargetMode.Sub => "SUB",
            SweepPolarityTargetMode.BassWoofer => "BASS",
            SweepPolarityTargetMode.FullTwoWay => "FULL 2-WAY",
            SweepPolarityTargetMode.Treble => "TREBLE",
            SweepPolarityTargetMode.CrossoverCheck => "CROSSOVER",
            _ => "AUTO",
        };

    /// <summary>
    /// Auto and unknown values show "FULL", which matches the non-Sub fallback in Resolve.
    /// </summary>
    public static string FormatShortResolved(SweepPolarityTargetMode resolved) =>
        resolved switch
        {
            SweepPolarityTargetMode.Sub => "SUB",
            SweepPolarityTargetMode.BassWoofer => "BASS",
            SweepPolarityTargetMode.FullTwoWay => "FULL",
            SweepPolarityTargetMode.Treble => "TREBLE",
            SweepPolarityTargetMode.CrossoverCheck => "XOVER",
            _ => "FULL",
        };

    /// <summary>Nhãn ngắn cho AWG IDLE — AUTO không lộ SUB/FULL khi người dùng chưa chọn mục tiêu.</summary>
    public static string FormatCardHint(
        SweepPolarityTargetMode selected,
        SweepPolarityTargetMode resolved)
    {
        // Auto shows a generic label here even after Resolve has picked Sub or FullTwoWay.
        if (selected == SweepPolarityTargetMode.Auto)
        {
            return "XUNG NHANH";
        }
        return FormatModeLabel(resolved);
    }

    /// <summary>Giới hạn dưới octave quanh tâm (log2 đối xứng).</summary>
    public static double OctaveLowHz(double centerHz) => centerHz / Math.Sqrt(2);

    /// <summary>Giới hạn trên octave quanh tâm.</summary>
    public static double OctaveHighHz(double centerHz) => centerHz * Math.Sqrt(2);
}
