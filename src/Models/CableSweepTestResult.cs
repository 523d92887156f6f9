/*
 * Holds the full outcome of one cable sweep test as an immutable record: status enums and an
 * overall verdict, output and capture signal levels, delay estimates from several methods with
 * interface-baseline bookkeeping, preformatted UI strings, and insertion-response curves. Every
 * property is init-only, so a producer fills it in one object initializer, and changes are made as
 * copies with a `with` expression. Mode is `required`, so an initializer that omits it does not
 * compile. Unmeasured values have sentinel defaults: -1 for the sample delays, NaN for most
 * doubles, null for the nullable millisecond values, and empty strings or empty arrays elsewhere.
 */
using System;

namespace MineLix.Models;

/// <summary>
/// Nothing here is computed. DelayMs is stored apart from DelaySamples and SampleRateHz, and
/// NetDelayMs apart from DelayMs and InterfaceOffsetMs, so a producer must set each of them
/// consistently. Consumers should check for the sentinels before formatting: a DelaySamples of -1
/// means no delay was set, and NaN propagates through any arithmetic. The record does not enforce
/// equal lengths across the Response and RawResponse arrays, so index-wise pairing needs a length
/// check. Record equality compares these arrays by reference, not element by element. With no other
/// values set, DisplayVerdictText is "Ready" and ResponseIsReal is true.
/// </summary>
public sealed record CableSweepTestResult
{
    /// <summary>线缆测试模式。</summary>
    public required CableTestMode Mode { get; init; }

    /// <summary>当前模式显示名称。</summary>
    public string CableModeDisplayName { get; init; } = string.Empty;

    /// <summary>当前模式图标键。</summary>
    public string CableModeIconKey { get; init; } = string.Empty;

    /// <summary>当前模式大图标键。</summary>
    public string CableModeLargeIconKey { get; init; } = string.Empty;

    /// <summary>指标信号状态。</summary>
    public CableSignalStatus SignalStatus { get; init; }

    /// <summary>测试电平状态。</summary>
    public CableLevelStatus LevelStatus { get; init; }

    /// <summary>相位判读状态。</summary>
    public CablePhaseStatus PhaseStatus { get; init; }

    /// <summary>噪声状态。</summary>
    public CableNoiseStatus NoiseStatus { get; init; }

    /// <summary>高频可用性状态。</summary>
    public CableBandwidthStatus BandwidthStatus { get; init; }

    /// <summary>短线或串扰测试状态。</summary>
    public CableShortStatus ShortStatus { get; init; }

    /// <summary>兼容性指标总体结论。</summary>
    public CableOverallResult Result { get; init; }

    /// <summary>指标信号 RMS 电平，单位 dBFS。</summary>
    public double RmsDbFs { get; init; }

    /// <summary>指标信号峰值电平，单位 dBFS。</summary>
    public double PeakDbFs { get; init; }

    /// <summary>指标信号相对噪底的信噪比，单位 dB。</summary>
    public double SnrDb { get; init; }

    /// <summary>输出和采集信号之间的相关性。</summary>
    public double Correlation { get; init; }

    /// <summary>低频段相对整体电平的偏移，单位 dB。</summary>
    public double LowBandDb { get; init; }

    /// <summary>中频段相对整体电平的偏移，单位 dB。</summary>
    public double MidBandDb { get; init; }

    /// <summary>高频段相对整体电平的偏移，单位 dB。</summary>
    public double HighBandDb { get; init; }

    /// <summary>采集信号相对输出信号的采样点延迟。</summary>
    public int DelaySamples { get; init; } = -1;

    /// <summary>原始延迟采样点数。</summary>
    public int RawDelaySamples { get; init; } = -1;

    /// <summary>换算为毫秒的延迟。</summary>
    public double DelayMs { get; init; } = double.NaN;

    /// <summary>原始换算为毫秒的延迟。</summary>
    public double RawDelayMs { get; init; } = double.NaN;

    /// <summary>本次测量使用的采样率，单位 Hz。</summary>
    public int SampleRateHz { get; init; }

    /// <summary>当前测量模式启用的接口补偿量，单位毫秒。</summary>
    public double? InterfaceOffsetMs { get; init; }

    /// <summary>当前测量模式是否已启用接口延迟补偿。</summary>
    public bool IsInterfaceDelayCalibrated { get; init; }

    /// <summary>接口基线是否按当前模式校准完成。</summary>
    public bool IsCalibrationMatched { get; init; }

    /// <summary>扣除接口补偿后的净延迟。</summary>
    public double? NetDelayMs { get; init; }

    /// <summary>当前模式保存的接口基线。</summary>
    public double? InterfaceBaselineMs { get; init; }

    /// <summary>本次相对接口基线的增量 DSP 延迟。</summary>
    public double? IncrementalDspDelayMs { get; init; }

    /// <summary>原始延迟减基线后的差值。</summary>
    public double? DspRawDeltaMs { get; init; }

    /// <summary>GCC 方法提供的增量延迟。</summary>
    public double? DspGccIncrementalMs { get; init; }

    /// <summary>GCC 方法评分。</summary>
    public double DspGccScore { get; init; }

    /// <summary>相位斜率方法提供的增量延迟。</summary>
    public double? DspPhaseSlopeDelayMs { get; init; }

    /// <summary>相位斜率方法置信度。</summary>
    public double DspPhaseSlopeConfidence { get; init; }

    /// <summary>冲激峰值方法提供的增量延迟。</summary>
    public double? DspImpulseDeltaMs { get; init; }

    /// <summary>冲激峰值方法评分。</summary>
    public double DspImpulseScore { get; init; }

