using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Backup;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{

    // ---- 对比图 IR 室内决策（仅嵌入物化结果，不改变决策逻辑）----
    [ObservableProperty] private string _irChartDiagPolaritySource = "IR 诊断：—";
    /// <summary>
    /// The toolkit generates a change-notifying public property from each field, named without the
    /// underscore and with the first letter capitalised, so renaming a field renames that property.
    /// Each label starts as its prefix plus a dash until a diagnosis replaces it.
    /// </summary>
    [ObservableProperty] private string _irChartDiagConfidence = "置信度：—";
    [ObservableProperty] private string _irChartDiagDecisionReason = "决策理由：—";
    [ObservableProperty] private string _irChartDiagBand = "—";
    [ObservableProperty] private string _irChartDiagDisplayAudit = "—";
    [ObservableProperty] private string _irChartWeakSignalNote = "—";

    [ObservableProperty]
    private string _sweepPolarityCalibrationStatusText = "相位校准：未训练";

    /// <summary>绘图层失败标志：为 true 时绘图异常消息置于 Status 条（其余为链路诊断单行）。</summary>
    [ObservableProperty] private bool _hasLastSweepPlotFailure;
    /// <summary>
    /// Both start empty and are read together with HasLastSweepPlotFailure above.
    /// </summary>
    [ObservableProperty] private string _lastSweepPlotFailureStage = "";
    [ObservableProperty] private string _lastSweepPlotFailureReason = "";

    /// <summary>
    /// null! only silences the nullable warning; the field stays null until something assigns it,
    /// so any read before then gets null.
    /// </summary>
    [ObservableProperty]
    private SweepPolarityTargetModeUiItem _selectedSweepPolarityTargetModeItem = null!;

    /// <summary>自动判极提示（与 EffectiveParams、V9.2 主峰参考上升沿符号一致）。</summary>
    [ObservableProperty]
    private Models.SweepPolarityAutoHint _sweepPolarityAutoHint = null!;

    [ObservableProperty]
    private SweepDelayOverlayPolarityAccentKind _sweepPolarityCardAccent = SweepDelayOverlayPolarityAccentKind.Neutral;

    [ObservableProperty]
    private int _sweepPolarityCardImpulseDirection = 1;

    [ObservableProperty]
    private string _sweepPolarityCardModeHint = "";

    /// <summary>
    /// This and the main-peak collection below start null, not empty, so check for null before
    /// iterating.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.PointCollection _sweepPolarityCardWaveformPoints = null!;

    [ObservableProperty]
    private System.Windows.Media.PointCollection _sweepPolarityCardMainPeakPoints = null!;

    [ObservableProperty]
    private bool _sweepPolarityCardHasWaveform;

    [ObservableProperty]
    private bool _sweepPolarityCardMuteWaveform;

    /// <summary>
    /// default! picks no initial quality; it only suppresses the nullable warning.
    /// </summary>
    [ObservableProperty]
    private SweepQuality _selectedSweepQuality = default!;

    /// <summary>非「确认测量」时的扫频前建议条：仅在全局展示开关开启时由 <see cref="UpdateQualityAdvisorUi"/> 赋值（状态/指标/建议由该方法统一填充）。</summary>
    [ObservableProperty] private bool _showMeasurementQualityAdvisor;

    [ObservableProperty] private string _qualityAdvisorMetricsLine = "";
    [ObservableProperty] private string _qualityAdvisorSuggestedAction = "请在下方确认测量条件后，点击「确认测量（开始扫频）」。";
    [ObservableProperty] private string _qualityAdvisorSuggestedActionBrief = "";
    // 当前条件警告展示条件：展示开关开 + 系统建议非「确认测量」。
    [ObservableProperty] private bool _qualityAdvisorShowWarning;

    [ObservableProperty] private bool _qualityAdvisorDelayPhaseUntrusted;

    [ObservableProperty]
    private SweepTestMeasurementModeUiItem _selectedSweepTestMeasurementModeItem = null!;

    [ObservableProperty]
    private string _sweepTestMeasurementModeHint = "";
    /// <summary>
    /// This string and PhaseDisplayConvention below are separate fields; setting one does not
    /// change the other here.
    /// </summary>
    [ObservableProperty] private string _selectedTfPhaseDisplayMode = "恢复真实相位";

    /// <summary>传递函数相频展示约定：恢复真实相位可与分析提示连续；衍生折叠主线为绕回 ±180° 约定。由 <see cref="ApplySweepPhasePresentationFromMeasurementMode"/> 更新。</summary>
    [ObservableProperty] private PhaseDisplayConvention _phaseDisplayConvention = PhaseDisplayConvention.ArcWrapped;
}
