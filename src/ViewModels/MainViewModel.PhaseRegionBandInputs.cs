/*
 * Turns two typed frequency strings into a phase-region band, applying it only when the range and
 * width-ratio checks pass and clearing the selection otherwise; also holds observable flags for
 * fine-delay and auto-FIR state.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [ObservableProperty]
    private bool _isFineDelayRunning;

    [ObservableProperty]
    private bool _isAutoFirDialogOpen;

    [ObservableProperty]
    private bool _autoFirCanExport;

    [ObservableProperty]
    private bool _autoFirPreviewActive;

    [ObservableProperty]
    private bool _autoFirPreviewUntrusted;

    /// <summary>
    /// Trims BOM, zero-width space, brackets and whitespace from the ends and maps full-width
    /// commas to ASCII before an invariant-culture parse; blank input fails with hz 0.
    /// </summary>
    static bool TryParseStrictHzComma(string? input, out double hz)
    {
        hz = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.TrimStart('\uFEFF', '\u200B', '\uFF3B', '\uFF3D', '[', ']', ' ', '\t')
            .TrimEnd(' ', '\t', '\r', '\n', '\uFF3D', ']');
        t = t.Replace("，", ",");
        return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hz);
    }

    void TryApplyPhaseRegionBandInputs()
    {
        if (!TryParseStrictHzComma(PhaseRegionLowHzInput, out var lo)
            || !TryParseStrictHzComma(PhaseRegionHighHzInput, out var hi)
            || lo >= hi
            || lo <= 0.3
            || hi >= 20000.0)
        {
            // Clearing the selection also redraws the overlay, so a stale band disappears.
            ClearPhaseRegionSelection();
            return;
        }

        // Band width as a ratio: 100 to 200 Hz gives 2.0 and passes, while 100 to 103 Hz gives
        // 1.03 and is rejected.
        var fa = hi / lo;
        if (fa < 1.04 || fa > 720.0)
        {
            ClearPhaseRegionSelection();
            return;
        }

        ApplyPhaseRegionBounds(new Models.PhaseRegionBounds(lo, hi));
    }

}