    /// <summary>最终采用的延迟方法名称。</summary>
    public string DspDelayMethod { get; init; } = string.Empty;

    /// <summary>最终延迟的置信度标签。</summary>
    public string DspDelayConfidence { get; init; } = string.Empty;

    /// <summary>延迟结果是否疑似为 0 点。</summary>
    public bool DspDelayZeroSuspect { get; init; }

    /// <summary>延迟疑似 0 点时的说明文本。</summary>
    public string DspDelayZeroSuspectReason { get; init; } = string.Empty;

    /// <summary>当前测试模式下接口基线是否已完成。</summary>
    public bool InterfaceBaselineMatched { get; init; }

    /// <summary>是否需要接口基线才能显示准确的 DSP 延迟。</summary>
    public bool InterfaceBaselineRequired { get; init; }

    /// <summary>UI 显示延迟的字段标签。</summary>
    public string DisplayDelayLabel { get; init; } = string.Empty;

    /// <summary>UI 显示的延迟主值。</summary>
    public string DisplayDelayValue { get; init; } = string.Empty;

    /// <summary>UI 显示的延迟附加说明。</summary>
    public string DisplayDelayNote { get; init; } = string.Empty;

    /// <summary>UI 显示的原始接口延迟。</summary>
    public string DisplayRawInterfaceDelay { get; init; } = string.Empty;

    /// <summary>UI 显示的接口偏移量。</summary>
    public string DisplayInterfaceOffset { get; init; } = string.Empty;

    /// <summary>系统噪声底。</summary>
    public double NoiseFloorDbFs { get; init; } = double.NaN;

    /// <summary>结果备注。</summary>
    public string Notes { get; init; } = string.Empty;

    /// <summary>界面摘要行。</summary>
    public string SummaryMessage { get; init; } = string.Empty;

    /// <summary>UI 结论文本。</summary>
    public string DisplayVerdictText { get; init; } = "Ready";

    /// <summary>UI 结论色。</summary>
    public string DisplayVerdictColor { get; init; } = "#9CA3AF";

    /// <summary>插入响应频率点，单位 Hz。</summary>
    public double[] ResponseFrequencyHz { get; init; } = Array.Empty<double>();

    /// <summary>插入响应幅度，单位 dB。</summary>
    public double[] ResponseMagnitudeDb { get; init; } = Array.Empty<double>();

    /// <summary>插入响应相位，单位度。</summary>
    public double[] ResponsePhaseDeg { get; init; } = Array.Empty<double>();

    /// <summary>插入响应摘要。</summary>
    public string ResponseSummary { get; init; } = string.Empty;

    /// <summary>响应显示是否为真实测量。</summary>
    public bool ResponseIsReal { get; init; } = true;

    /// <summary>输出信号通道状态。</summary>
    public CableTestSignalChannelStatus OutSignalStatus { get; init; }

    /// <summary>采集信号通道状态。</summary>
    public CableTestSignalChannelStatus InSignalStatus { get; init; }

    /// <summary>输出路径 RMS 电平，单位 dBFS。</summary>
    public double OutRmsDbFs { get; init; } = double.NaN;

    /// <summary>输出路径峰值电平，单位 dBFS。</summary>
    public double OutPeakDbFs { get; init; } = double.NaN;

    /// <summary>采集路径 RMS 电平，单位 dBFS。</summary>
    public double InRmsDbFs { get; init; } = double.NaN;

    /// <summary>采集路径峰值电平，单位 dBFS。</summary>
    public double InPeakDbFs { get; init; } = double.NaN;

    /// <summary>残余噪声底，单位 dBFS。</summary>
    public double ResidualNoiseDbFs { get; init; } = double.NaN;

    /// <summary>插入响应波动，单位 dB。</summary>
    public double ResponseRippleDb { get; init; } = double.NaN;

    /// <summary>插入响应最大偏移，单位 dB。</summary>
    public double ResponseMaxDeviationDb { get; init; } = double.NaN;

    /// <summary>高频波动，单位 dB。</summary>
    public double HighFreqRippleDb { get; init; } = double.NaN;

    /// <summary>线缆噪声底，单位 dBFS。</summary>
    public double CableNoiseFloorDbFs { get; init; } = double.NaN;

    /// <summary>线缆路径信噪比，单位 dB。</summary>
    public double CableSnrDb { get; init; } = double.NaN;

    /// <summary>可用高频上限频率，单位 Hz。</summary>
    public double UsableHighFreqHz { get; init; } = double.NaN;

    /// <summary>响应质量分级。</summary>
    public CableResponseQuality ResponseQuality { get; init; }

    /// <summary>噪声判读原因。</summary>
    public string NoiseVerdictReason { get; init; } = string.Empty;

    /// <summary>相位已知可靠的最高频率，单位 Hz。</summary>
    public double PhaseReliableUpToHz { get; init; } = double.NaN;

    /// <summary>相位可靠性说明。</summary>
    public string PhaseReliabilityNote { get; init; } = string.Empty;

    /// <summary>响应相干性数组。</summary>
    public double[] ResponseCoherence { get; init; } = Array.Empty<double>();

    /// <summary>原始响应频率点，单位 Hz。</summary>
    public double[] RawResponseFrequencyHz { get; init; } = Array.Empty<double>();

    /// <summary>原始响应幅度，单位 dB。</summary>
    public double[] RawResponseMagnitudeDb { get; init; } = Array.Empty<double>();

    /// <summary>原始响应相位，单位度。</summary>
    public double[] RawResponsePhaseDeg { get; init; } = Array.Empty<double>();
}
