using MineLix.Services.Analysis;

namespace MineLix.Models;

/// <summary>Параметры безопасных границ и лимитера для AutoFir.</summary>
public sealed class PhaseZeroFirBuildSafetyOptions
{
    /// <summary>Запрошенная левая граница региона коррекции (Hz), до clamp.</summary>
    public double RequestedRegionLowHz { get; init; }

    /// <summary>Запрошенная правая граница региона коррекции (Hz), до clamp.</summary>
    public double RequestedRegionHighHz { get; init; }

    /// <summary>Безопасный диапазон; null — unsafe.</summary>
    public SafeFirBandResolver.Result? SafeBand { get; init; }

    /// <summary>Режим лимитера.</summary>
    public SafeFirCorrectionLimiter.Mode LimiterMode { get; init; }

    /// <summary>Phase Lab: опорная фаза как на графике.</summary>
    public bool UseChartPhaseReferenceForLabBuild { get; init; }

    /// <summary>Strong Lab коррекция фазы.</summary>
    public bool StrongLabPhaseCorrection { get; init; }

    /// <summary>Запретить fallback только на задержку (latency-only).</summary>
    public bool DisallowLatencyOnlyFallback { get; init; }

    /// <summary>Источник driver-safe границ: measured, metadata, conservative default.</summary>
    public string DriverRangeSource { get; init; } = "default";
}

/// <summary>Артефакты сборки AutoFIR (CSV / лог).</summary>
public sealed class PhaseZeroFirPlan
{
    /// <summary>Частота дискретизации (Hz).</summary>
    public required double SampleRateHz { get; init; }

    /// <summary>Число тапов FIR.</summary>
    public required int Taps { get; init; }

    /// <summary>Левая граница региона коррекции (Hz) после clamp.</summary>
    public required double RegionLowHz { get; init; }

    /// <summary>Правая граница региона коррекции (Hz) после clamp.</summary>
    public required double RegionHighHz { get; init; }

    /// <summary>Целевая фаза (deg).</summary>
    public required double TargetPhaseDegrees { get; init; }

    /// <summary>Использованная задержка, мс.</summary>
    public required double DelayMsUsed { get; init; }

    /// <summary>Доверенный ли режим (fine / coarse-fallback).</summary>
    public required bool DelayTrusted { get; init; }

    /// <summary>Метка fine / coarse-fallback / rejected / …</summary>
    public required string DelaySource { get; init; }

    /// <summary>Legacy metrics RMS before correction (deg), diagnostics only.</summary>
    public double PhaseRmsBeforeDeg { get; init; }

    /// <summary>Legacy metrics RMS after correction (deg), diagnostics only.</summary>
    public double PhaseRmsAfterDeg { get; init; }

    /// <summary>Legacy improvement RMS (deg), diagnostics only.</summary>
    public double ImprovementRmsDeg { get; init; }

    /// <summary>Частоты FIR-сетки (Hz).</summary>
    public required double[] FrequenciesHz { get; init; }

    /// <summary>Исходная фаза (deg).</summary>
    public required double[] OriginalPhaseDegrees { get; init; }

    /// <summary>Предсказанная фаза после полного ядра FIR (deg).</summary>
    public required double[] PredictedPhaseDegrees { get; init; }

    /// <summary>Фаза коррекции (deg).</summary>
    public required double[] CorrectionPhaseDegrees { get; init; }

    /// <summary>Коэффициенты FIR.</summary>
    public required double[] FirCoefficients { get; init; }

    /// <summary>Пик до финальной нормализации.</summary>
    public required double FirPeakBeforeNormalize { get; init; }

    /// <summary>Пик после нормализации.</summary>
    public required double FirPeakAfterNormalize { get; init; }

    /// <summary>Approximate symmetric FIR latency (ms).</summary>
    public required double LatencyMs { get; init; }

    /// <summary>Человекочитаемая метка доверия.</summary>
    public required string TrustLabel { get; init; }

    /// <summary>Сводные предупреждения в лог.</summary>
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>Число точек измерения для baseline-fit.</summary>
    public int BaselinePointCount { get; init; }

    /// <summary>Baseline intercept (deg), исключён из correction target.</summary>
    public double BaselineInterceptDeg { get; init; }

    /// <summary>Baseline slope (deg/Hz), исключён из correction target.</summary>
    public double BaselineSlopeDegPerHz { get; init; }

    /// <summary>Max peak-corrected measured phase residual in correction region (deg).</summary>
    public double MeasuredResidualMaxAbsDeg { get; init; }

