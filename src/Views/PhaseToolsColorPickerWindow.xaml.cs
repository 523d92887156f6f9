/*
 * Color picker dialog that, when loaded, builds one clickable swatch per entry of a fixed hex list
 * and returns the clicked color as an ARGB uint. Clicking a swatch sets SelectedArgb and closes
 * with DialogResult true; cancel closes with false and leaves SelectedArgb at zero.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MineLix.Views;

/// <summary>12-color swatch picker used by Phase Tools overlay trace color.</summary>
public partial class PhaseToolsColorPickerWindow : Window
{
    private static readonly string[] SwatchHex = new[]
    {
        "FF00D4FF", "FFFFB84D", "FF9D6CFF", "FF42D392", "FFFF6B9D",
        "FF5CE1E6", "FFE8E85C", "FFFF5D73", "FF88A8FF", "FFFF9F43",
        "FF66FFCC", "FFFF66AA",
    };

    public uint SelectedArgb { get; private set; }

    public uint InitialArgb { get; init; } = 0xFF00D4FF;

    public PhaseToolsColorPickerWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Clearing first keeps a repeated Loaded from adding a second set of swatches.
        SwatchGrid.Children.Clear();
        foreach (var hex in SwatchHex)
        {
            var border = new Border
            {
                Width = 56,
                Height = 36,
                Margin = new Thickness(6),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("Brush.BorderSubtle"),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = (Brush)new BrushConverter().ConvertFromString("#" + hex)!,
                Tag = hex,
            };
            border.MouseLeftButtonDown += OnSwatchClick;
            SwatchGrid.Children.Add(border);
        }
    }

    private void OnSwatchClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border || border.Tag is not string hex)
        {
            return;
        }

        // The hex is parsed as an unsigned value, and OR with 0xFF000000 sets the top byte to
        // full, so the result is opaque even for a six-digit entry.
        SelectedArgb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture) | 0xFF000000u;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
