/*
 * Backs the dialog that adds an SPL monitor: it holds the chosen name, device, input channel,
 * trace color and calibration text, and turns them into a monitor definition. The constructor
 * seeds every observable field from the caller and keeps the caller's channel and color
 * collections as given. Each label property looks up its localized text on every read. BuildResult
 * is the final step and yields either a complete definition or null.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;
using MineLix.Services.Spl;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

/// <summary>
/// One entry in the color picker: a palette index with its label and preview brush. BuildResult
/// uses only the index.
/// </summary>
public sealed class AddSplColorOption(int index, string label, Brush swatch)
{
    public int Index { get; } = index;
    public string Label { get; } = label;
    public Brush SwatchBrush { get; } = swatch;
}

public sealed partial class AddSplMonitorDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _deviceName = "";

    [ObservableProperty]
    private AddSplChannelOption? _selectedChannel;

    [ObservableProperty]
    private AddSplColorOption? _selectedColor;

    [ObservableProperty]
    private string _calProfileText = "";

    public AddSplMonitorDialogViewModel(
        string defaultName,
        string deviceName,
        ObservableCollection<AddSplChannelOption> channels,
        ObservableCollection<AddSplColorOption> colors,
        AddSplChannelOption? selectedChannel,
        AddSplColorOption? selectedColor,
        string calProfileText)
    {
        Name = defaultName;
        DeviceName = deviceName;
        Channels = channels;
        Colors = colors;
        SelectedChannel = selectedChannel;
        SelectedColor = selectedColor;
        CalProfileText = calProfileText;
    }

    public ObservableCollection<AddSplChannelOption> Channels { get; }
    public ObservableCollection<AddSplColorOption> Colors { get; }

    public string Title => Loc.T("MultiSpl_AddDialogTitle");
    public string NameLabel => Loc.T("MultiSpl_Name");
    public string DeviceLabel => Loc.T("MultiSpl_Device");
    public string ChannelLabel => Loc.T("MultiSpl_InputChannel");
    public string ColorLabel => Loc.T("MultiSpl_Color");
    public string CalProfileLabel => Loc.T("MultiSpl_CalProfile");
    public string CalHint => Loc.T("MultiSpl_CalHint");
    public string CancelText => Loc.T("MultiSpl_Cancel");
    public string AddText => Loc.T("MultiSpl_AddConfirm");

    public SplMonitorDefinition? BuildResult()
    {
        // Returns null, meaning "not ready", when no channel or color is selected or the name is
        // empty or whitespace only.
        if (SelectedChannel is null || SelectedColor is null || string.IsNullOrWhiteSpace(Name))
            return null;
        // A channel that is listed but not available is rejected the same way.
        if (!SelectedChannel.IsAvailable)
            return null;

        // The color is stored twice: as the palette index and as the ARGB value resolved from that
        // index.
        var argb = MultiMicRtaTracePalette.ForIndex(SelectedColor.Index);
        // The name is trimmed ("  Mic 1 " becomes "Mic 1"), the device name is kept as typed, and
        // the measure mode is always "SplASlow".
        return new SplMonitorDefinition
        {
            DisplayName = Name.Trim(),
            DeviceName = DeviceName,
            InputChannelIndex = SelectedChannel.Index,
            MeasureModeName = "SplASlow",
            TraceColorIndex = SelectedColor.Index,
            TraceColorArgb = MultiMicRtaTracePalette.ToArgb(argb),
        };
    }
}
