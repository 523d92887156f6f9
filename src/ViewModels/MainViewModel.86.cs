using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [ObservableProperty]
    private string _performanceHudRamText;

    [ObservableProperty]
    private Brush _performanceHudRamBrush;

    [ObservableProperty]
    private string _performanceHudDropText;

    [ObservableProperty]
    private Brush _performanceHudDropBrush;

    [ObservableProperty]
    private string _performanceHudHeavyText;

    [ObservableProperty]
    private Brush _performanceHudHeavyBrush;

    [ObservableProperty]
    private string _sweepPhaseDisplayLabel;

    [ObservableProperty]
    private bool _isFineDelayRunning;

    partial void OnIsFineDelayRunningChanged(bool value)
    {
        _ioTestCenter?.SetFineDelayRunning(value);
    }

    /// <summary>传递结果弹窗：输入低频 Hz。</summary>
    [ObservableProperty]
    private string _phaseRegionLowHzInput;

    /// <summary>
    /// Editing either edge re-validates the whole pair.
    /// </summary>
    partial void OnPhaseRegionLowHzInputChanged(string value) => TryApplyPhaseRegionBandInputs();

    /// <summary>传递结果弹窗：输入高频 Hz。</summary>
    [ObservableProperty]
    private string _phaseRegionHighHzInput;

    partial void OnPhaseRegionHighHzInputChanged(string value) => TryApplyPhaseRegionBandInputs();

    [ObservableProperty]
    private string _phaseRegionInfoLine;

    [ObservableProperty]
    private string _phaseRegionTrustBanner;

    [ObservableProperty]
    private bool _phaseRegionTrustIsError;

    [ObservableProperty]
    private bool _phaseRegionAllowUntrustedExport;

    partial void OnPhaseRegionAllowUntrustedExportChanged(bool value)
    {
        // Only enabling posts the warning. Disabling leaves the status line unchanged.
        if (value)
            StatusMessage = "已允许将不安全 FIR 导出到 AutoEQ。请务必核对边界耳机、重叠/层间或仅幅值骨干等标记（参考文档《FIR 校正》5.4）。";
    }

    [ObservableProperty]
    private int _phaseFirTapCountIndex;

    [ObservableProperty]
    private int _phaseFirExportModeIndex;

    [ObservableProperty]
    private int _phaseFirExportFormatIndex;

    [ObservableProperty]
    private int _selectedFirSpeakerWayTypeIndex;

    [ObservableProperty]
    private bool _showFirImportGuide;

    [ObservableProperty]
    private bool _showPhaseRegionMiniToolbar;

    [ObservableProperty]
    private System.Windows.Thickness _phaseRegionMiniToolbarMargin;

    [ObservableProperty]
    private bool _isAutoFirDialogOpen;

    [ObservableProperty]
    private string _autoFirPreviewStatsLine;

    [ObservableProperty]
    private string _autoFirLatencyLine;

    [ObservableProperty]
    private string _autoFirExportBlockedReason;

    [ObservableProperty]
    private bool _autoFirCanExport;

    [ObservableProperty]
    private bool _autoFirCanPreview;

    [ObservableProperty]
    private bool _showAutoFirDelayAdvisor;

    [ObservableProperty]
    private string _autoFirDelayAdvisorLine;

    [ObservableProperty]
    private bool _autoFirPreviewActive;

    [ObservableProperty]
    private bool _autoFirPreviewUntrusted;

    [ObservableProperty]
    private string _autoFirExportWarningLine;

    /// <summary>
    /// hz is 0 whenever this returns false. Leading BOM, zero-width space, brackets and blanks are
    /// stripped, as are trailing blanks, line breaks and closing brackets.
    /// </summary>
    static bool TryParseStrictHzComma(string? input, out double hz)
    {
        hz = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.TrimStart('\uFEFF', '\u200B', '\uFF3B', '\uFF3D', '[', ']', ' ', '\t')
            .TrimEnd(' ', '\t', '\r', '\n', '\uFF3D', ']');
        t = t.Replace("，", ",");
        // Invariant culture keeps the period as decimal separator whatever the system locale.
        return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hz);
    }

    void TryApplyPhaseRegionBandInputs()
    {
        // Both fields must parse, low must be below high, and the band must lie strictly between
        // 0.3 Hz and 20 kHz. Any failure clears the region rather than keeping the previous one.
        if (!TryParseStrictHzComma(PhaseRegionLowHzInput, out var lo)
            || !TryParseStrictHzComma(PhaseRegionHighHzInput, out var hi)
            || lo >= hi
            || lo <= 0.3
            || hi >= 20000.0)
        {
            // NaN clears the bounds, and the plot is still redrawn so a stale band disappears.
            _plotController?.SetPhaseRegionBounds(double.NaN);
            RequestPlotUpdate();
            return;
        }

        // Ratio of the band edges, accepted from 1.04 to 720. For example, 100 Hz to 1000 Hz gives
        // 10 and is kept, while 20 Hz to 19000 Hz gives 950 and is rejected.
        var fa = hi / lo;
        if (fa < 1.04 || fa > 720.0)
        {
            _plotController?.SetPhaseRegionBounds(double.NaN);
            RequestPlotUpdate();
            return;
        }

        // Only the low edge is passed on once the pair is valid.
        _plotController?.SetPhaseRegionBounds(lo);
        RequestPlotUpdate();
    }

}
