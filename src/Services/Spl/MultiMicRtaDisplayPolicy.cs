/*
 * Decides which dB scale the multi-microphone RTA uses and converts absolute dBFS traces to it. A
 * relative overlay request always wins; otherwise absolute SPL is chosen only when every active
 * monitor is calibrated, and dBFS is used in all other cases. Legend suffixes, axis titles and
 * axis ranges follow from the chosen mode. The reference helpers average dB values over a
 * frequency band, giving either the offset for the relative mode or a mean difference between two
 * traces.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Spl;

/// <summary>Chính sách hiển thị RTA đa micro.</summary>
public static class MultiMicRtaDisplayPolicy
{
  public const string AxisKey = "MultiMicRtaAxis";

  public static MultiMicRtaDisplayMode Resolve(bool preferRelativeOnTfAxis, bool allActiveCalibrated)
  {
    if (preferRelativeOnTfAxis)
    {
      return MultiMicRtaDisplayMode.RelativeCommon;
    }

    return allActiveCalibrated
      ? MultiMicRtaDisplayMode.AbsoluteSpl
      : MultiMicRtaDisplayMode.AbsoluteDbfs;
  }

  /// <summary>
  /// Cùng trục dB: nếu có bất kỳ monitor nào không cal thì mọi monitor dùng dBFS;
  /// toggle tương đối (overlay TF) luôn thắng.
  /// </summary>
  public static MultiMicRtaDisplayMode ResolveForActiveMonitors(
    bool forceRelativeOverlay,
    ReadOnlySpan<bool> activeCalibratedFlags)
  {
    if (forceRelativeOverlay)
    {
      return MultiMicRtaDisplayMode.RelativeCommon;
    }

    // With no active monitors the result is dBFS, not SPL, even though no flag is false.
    if (activeCalibratedFlags.Length == 0)
    {
      return MultiMicRtaDisplayMode.AbsoluteDbfs;
    }

    for (var i = 0; i < activeCalibratedFlags.Length; i++)
    {
      if (!activeCalibratedFlags[i])
      {
        return MultiMicRtaDisplayMode.AbsoluteDbfs;
      }
    }

    return MultiMicRtaDisplayMode.AbsoluteSpl;
  }

  public static string UnitLegendSuffix(MultiMicRtaDisplayMode mode) => mode switch
  {
    MultiMicRtaDisplayMode.AbsoluteSpl => "dB SPL",
    MultiMicRtaDisplayMode.AbsoluteDbfs => "dBFS",
    MultiMicRtaDisplayMode.RelativeCommon => "tương đối",
    _ => "dB"
  };

  public static string AxisTitle(MultiMicRtaDisplayMode mode) => mode switch
  {
    MultiMicRtaDisplayMode.AbsoluteSpl => "RTA MIC — dB SPL",
    MultiMicRtaDisplayMode.AbsoluteDbfs => "RTA MIC — dBFS",
    MultiMicRtaDisplayMode.RelativeCommon => "RTA MIC — Tương đối",
    _ => "RTA MIC"
  };

  /// <summary>
  /// Relative mode and any other value share the symmetric ±24 dB range.
  /// </summary>
  public static (double Min, double Max) AxisRange(MultiMicRtaDisplayMode mode) => mode switch
  {
    MultiMicRtaDisplayMode.AbsoluteSpl => (40, 120),
    MultiMicRtaDisplayMode.AbsoluteDbfs => (-84, 0),
    _ => (-24, 24)
  };

  /// <summary>
  /// Writes only the first min(source, dest) bins. Non-finite input becomes NaN, and a non-finite
  /// offset or reference falls back to the raw dBFS value. Example: -30 dBFS with a calibration
  /// offset of 124 shows 94 dB SPL, and with a common reference of -40 it shows 10 in relative
  /// mode.
  /// </summary>
  public static void ConvertAbsoluteDbfsToDisplay(
    ReadOnlySpan<double> absoluteDbfs,
    Span<double> dest,
    MultiMicRtaDisplayMode mode,
    double calibrationOffsetDb,
    double commonReferenceDb)
  {
    var n = Math.Min(absoluteDbfs.Length, dest.Length);
    for (var i = 0; i < n; i++)
    {
      var db = absoluteDbfs[i];
      if (!double.IsFinite(db))
      {
        dest[i] = double.NaN;
        continue;
      }

      dest[i] = mode switch
      {
        MultiMicRtaDisplayMode.AbsoluteSpl when double.IsFinite(calibrationOffsetDb) =>
          db + calibrationOffsetDb,
        MultiMicRtaDisplayMode.AbsoluteDbfs => db,
        MultiMicRtaDisplayMode.RelativeCommon when double.IsFinite(commonReferenceDb) =>
          db - commonReferenceDb,
        _ => db
      };
    }
  }

  /// <summary>Trung bình dBFS trong dải trung tuyến.</summary>
  public static double ComputeCommonReferenceDb(
    IReadOnlyList<double> freqHz,
    IReadOnlyList<double> absoluteDbfs,
    double fMinHz = 200,
    double fMaxHz = 4000)
  {
    // Takes a plain arithmetic mean of dB values, not of power, over bins with a finite frequency
    // and level inside the inclusive band. It returns NaN when no bin qualifies, which makes the
    // relative conversion show raw dBFS.
    var sum = 0.0;
    var n = 0;
    var count = Math.Min(freqHz.Count, absoluteDbfs.Count);
    for (var i = 0; i < count; i++)
    {
      var f = freqHz[i];
      var db = absoluteDbfs[i];
      if (!double.IsFinite(f) || !double.IsFinite(db) || f < fMinHz || f > fMaxHz)
      {
        continue;
      }

      sum += db;
      n++;
    }

    return n > 0 ? sum / n : double.NaN;
  }

  /// <summary>Chênh trung bình (a − b) trên dải tần — học EQ.</summary>
  public static double MeanDifferenceDb(
    IReadOnlyList<double> a,
    IReadOnlyList<double> b,
    IReadOnlyList<double> freqHz,
    double fMinHz = 100,
    double fMaxHz = 10000)
  {
    // Bins outside the inclusive band, or with a non-finite value on either side, are skipped.
    // Example: a = -20, -30 and b = -25, -30 in band give (5 + 0) / 2 = 2.5; the result is NaN
    // when nothing qualifies.
    var sum = 0.0;
    var n = 0;
    var count = Math.Min(Math.Min(a.Count, b.Count), freqHz.Count);
    for (var i = 0; i < count; i++)
    {
      var f = freqHz[i];
      if (!double.IsFinite(f) || f < fMinHz || f > fMaxHz)
      {
        continue;
      }

      var va = a[i];
      var vb = b[i];
      if (!double.IsFinite(va) || !double.IsFinite(vb))
      {
        continue;
      }

      sum += va - vb;
      n++;
    }

    return n > 0 ? sum / n : double.NaN;
  }
}