    /// <summary>Strength too low to improve measured phase residual.</summary>
    public bool StrengthTooLowForPhaseImprovement { get; init; }

    /// <summary>Amplitude safety passed (no boost/cut beyond caps, finite coefficients).</summary>
    public bool MagnitudeSafe { get; init; }

    /// <summary>Structured magnitude safety report.</summary>
    public FirMagnitudeSafetyReport? MagnitudeSafety { get; init; }

    /// <summary>Recommended FIR order from geometry.</summary>
    public AutoFirTapsSuggestion? TapsSuggestion { get; init; }

    /// <summary>Optional phase-only minimum-phase design diagnostics.</summary>
    public PhaseOnlyFirDesignResult? FirDesignDiagnostics { get; init; }

    /// <summary>Официальный экспорт разрешён.</summary>
    public bool OfficialExportAllowed { get; init; }

    /// <summary>Requested configured low edge before safe clamp (Hz).</summary>
    public double RequestedRegionLowHz { get; init; }

    /// <summary>Requested configured high edge before safe clamp (Hz).</summary>
    public double RequestedRegionHighHz { get; init; }

    /// <summary>Applied correction band start (Hz) after driver-safe clamp.</summary>
    public double CorrectionBandStartHz { get; init; }

    /// <summary>Applied correction band end (Hz) after driver-safe clamp.</summary>
    public double CorrectionBandEndHz { get; init; }

    /// <summary>Normalization policy label for export diagnostics.</summary>
    public string Normalization { get; init; } = "unity-gain geometric mean";

    /// <summary>Max boost applied (dB).</summary>
    public double MaxBoostDbApplied { get; init; }

    /// <summary>Max cut applied (dB).</summary>
    public double MaxCutDbApplied { get; init; }

    /// <summary>True if any output limiter engaged.</summary>
    public bool LimiterApplied { get; init; }

    /// <summary>Applied correction strength.</summary>
    public double CorrectionStrengthUsed { get; init; } = 1.0;

    /// <summary>Phase reference policy for Auto FIR.</summary>
    public string PhaseReferenceSource { get; init; } = "ChartDisplayPhase";

    /// <summary>True when lab preview may be shown for review.</summary>
    public bool LabPreviewAllowed { get; init; } = true;

    /// <summary>Structured phase diagnostic status.</summary>
    public AutoFirPhasePreviewStatus PhasePreviewStatus { get; init; } = AutoFirPhasePreviewStatus.Failed;

    /// <summary>Structured magnitude safety status.</summary>
    public AutoFirMagnitudeSafetyStatus MagnitudeSafetyStatus { get; init; } = AutoFirMagnitudeSafetyStatus.LabOnly;

    /// <summary>Structured delay trust status.</summary>
    public AutoFirDelayTrustStatus DelayTrustStatus { get; init; } = AutoFirDelayTrustStatus.Untrusted;

    /// <summary>Export gate status.</summary>
    public AutoFirExportStatus ExportStatus { get; init; } = AutoFirExportStatus.Locked;

    /// <summary>Human-readable export lock reason (empty when allowed).</summary>
    public string ExportLockReason { get; init; } = string.Empty;

    /// <summary>Active design method label (IterativeProjection default).</summary>
    public string DesignMethod { get; init; } = "IterativeProjection";

    /// <summary>Candidate log for diagnostics/export.</summary>
    public IReadOnlyList<AutoFirSynthesisCandidateLog> SynthesisCandidates { get; init; } =
        Array.Empty<AutoFirSynthesisCandidateLog>();

    /// <summary>Human-readable limiter reasons.</summary>
    public IReadOnlyList<string> LimiterReasons { get; init; } = Array.Empty<string>();

    /// <summary>One-line safe band summary.</summary>
    public string SafeBandSummaryLine { get; init; } = string.Empty;
}

/// <summary>Свидетельства полярности по фазе.</summary>
public sealed class PolarityPhaseEvidenceReport
{
    /// <summary>Вид свидетельства полярности.</summary>
    public PolarityPhaseEvidenceKind Kind { get; init; }

    /// <summary>Число использованных точек.</summary>
    public int UsedPointCount { get; init; }

    /// <summary>Без достаточной фазовой информации.</summary>
    public static PolarityPhaseEvidenceReport Unknown() => new()
    {
        Kind = PolarityPhaseEvidenceKind.Unknown
    };

    /// <summary>Медианное отклонение фазы (deg); NaN при нехватке данных.</summary>
    public double MedianPhaseDeltaDeg { get; init; } = double.NaN;
}
