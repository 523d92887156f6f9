/*
 * Wraps measurement snapshots and phase-tools snapshots as bindable items for curve lists. The
 * measurement item copies name, visibility and color from its payload at construction, then writes
 * each later change back to the payload through the generated change hooks and raises
 * notifications for the derived glyph and brush. The phase-tools item keeps its own bindable name,
 * overlay flag and color next to its payload.
 */
using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using Brush = System.Windows.Media.Brush;

namespace MineLix.ViewModels;

public partial class MeasurementSnapshotItemViewModel : ObservableObject
{
    public MeasurementSnapshot Payload { get; }

    public Guid Id => Payload.Id;

    public string TimeShort =>
        Payload.TimestampUtc.ToLocalTime().ToString("HH:mm");

    [ObservableProperty]
    private string _displayName;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private uint _curveColorArgb;

    public System.Windows.Media.Brush CurveBrush
    {
        get
        {
            // A new frozen brush is built on every read, so the getter always reflects the current
            // ARGB value; the color change hook raises the notification that triggers a re-read.
            return CreateBrush(CurveColorArgb);
        }
    }

    public string VisibilityGlyph => IsVisible ? "👁" : "○";

    public string EffectiveDelayDiagnosticText =>
        NoiseTfCommonDelayReference.FormatTraceEffectiveDiagnostic(
            Payload.NoiseTfEffectiveDelayMsAtCapture);

    public string DelayStackTooltip
    {
        get
        {
            if (!NoiseTfSnapshotFactory.IsNoiseTfSnapshot(Payload))
                return DisplayName;

            // Noise TF snapshots show the effective delay recorded at capture, while other
            // snapshots fall back to their display name.
            return "Eff @ capture: " + EffectiveDelayDiagnosticText;
        }
    }

    public MeasurementSnapshotItemViewModel(MeasurementSnapshot payload)
    {
        Payload = payload;
        // Assigning through the generated properties runs the change hooks, which write these same
        // values back to the payload.
        DisplayName = payload.Name;
        IsVisible = payload.IsVisible;

        CurveColorArgb = payload.ColorArgb;
    }

    partial void OnDisplayNameChanged(string value) => Payload.Name = value;

    partial void OnIsVisibleChanged(bool value)
    {
        Payload.IsVisible = value;
        OnPropertyChanged(nameof(VisibilityGlyph));
    }

    partial void OnIsSelectedChanged(bool value) => OnPropertyChanged(nameof(VisibilityGlyph));

    partial void OnCurveColorArgbChanged(uint value)
    {
        Payload.ColorArgb = value;
        OnPropertyChanged(nameof(CurveBrush));
    }

    private static SolidColorBrush CreateBrush(uint argb)
    {
        // Unpacks 0xAARRGGBB, so 0x80FF8000 gives a=0x80, r=0xFF, g=0x80, b=0x00.
        byte a = (byte)((argb >> 24) & 0xFF);
        byte r = (byte)((argb >> 16) & 0xFF);
        byte g = (byte)((argb >> 8) & 0xFF);
        byte b = (byte)(argb & 0xFF);
        // A zero alpha is treated as opaque, so 0x00FF0000 renders as solid red instead of
        // invisible.
        if (a == 0)
            a = 0xFF;

        var br = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        // Freezing makes the brush immutable, which lets WPF share it across threads.
        br.Freeze();
        return br;
    }
}

public partial class PhaseToolsSnapshotItemViewModel : ObservableObject
{
    public PhaseToolsExpandedSnapshot Payload { get; }

    public Guid Id => Payload.Id;

    public PhaseToolsSnapshotItemViewModel(
        PhaseToolsExpandedSnapshot payload,
        string initialDisplayName,
        uint curveColorArgb)
    {
        Payload = payload;
        // The display name and color come from the caller, not from the payload.
        DisplayName = initialDisplayName;
        CurveColorArgb = curveColorArgb;
    }

    public string Tooltip =>
        $"Snapshot {Payload.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
        "Bấm: bật/tắt so sánh với đo hiện tại · Chuột phải: đổi tên / màu / xóa";

    [ObservableProperty]
    private string _displayName;

    [ObservableProperty]
    private bool _isOverlayVisible;

    [ObservableProperty]
    private uint _curveColorArgb;
}
