/*
 * Maps cable-test enums and `CableSweepTestResult` fields to Vietnamese and English display
 * strings, colour codes, icon resource keys and `OperatorStatusKind` values for the UI. Most
 * formatters take a nullable result and return a dash or an empty string when the result or the
 * value they need is null or non-finite, so callers can bind them directly. Delay text prefers the
 * preformatted `Display*` strings on the result. It falls back to numeric fields, formatted here
 * or by the DSP baseline and delay-calibration helpers. `WithPresentation` is the one method that
 * builds a new result: it copies an analyzer result, fills in delay, icon, summary and verdict
 * presentation fields, and passes it through `CableTestVerdict.ApplyConsistentVerdict`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.CableTest;

/// <summary>
/// Vietnamese display strings and UI-friendly presentation data for cable tests.
/// </summary>
public static class CableTestDisplayHelper
{
    /// <summary>
    /// Also used as the channel text for the Testing status in `CableSignalChannelText`.
    /// </summary>
    public const string RunningLineText = "Testing";

    /// <summary>
    /// `VerdictPresentation` picks among these colour strings. Pass, Check and Fail each get their
    /// own colour, and every other result, including Running, gets the idle colour.
    /// </summary>
    public const string VerdictColorPass = "#34D399";
    public const string VerdictColorCheck = "#FBBF24";
    public const string VerdictColorFail = "#F87171";
    public const string VerdictColorIdle = "#9CA3AF";

    /// <summary>
    /// Unlisted enum values fall back to the enum member name, so a mode missing from this switch
    /// still shows a label.
    /// </summary>
    public static string ModeLabel(CableTestMode mode) => mode switch
    {
        CableTestMode.Xlr123 => "XLR 1-2-3",
        CableTestMode.Signal2Wire => "SIGNAL 2-WIRE",
        CableTestMode.Speaker12 => "SPEAKER 1-2",
        CableTestMode.ExternalDsp => "DSP DELAY",
        _ => mode.ToString()
    };

    /// <summary>
    /// Shorter variant of `ModeLabel`, with the same fallback to the enum name.
    /// </summary>
    public static string ModeRefLabel(CableTestMode mode) => mode switch
    {
        CableTestMode.Xlr123 => "XLR",
        CableTestMode.Signal2Wire => "SIGNAL",
        CableTestMode.Speaker12 => "SPEAKER",
        CableTestMode.ExternalDsp => "DSP",
        _ => mode.ToString()
    };

    /// <summary>
    /// Alias of `ModeLabel`. `WithPresentation` uses it to fill `CableModeDisplayName`.
    /// </summary>
    public static string ModeDisplayName(CableTestMode mode) => ModeLabel(mode);

    /// <summary>
    /// `ExternalDsp` reuses the signal 2-wire icons, and any unlisted mode falls back to the XLR
    /// icons. The key therefore always comes from one of three icon families.
    /// </summary>
    public static string GetIconResourceKey(CableTestMode mode, bool large)
    {
        return mode switch
        {
            CableTestMode.Xlr123 => large ? "IconCableXlr123Large" : "IconCableXlr123",
            CableTestMode.Signal2Wire => large ? "IconCableSignal2WireLarge" : "IconCableSignal2Wire",
            CableTestMode.Speaker12 => large ? "IconCableSpeaker12Large" : "IconCableSpeaker12",
            CableTestMode.ExternalDsp => large ? "IconCableSignal2WireLarge" : "IconCableSignal2Wire",
            _ => large ? "IconCableXlr123Large" : "IconCableXlr123"
        };
    }

    public static string GetIconForMode(CableTestMode mode) => GetIconResourceKey(mode, large: false);

    public static string GetLargeIconForMode(CableTestMode mode) => GetIconResourceKey(mode, large: true);

    /// <summary>
    /// The dash fallback covers any status not listed here.
    /// </summary>
    public static string SignalText(CableSignalStatus s) => s switch
    {
        CableSignalStatus.Ok => "Tốt",
        CableSignalStatus.NoSignal => "Mất tín hiệu",
        _ => "—"
    };

    public static string LevelText(CableLevelStatus s) => s switch
    {
        CableLevelStatus.Ok => "Tốt",
        CableLevelStatus.Weak => "Yếu",
        CableLevelStatus.Hot => "Quá mức",
        _ => "—"
    };

    /// <summary>
    /// `NotApplicable` and any unlisted value both render as a dash.
    /// </summary>
    public static string PhaseText(CablePhaseStatus s) => s switch
    {
        CablePhaseStatus.Normal => "Đúng",
        CablePhaseStatus.Reverse => "Đảo",
        CablePhaseStatus.NotApplicable => "—",
        _ => "—"
    };

    public static string NoiseText(CableNoiseStatus s) => s switch
    {
        CableNoiseStatus.Good => "Tốt",
        CableNoiseStatus.Noisy => "Nhiễu",
        _ => "—"
    };

    public static string BandwidthText(CableBandwidthStatus s) => s switch
    {
        CableBandwidthStatus.Ok => "Tốt",
        CableBandwidthStatus.Loss => "Mất dải",
        _ => "—"
    };

    /// <summary>Short response description for overlay; noise takes priority over compromised captures.</summary>
    public static string BuildResponseSummary(
        CableBandwidthStatus bandwidth,
        double lowDb,
        double midDb,
        double highDb,
        CableNoiseStatus noise = CableNoiseStatus.Good,
        CableResponseQuality quality = CableResponseQuality.Good)
    {
        // Noise is checked first. A Noisy flag, or a Noisy or Severe quality, wins over any
        // bandwidth verdict. Severe quality gives the noise-only text. Noisy quality, or the noise
        // flag with Good quality, gives the combined good-plus-noise text.
        if (noise == CableNoiseStatus.Noisy
            || quality is CableResponseQuality.Noisy or CableResponseQuality.Severe)
        {
            return quality == CableResponseQuality.Severe ? "Có nhiễu" : "Tốt / Có nhiễu";
        }

        // Without a Loss status the band levels are never inspected.
        if (bandwidth != CableBandwidthStatus.Loss)
        {
            return "Tốt";
        }

        // HF loss is tested before LF loss, so when both bands are below -6 dB (say low -8, high
        // -7) the HF text wins. Non-finite bands are skipped. If neither band qualifies, the
        // generic band-loss text is returned. `midDb` is not consulted.
        if (double.IsFinite(highDb) && highDb < -6.0)
        {
            return "Mất HF";
        }

        if (double.IsFinite(lowDb) && lowDb < -6.0)
        {
            return "Mất LF";
        }

        return "Mất dải";
    }

    /// <summary>
    /// Formats with the current culture, unlike `FormatBandDb`, which uses the invariant culture.
    /// For example, 2.47 becomes "2.5 dB".
    /// </summary>
    public static string FormatRippleDb(double db)
    {
        if (!double.IsFinite(db))
        {
            return "—";
        }

        return $"{db:F1} dB";
    }

    /// <summary>
    /// Prefers the cable-specific `CableSnrDb` and falls back to the general `SnrDb`. A dash
    /// appears only when neither is finite.
    /// </summary>
    public static string FormatSnrDb(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        return double.IsFinite(r.CableSnrDb)
            ? $"{r.CableSnrDb:F1} dB"
            : FormatMetricDb(r.SnrDb);
    }

    /// <summary>
    /// Same output as `FormatRippleDb`, used for the SNR fallback.
    /// </summary>
    private static string FormatMetricDb(double db)
    {
        if (!double.IsFinite(db))
        {
            return "—";
        }

        return $"{db:F1} dB";
    }

    /// <summary>Nhiễu line for overlay: Good/Noisy/Unknown only.</summary>
    public static string FormatOverlayNoiseLine(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        return NoiseText(r.NoiseStatus);
    }

    public static string FormatOverlayRippleLine(CableSweepTestResult? r)
    {
        return r is null ? "—" : FormatRippleDb(r.ResponseRippleDb);
    }

    public static string FormatOverlayHfRippleLine(CableSweepTestResult? r)
    {
        return r is null ? "—" : FormatRippleDb(r.HighFreqRippleDb);
    }

    /// <summary>
    /// The note is returned verbatim, and a whitespace-only note counts as absent.
    /// </summary>
    public static string FormatOverlayPhaseReliabilityLine(CableSweepTestResult? r)
    {
        return r is not null && !string.IsNullOrWhiteSpace(r.PhaseReliabilityNote)
            ? r.PhaseReliabilityNote
            : "—";
    }

    /// <summary>Internal English reason token for a result.</summary>
    public static string BuildResultReason(CableSweepTestResult r)
    {
        // The order of checks sets priority: missing input, then missing or clipping output,
        // reversed phase, noise, weak level, band loss. Only the first match is reported, so
        // output clipping with reversed phase gives "out_clipping".
        if (r.InSignalStatus == CableTestSignalChannelStatus.Missing)
        {
            return "in_missing";
        }

        if (r.OutSignalStatus is CableTestSignalChannelStatus.Missing or CableTestSignalChannelStatus.Clipping)
        {
            // The token is built from the lowercased enum member name, giving "out_missing" or
            // "out_clipping". Renaming those enum members changes the tokens.
            return "out_" + r.OutSignalStatus.ToString().ToLowerInvariant();
        }

        if (r.PhaseStatus == CablePhaseStatus.Reverse)
        {
            return "phase_reverse";
        }

        // A Noisy input channel counts as a noisy response even when `NoiseStatus` is Good.
        if (r.NoiseStatus == CableNoiseStatus.Noisy
            || r.InSignalStatus == CableTestSignalChannelStatus.Noisy)
        {
            return "noisy_response";
        }

        if (r.LevelStatus == CableLevelStatus.Weak
            || r.InSignalStatus == CableTestSignalChannelStatus.Low)
        {
            return "level_weak";
        }

        if (r.BandwidthStatus == CableBandwidthStatus.Loss)
        {
            return "bandwidth_loss";
        }

        // When no condition matched, Pass gives "pass" and any other result gives its lowercased
        // enum name, for example Check gives "check".
        return r.Result == CableOverallResult.Pass ? "pass" : r.Result.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// English channel labels. Unlisted values show Idle.
    /// </summary>
    public static string CableSignalChannelText(CableTestSignalChannelStatus s) => s switch
    {
        CableTestSignalChannelStatus.Testing => RunningLineText,
        CableTestSignalChannelStatus.Good => "Good",
        CableTestSignalChannelStatus.Low => "Low",
        CableTestSignalChannelStatus.Missing => "Missing",
        CableTestSignalChannelStatus.Clipping => "Clipping",
        CableTestSignalChannelStatus.Noisy => "Noisy",
        _ => "Idle"
    };

    public static string FormatResponseBandsLine(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        // The whole line is a dash only when all three bands are non-finite. Otherwise missing
        // bands show as dashes inside the line, e.g. "Low / Mid / High: -0.5 / — / -3.2 dB".
        if (!double.IsFinite(r.LowBandDb) && !double.IsFinite(r.MidBandDb) && !double.IsFinite(r.HighBandDb))
        {
            return "—";
        }

        return $"Low / Mid / High: {FormatBandDb(r.LowBandDb)} / {FormatBandDb(r.MidBandDb)} / {FormatBandDb(r.HighBandDb)} dB";
    }

    /// <summary>
    /// Uses the invariant culture so the decimal separator is a dot on every system locale.
    /// </summary>
    private static string FormatBandDb(double db) =>
        double.IsFinite(db) ? db.ToString("F1", CultureInfo.InvariantCulture) : "—";

    public static string ShortText(CableShortStatus s) => s switch
    {
        CableShortStatus.Ok => "Không phát hiện",
        CableShortStatus.Suspect => "Nghi chập",
        CableShortStatus.NotApplicable => "—",
        _ => "—"
    };

    /// <summary>
    /// Any value not listed shows the ready text.
    /// </summary>
    public static string GetVietnameseVerdictText(CableOverallResult r) => r switch
    {
        CableOverallResult.Pass => "ĐẠT",
        CableOverallResult.Check => "TRUNG BÌNH",
        CableOverallResult.Fail => "KÉM",
        CableOverallResult.Running => "Đang đo…",
        _ => "Sẵn sàng"
    };

    /// <summary>
    /// ASCII log tags that parallel the Vietnamese verdict texts one for one.
    /// </summary>
    public static string VerdictLogTag(CableOverallResult r) => r switch
    {
        CableOverallResult.Pass => "Dat",
        CableOverallResult.Check => "TrungBinh",
        CableOverallResult.Fail => "Kem",
        CableOverallResult.Running => "Running",
        _ => "Idle"
    };

    public static string GetVietnameseSummary(CableSweepTestResult r)
    {
        // For Check or Fail results whose Notes contain Stop, Select, busy or finaliz
        // (case-insensitive), the notes are shown as-is instead of a generated summary. Pass
        // results never take this path.
        if (!string.IsNullOrWhiteSpace(r.Notes)
            && (r.Result == CableOverallResult.Check || r.Result == CableOverallResult.Fail)
            && (r.Notes.Contains("Stop", StringComparison.OrdinalIgnoreCase)
                || r.Notes.Contains("Select", StringComparison.OrdinalIgnoreCase)
                || r.Notes.Contains("busy", StringComparison.OrdinalIgnoreCase)
                || r.Notes.Contains("finaliz", StringComparison.OrdinalIgnoreCase)))
        {
            return r.Notes;
        }

        // The calibration-mismatch message is chosen before the result switch. It therefore
        // appears for any result, including Pass, once the notes rule above has not applied.
        if (HasCalibrationMismatchNote(r))
        {
            return "Cần Calibrate Loopback lại để đo delay chính xác.";
        }

        // Running and any unlisted result give an empty string.
        return r.Result switch
        {
            CableOverallResult.Pass =>
                "Dây truyền tín hiệu tốt.",

            CableOverallResult.Check =>
                r.LevelStatus == CableLevelStatus.Weak
                    ? "Dây truyền được tín hiệu nhưng cần kiểm tra lại mức, nhiễu hoặc đầu jack."
                    : r.NoiseStatus == CableNoiseStatus.Noisy
                        ? "Dây truyền được tín hiệu nhưng cần kiểm tra lại mức, nhiễu hoặc đầu jack."
                        : r.BandwidthStatus == CableBandwidthStatus.Loss
                            ? "Dây truyền được tín hiệu nhưng cần kiểm tra lại mức, nhiễu hoặc đầu jack."
                            : r.ShortStatus == CableShortStatus.Suspect
                                ? "Dây truyền được tín hiệu nhưng cần kiểm tra lại mức, nhiễu hoặc đầu jack."
                                : (r.PhaseStatus == CablePhaseStatus.Reverse ? "Dây truyền được tín hiệu nhưng cần kiểm tra lại mức, nhiễu hoặc đầu jack." : "Dây truyền được tín hiệu nhưng cần kiểm tra lại mức, nhiễu hoặc đầu jack."),

            CableOverallResult.Fail =>
                r.SignalStatus == CableSignalStatus.NoSignal
                    ? "Dây không đạt. Kiểm tra lại dây, jack hoặc đường nối OUT→IN."
                    : r.LevelStatus == CableLevelStatus.Weak
                        ? "Dây không đạt. Kiểm tra lại dây, jack hoặc đường nối OUT→IN."
                        : "Dây không đạt. Kiểm tra lại dây, jack hoặc đường nối OUT→IN.",

            _ => string.Empty
        };
    }

    public static string GetOverlayTitle(CableTestMode mode)
    {
        // The DSP title comes from `CableTestDspVerdictHelper`, and every other mode shares one
        // cable-test title.
        return mode == CableTestMode.ExternalDsp
            ? CableTestDspVerdictHelper.OverlayTitle
            : "KẾT QUẢ ĐO DÂY";
    }

    /// <summary>
    /// `ExternalDsp` and `Speaker12` get their own signal labels, and every remaining mode shares
    /// the plain label.
    /// </summary>
    public static string GetSidebarSignalLabel(CableTestMode mode)
    {
        return mode == CableTestMode.ExternalDsp
            ? "Tín hiệu đo"
            : mode == CableTestMode.Speaker12
                ? "Tín hiệu 1-2"
                : "Tín hiệu";
    }

    public static string GetSidebarLevelLabel(CableTestMode mode)
    {
        return mode == CableTestMode.ExternalDsp
            ? "Mức đo"
            : "Mức";
    }

    public static string GetSidebarBandwidthLabel(CableTestMode mode)
    {
        return mode == CableTestMode.ExternalDsp
            ? "Đáp tuyến"
            : "Dải tần";
    }

    /// <summary>
    /// Returns the same label for every mode.
    /// </summary>
    public static string GetSidebarResultLabel(CableTestMode mode)
    {
        return "Kết quả";
    }

    public static string GetPrimaryDelayLabelVi(CableTestMode mode)
    {
        // Mode classification is delegated to `IsPassiveCableMode`. Any mode it rejects gets the
        // DSP delay label.
        return CableTestDelayCalibrationHelper.IsPassiveCableMode(mode)
            ? "Độ trễ dây"
            : "Độ trễ DSP";
    }

    public static string FormatRawInterfaceDelayVi(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        // A preformatted raw delay wins. Otherwise `RawDelayMs` is formatted, or `DelayMs` when
        // `RawDelayMs` is non-finite. A dash from either source ends the method.
        string raw = !string.IsNullOrWhiteSpace(r.DisplayRawInterfaceDelay)
            ? r.DisplayRawInterfaceDelay!
            : FormatElectricalDelay(ResolveRawDelayMs(r));
        if (raw == "—")
        {
            return "—";
        }

        // Non-DSP modes add the soundcard prefix to the raw text. `ExternalDsp` instead re-formats
        // the numeric raw delay through the DSP baseline helper, ignoring the preformatted string.
        if (r.Mode != CableTestMode.ExternalDsp)
        {
            return "Độ trễ soundcard: " + raw;
        }

        return CableTestDspBaselineWorkflowHelper.FormatRawDelayOverlay(ResolveRawDelayMs(r));
    }

    public static string FormatInterfaceOffsetVi(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "Chưa hiệu chuẩn";
        }

        // DSP mode formats the numeric `InterfaceBaselineMs` and does not look at
        // `DisplayInterfaceOffset`.
        if (r.Mode == CableTestMode.ExternalDsp)
        {
            return CableTestDspBaselineWorkflowHelper.FormatInterfaceBaselineOverlay(r.InterfaceBaselineMs);
        }

        // The literal "not calibrated", which `FormatInterfaceOffsetLine` returns for a null
        // offset, is treated like a missing value and replaced with the Vietnamese wording.
        if (string.IsNullOrWhiteSpace(r.DisplayInterfaceOffset)
            || string.Equals(r.DisplayInterfaceOffset, "not calibrated", StringComparison.OrdinalIgnoreCase))
        {
            return "Offset soundcard: Chưa hiệu chuẩn";
        }

        return "Offset soundcard: " + r.DisplayInterfaceOffset;
    }

    public static string FormatDspIncrementalOverlayLine(CableSweepTestResult? r)
    {
        // `r?.Mode` is null when `r` is null, and null never equals `ExternalDsp`, so a null
        // result also returns empty. Past this check `r` is non-null.
        if (r?.Mode != CableTestMode.ExternalDsp)
        {
            return string.Empty;
        }

        return CableTestDspBaselineWorkflowHelper.FormatIncrementalDspOverlay(r.IncrementalDspDelayMs);
    }

    public static string FormatDspCorrelationOverlayLine(CableSweepTestResult? r)
    {
        // Also returns empty when the correlation is non-finite, so the DSP helper only ever
        // receives a finite value.
        if (r?.Mode != CableTestMode.ExternalDsp || !double.IsFinite(r.Correlation))
        {
            return string.Empty;
        }

        return CableTestDspBaselineWorkflowHelper.FormatCorrelationOverlay(r.Correlation);
    }

    public static string FormatDspMethodOverlayLine(CableSweepTestResult? r)
    {
        if (r?.Mode != CableTestMode.ExternalDsp)
        {
            return string.Empty;
        }

        return CableTestDspBaselineWorkflowHelper.FormatDspMethodOverlay(r.DspDelayMethod);
    }

    public static string FormatDspConfidenceOverlayLine(CableSweepTestResult? r)
    {
        if (r?.Mode != CableTestMode.ExternalDsp)
        {
            return string.Empty;
        }

        return CableTestDspBaselineWorkflowHelper.FormatDspConfidenceOverlay(r.DspDelayConfidence);
    }

    public static string FormatPassiveDelayExplainNote(CableSweepTestResult? r)
    {
        // Only passive cable modes get the explanation. Other modes and null results get an empty
        // string.
        if (r is null || !CableTestDelayCalibrationHelper.IsPassiveCableMode(r.Mode))
        {
            return string.Empty;
        }

        // Uses the same raw-then-`DelayMs` fallback as the other delay lines.
        var raw = ResolveRawDelayMs(r);
        if (!double.IsFinite(raw))
        {
            return string.Empty;
        }

        return "Dây thụ động gần như không có độ trễ. " + FormatElectricalDelay(raw)
               + " là độ trễ soundcard/driver.";
    }

    /// <summary>
    /// True only when an interface calibration exists but the result marks it as not matched.
    /// </summary>
    private static bool HasCalibrationMismatchNote(CableSweepTestResult r)
    {
        return r.IsInterfaceDelayCalibrated && !r.IsCalibrationMatched;
    }

    public static string FormatElectricalDelay(double delayMs)
    {
        if (!double.IsFinite(delayMs))
        {
            return "—";
        }

        // Precision grows as the magnitude shrinks: 2.5 gives "2.50 ms", 0.05 gives "0.050 ms",
        // and 0.004 gives "0.0040 ms / 4.0 µs". The thresholds use the absolute value but the sign
        // is kept, so -0.004 gives "-0.0040 ms / -4.0 µs".
        var absMs = Math.Abs(delayMs);
        if (absMs >= 1.0)
        {
            return delayMs.ToString("F2", CultureInfo.InvariantCulture) + " ms";
        }

        if (absMs >= 0.01)
        {
            return delayMs.ToString("F3", CultureInfo.InvariantCulture) + " ms";
        }

        var micro = delayMs * 1000.0;
        return delayMs.ToString("F4", CultureInfo.InvariantCulture) + " ms / " + micro.ToString("F1", CultureInfo.InvariantCulture) + " µs";
    }

    private static double ResolveRawDelayMs(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return double.NaN;
        }

        // Returns NaN for a null result. Otherwise it returns `RawDelayMs` when finite, else
        // `DelayMs`, which may itself be NaN.
        return double.IsFinite(r.RawDelayMs) ? r.RawDelayMs : r.DelayMs;
    }

    /// <summary>Primary measured delay in operator microsecond/millisecond format.</summary>
    public static string FormatDelayForStatusLine(CableSweepTestResult? result)
    {
        if (result is null)
        {
            return "—";
        }

        // A preformatted delay value always wins, whatever the mode.
        if (!string.IsNullOrWhiteSpace(result.DisplayDelayValue))
        {
            return result.DisplayDelayValue!;
        }

        // A passive-mode result that reaches this point has an empty `DisplayDelayValue`, so it
        // shows the fixed zero-delay string.
        if (CableTestDelayCalibrationHelper.IsPassiveCableMode(result.Mode))
        {
            return !string.IsNullOrWhiteSpace(result.DisplayDelayValue)
                ? result.DisplayDelayValue!
                : "0.000 ms";
        }

        // For non-passive modes, `IncrementalDspDelayMs` is used, falling back to `NetDelayMs`
        // when it is null. Both may be null, and that case is left to `FormatDspDelayPrimary`.
        return CableTestDspBaselineWorkflowHelper.FormatDspDelayPrimary(
            result.IncrementalDspDelayMs ?? result.NetDelayMs);
    }

    /// <summary>Cable-test-only completed chart status line.</summary>
    public static string FormatDoneChartStatusLine(CableSweepTestResult result)
    {
        return $"Cable Test — {ModeLabel(result.Mode)} — Transfer Response — {GetVietnameseVerdictText(result.Result)}";
    }

    public static string FormatBottomStatusLine(
        CableTestMode mode,
        CableOverallResult result,
        CableSweepTestResult? full = null)
    {
        // When a full result is given, the mode and result arguments are ignored and the
        // completed-chart line is returned. That line uses em dashes, while the fallback below
        // uses middle dots.
        if (full is not null)
        {
            return FormatDoneChartStatusLine(full);
        }

        return $"Cable test · {ModeLabel(mode)} · Transfer Response · {GetVietnameseVerdictText(result)}";
    }

    public static string OverallText(CableOverallResult r) => GetVietnameseVerdictText(r);

    /// <summary>Cable-test-only running chart status line.</summary>
    public static string FormatRunningChartStatusLine(CableTestMode mode) =>
        $"Cable Test — {ModeLabel(mode)} — Transfer Response";

    /// <summary>
    /// Running maps to Unknown, the same as any idle or unlisted value.
    /// </summary>
    public static OperatorStatusKind OverallKind(CableOverallResult r) => r switch
    {
        CableOverallResult.Pass => OperatorStatusKind.Ready,
        CableOverallResult.Check => OperatorStatusKind.Warning,
        CableOverallResult.Fail => OperatorStatusKind.Fail,
        CableOverallResult.Running => OperatorStatusKind.Unknown,
        _ => OperatorStatusKind.Unknown
    };

    public static OperatorStatusKind SignalKind(CableSignalStatus s) => s switch
    {
        CableSignalStatus.Ok => OperatorStatusKind.Ready,
        CableSignalStatus.NoSignal => OperatorStatusKind.Fail,
        _ => OperatorStatusKind.Unknown
    };

    public static OperatorStatusKind LevelKind(CableLevelStatus s) => s switch
    {
        CableLevelStatus.Ok => OperatorStatusKind.Ready,
        CableLevelStatus.Weak => OperatorStatusKind.Warning,
        CableLevelStatus.Hot => OperatorStatusKind.Fail,
        _ => OperatorStatusKind.Unknown
    };

    public static OperatorStatusKind PhaseKind(CablePhaseStatus s) => s switch
    {
        CablePhaseStatus.Normal => OperatorStatusKind.Ready,
        CablePhaseStatus.Reverse => OperatorStatusKind.Fail,
        _ => OperatorStatusKind.Unknown
    };

    public static OperatorStatusKind NoiseKind(CableNoiseStatus s) => s switch
    {
        CableNoiseStatus.Good => OperatorStatusKind.Ready,
        CableNoiseStatus.Noisy => OperatorStatusKind.Warning,
        _ => OperatorStatusKind.Unknown
    };

    public static OperatorStatusKind BandwidthKind(CableBandwidthStatus s) => s switch
    {
        CableBandwidthStatus.Ok => OperatorStatusKind.Ready,
        CableBandwidthStatus.Loss => OperatorStatusKind.Warning,
        _ => OperatorStatusKind.Unknown
    };

    public static OperatorStatusKind ShortKind(CableShortStatus s) => s switch
    {
        CableShortStatus.Ok => OperatorStatusKind.Ready,
        CableShortStatus.Suspect => OperatorStatusKind.Warning,
        _ => OperatorStatusKind.Unknown
    };

    /// <summary>
    /// The text always comes from `OverallText`; only the colour depends on the result.
    /// </summary>
    public static (string Text, string Color) VerdictPresentation(CableOverallResult result)
    {
        return result switch
        {
            CableOverallResult.Pass => (OverallText(result), VerdictColorPass),
            CableOverallResult.Check => (OverallText(result), VerdictColorCheck),
            CableOverallResult.Fail => (OverallText(result), VerdictColorFail),
            _ => (OverallText(result), VerdictColorIdle)
        };
    }

    public static string VerdictIcon(CableOverallResult result) => result switch
    {
        CableOverallResult.Pass => "✓",
        CableOverallResult.Check => "⚠",
        CableOverallResult.Fail => "✕",
        _ => "●"
    };

    /// <summary>Apply consistent verdict text/colour to an existing core result (from analyzer).</summary>
    public static CableSweepTestResult WithPresentation(CableSweepTestResult core, int delaySamples, int sampleRate, double noiseFloorDbFs)
    {
        // Converts samples to milliseconds: 480 samples at 48000 Hz gives 10 ms. A negative sample
        // count or a non-positive rate gives NaN, which the delay formatters render as a dash.
        var delayMs = delaySamples >= 0 && sampleRate > 0 ? delaySamples * 1000.0 / sampleRate : double.NaN;
        // Verdict text and colour are taken from `core.Result` before `ApplyConsistentVerdict`
        // runs.
        var (text, color) = VerdictPresentation(core.Result);
        // The with-expression copies `core`, and most assignments restate its own values. The real
        // changes are: the mode name and icon keys; `ResponseSummary`, built only when blank; the
        // noise floor and `CableSnrDb` fallbacks; both delay pairs set from `delaySamples`; the
        // sample rate; and the verdict text and colour. The returned object is whatever
        // `ApplyConsistentVerdict` produces from that copy.
        return CableTestVerdict.ApplyConsistentVerdict(core with
        {
            Mode = core.Mode,
            CableModeDisplayName = ModeDisplayName(core.Mode),
            CableModeIconKey = GetIconForMode(core.Mode),
            CableModeLargeIconKey = GetLargeIconForMode(core.Mode),
            SignalStatus = core.SignalStatus,
            LevelStatus = core.LevelStatus,
            PhaseStatus = core.PhaseStatus,
            NoiseStatus = core.NoiseStatus,
            BandwidthStatus = core.BandwidthStatus,
            ShortStatus = core.ShortStatus,
            Result = core.Result,
            RmsDbFs = core.RmsDbFs,
            PeakDbFs = core.PeakDbFs,
            SnrDb = core.SnrDb,
            Correlation = core.Correlation,
            LowBandDb = core.LowBandDb,
            MidBandDb = core.MidBandDb,
            HighBandDb = core.HighBandDb,
            ResponseFrequencyHz = core.ResponseFrequencyHz,
            ResponseMagnitudeDb = core.ResponseMagnitudeDb,
            ResponsePhaseDeg = core.ResponsePhaseDeg,
            ResponseSummary = string.IsNullOrWhiteSpace(core.ResponseSummary)
                ? BuildResponseSummary(
                    core.BandwidthStatus,
                    core.LowBandDb,
                    core.MidBandDb,
                    core.HighBandDb,
                    core.NoiseStatus,
                    core.ResponseQuality)
                : core.ResponseSummary,
            ResponseIsReal = core.ResponseIsReal,
            OutSignalStatus = core.OutSignalStatus,
            InSignalStatus = core.InSignalStatus,
            OutRmsDbFs = core.OutRmsDbFs,
            OutPeakDbFs = core.OutPeakDbFs,
            InRmsDbFs = core.InRmsDbFs,
            InPeakDbFs = core.InPeakDbFs,
            ResidualNoiseDbFs = core.ResidualNoiseDbFs,
            ResponseRippleDb = core.ResponseRippleDb,
            ResponseMaxDeviationDb = core.ResponseMaxDeviationDb,
            HighFreqRippleDb = core.HighFreqRippleDb,
            CableNoiseFloorDbFs = double.IsFinite(core.CableNoiseFloorDbFs)
                ? core.CableNoiseFloorDbFs
                : noiseFloorDbFs,
            CableSnrDb = double.IsFinite(core.CableSnrDb) ? core.CableSnrDb : core.SnrDb,
            UsableHighFreqHz = core.UsableHighFreqHz,
            ResponseQuality = core.ResponseQuality,
            NoiseVerdictReason = core.NoiseVerdictReason,
            PhaseReliableUpToHz = core.PhaseReliableUpToHz,
            PhaseReliabilityNote = core.PhaseReliabilityNote,
            Notes = core.Notes,
            DelaySamples = delaySamples,
            RawDelaySamples = delaySamples,
            DelayMs = delayMs,
            RawDelayMs = delayMs,
            SampleRateHz = sampleRate,
            NoiseFloorDbFs = noiseFloorDbFs,
            SummaryMessage = core.SummaryMessage,
            DisplayVerdictText = text,
            DisplayVerdictColor = color
        });
    }

    public static string BuildSummaryMessage(CableSweepTestResult r) => GetVietnameseSummary(r);

    public static string FormatDelayPrimary(CableSweepTestResult? r) => FormatLoopbackDelayPrimary(r);

    public static string FormatLoopbackDelayPrimary(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        // Returns only the preformatted value, with no numeric fallback, unlike
        // `FormatDelayForStatusLine`.
        return string.IsNullOrWhiteSpace(r.DisplayDelayValue) ? "—" : r.DisplayDelayValue!;
    }

    public static string FormatRawDelayLine(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        // Unlike `FormatRawInterfaceDelayVi`, the raw text is returned without a prefix and
        // without any DSP-specific formatting.
        return string.IsNullOrWhiteSpace(r.DisplayRawInterfaceDelay)
            ? FormatElectricalDelay(ResolveRawDelayMs(r))
            : r.DisplayRawInterfaceDelay!;
    }

    public static string FormatInterfaceOffsetLine(CableSweepTestResult? r)
    {
        // Returns English "not calibrated" for a null result or a null offset. Empty or whitespace
        // offsets pass through unchanged.
        return r?.DisplayInterfaceOffset ?? "not calibrated";
    }

    public static string FormatNetExternalDelayLine(CableSweepTestResult? r)
    {
        // The property pattern returns a dash for a null result or a null `NetDelayMs`, and
        // otherwise binds the value to `net`.
        if (r?.NetDelayMs is not { } net)
        {
            return "—";
        }

        if (!CableTestDelayCalibrationHelper.IsPassiveCableMode(r.Mode))
        {
            // Non-passive modes clamp a negative net delay to zero before formatting, so -0.2
            // shows as zero.
            return FormatElectricalDelay(Math.Max(0, net));
        }

        // Passive modes clamp through the calibration helper, and the out flag it returns is
        // discarded.
        var clamped = CableTestDelayCalibrationHelper.ClampPassiveNet(net, out _);
        return CableTestDelayCalibrationHelper.FormatPassiveCableDelay(clamped);
    }

    public static string FormatLoopbackDelaySecondary(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        // Each part is added only when its preformatted text is non-blank. With neither present,
        // the result is empty rather than a dash.
        if (!string.IsNullOrWhiteSpace(r.DisplayRawInterfaceDelay))
        {
            parts.Add($"Raw interface delay: {r.DisplayRawInterfaceDelay}");
        }

        if (!string.IsNullOrWhiteSpace(r.DisplayInterfaceOffset))
        {
            parts.Add($"Interface offset: {r.DisplayInterfaceOffset}");
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : string.Empty;
    }

    public static string FormatSampleDelayLine(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        // `RawDelaySamples` is preferred when non-negative, and a negative count means
        // unavailable. `WithPresentation` sets both fields to the same value.
        var samples = r.RawDelaySamples >= 0 ? r.RawDelaySamples : r.DelaySamples;
        return samples >= 0 ? $"{samples} samples" : "—";
    }

    public static string FormatSampleRateLine(CableSweepTestResult? r)
    {
        return r is not null && r.SampleRateHz > 0 ? $"{r.SampleRateHz} Hz" : "—";
    }

    public static string FormatResultLine(CableSweepTestResult? r)
    {
        return r is not null ? OverallText(r.Result) : "—";
    }

    public static string FormatDelaySecondary(CableSweepTestResult? r) => FormatLoopbackDelaySecondary(r);

    public static string FormatNoisePrimary(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        return NoiseText(r.NoiseStatus);
    }

    public static string FormatNoiseSecondary(CableSweepTestResult? r)
    {
        // With no finite SNR the result is empty even when the floor is finite. The floor is
        // appended only when finite, e.g. "SNR: 42.0 dB · Floor: -90.5 dBFS".
        if (r is null || !double.IsFinite(r.SnrDb))
        {
            return string.Empty;
        }

        var parts = new List<string> { $"SNR: {r.SnrDb:F1} dB" };
        if (double.IsFinite(r.NoiseFloorDbFs))
        {
            parts.Add($"Floor: {r.NoiseFloorDbFs:F1} dBFS");
        }

        return string.Join(" · ", parts);
    }

    public static string FormatLevelPrimary(CableSweepTestResult? r)
    {
        if (r is null)
        {
            return "—";
        }

        if (r.Mode == CableTestMode.ExternalDsp)
        {
            // In DSP mode the level is shown whenever the DSP verdict helper reports an adequate
            // signal, even if `SignalStatus` is NoSignal. Otherwise NoSignal shows the not-enough
            // text.
            if (CableTestDspVerdictHelper.ShouldDisplaySignalAdequate(r))
            {
                return LevelText(r.LevelStatus);
            }

            if (r.SignalStatus == CableSignalStatus.NoSignal)
            {
                return "Không đủ";
            }
        }
        else
        {
            // Non-DSP modes replace the level with the signal-lost text whenever there is no
            // signal.
            if (r.SignalStatus == CableSignalStatus.NoSignal)
            {
                return "Mất tín hiệu";
            }
        }

        return LevelText(r.LevelStatus);
    }

    public static string FormatLevelSecondary(CableSweepTestResult? r)
    {
        return r is not null && double.IsFinite(r.RmsDbFs) ? $"{r.RmsDbFs:F1} dBFS" : string.Empty;
    }

    public static string FormatPhasePrimary(CableSweepTestResult? r)
    {
        return r is not null ? PhaseText(r.PhaseStatus) : "—";
    }

    public static string FormatOverlayPhaseLine(CableSweepTestResult? r)
    {
        return r is not null ? PhaseText(r.PhaseStatus) : "—";
    }

    public static string FormatShortPrimary(CableSweepTestResult? r)
    {
        // Short detection is not shown for `Signal2Wire` or `ExternalDsp`; those modes always get
        // a dash.
        if (r is null || r.Mode is CableTestMode.Signal2Wire or CableTestMode.ExternalDsp)
        {
            return "—";
        }

        // A failed result with no signal shows a check-the-cable hint in place of the short
        // status.
        if (r.Result == CableOverallResult.Fail
            && r.SignalStatus == CableSignalStatus.NoSignal)
        {
            return "Kiểm tra dây";
        }

        return ShortText(r.ShortStatus);
    }
}
