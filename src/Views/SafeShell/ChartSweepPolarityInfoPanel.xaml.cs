/*
 * Draws a sweep-polarity waveform from MainViewModel onto three named polylines: two faint side
 * lobes cut from the full waveform, and a bold main peak taken from its own point list. The
 * polylines are looked up by name. The control follows whichever MainViewModel is its DataContext
 * and redraws on Loaded, on DataContext change, and whenever a card property changes. When there
 * is no waveform, or it has fewer than two points, all three lines are emptied and collapsed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class ChartSweepPolarityInfoPanel : UserControl
{
    private MainViewModel? _vm;

    private Polyline? _sideLobeLeft;
    private Polyline? _sideLobeRight;
    private Polyline? _mainPeak;

    public ChartSweepPolarityInfoPanel()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Lookup happens here as well as in every sync because named elements may not be found
        // before the control has loaded.
        ResolvePolylines();
        AttachVm(DataContext as MainViewModel);
        SyncWaveformFromVm();
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // A DataContext that is not a MainViewModel detaches the old one and leaves _vm null, so
        // the sync returns without drawing.
        AttachVm(e.NewValue as MainViewModel);
        SyncWaveformFromVm();
    }

    private void ResolvePolylines()
    {
        // The ??= operator keeps a polyline once it is found, so repeated calls only retry names
        // that are still null.
        _sideLobeLeft ??= FindName("MiniIrSideLobeLeft") as Polyline;
        _sideLobeRight ??= FindName("MiniIrSideLobeRight") as Polyline;
        _mainPeak ??= FindName("MiniIrMainPeak") as Polyline;
    }

    private void AttachVm(MainViewModel? vm)
    {
        // Loaded and DataContextChanged can both pass in the same instance, and this check stops
        // it from being subscribed twice.
        if (ReferenceEquals(_vm, vm))
            return;
        if (_vm != null)
            _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = vm;
        if (_vm != null)
            _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it also triggers a redraw.
        if (e.PropertyName is null
            or "SweepPolarityCardWaveformPoints"
            or "SweepPolarityCardMainPeakPoints"
            or "SweepPolarityCardHasWaveform"
            or "SweepPolarityCardImpulseDirection"
            or "SweepPolarityCardAccent"
            or "SweepPolarityCardMuteWaveform")
        {
            SyncWaveformFromVm();
        }
    }

    private void SyncWaveformFromVm()
    {
        ResolvePolylines();
        if (_sideLobeLeft == null || _sideLobeRight == null || _mainPeak == null || _vm == null)
            return;

        if (!_vm.SweepPolarityCardHasWaveform || _vm.SweepPolarityCardWaveformPoints is not { Count: > 1 })
        {
            ClearPolyline(_sideLobeLeft);
            ClearPolyline(_sideLobeRight);
            ClearPolyline(_mainPeak);
            return;
        }

        // A muted waveform uses the unknown colour instead of the accent. The frozen brush is
        // shared by all three lines.
        var stroke = new SolidColorBrush(
            _vm.SweepPolarityCardMuteWaveform
                ? SweepPolarityVisualCardHelper.ColorUnknown
                : SweepPolarityVisualCardHelper.StrokeForAccent(_vm.SweepPolarityCardAccent));
        if (stroke.CanFreeze)
            stroke.Freeze();

        var pts = _vm.SweepPolarityCardWaveformPoints;
        int count = pts.Count;
        // Example: with 21 points, the center is 10 and the slice is 7..13. The left lobe gets
        // 0..7 and the right lobe gets 13..20, so points 8..12 are left to the main peak. With 2
        // points, each side gets one point and is cleared.
        int centerIndex = (count - 1) / 2;
        int sliceStart = Math.Max(0, centerIndex - 3);
        int sliceEnd = Math.Min(count - 1, centerIndex + 3);

        var leftPts = new PointCollection(Math.Max(0, sliceStart + 1));
        for (int i = 0; i <= sliceStart; i++)
            leftPts.Add(pts[i]);

        var rightPts = new PointCollection(Math.Max(0, count - sliceEnd));
        for (int i = sliceEnd; i < count; i++)
            rightPts.Add(pts[i]);

        ApplySide(_sideLobeLeft, leftPts, stroke);
        ApplySide(_sideLobeRight, rightPts, stroke);

        var mainPts = _vm.SweepPolarityCardMainPeakPoints;
        if (mainPts != null && mainPts.Count > 1)
        {
            // The main peak gets its own copy rather than the view model's collection instance.
            _mainPeak.Points = CopyPoints(mainPts);
            _mainPeak.Stroke = stroke;
            _mainPeak.StrokeThickness = 2.2;
            _mainPeak.Opacity = 1.0;
            _mainPeak.Visibility = Visibility.Visible;
        }
        else
        {
            ClearPolyline(_mainPeak);
        }
    }

    private static void ApplySide(Polyline line, PointCollection pts, Brush stroke)
    {
        // At least two points are needed to draw a segment. A one-point side hides the line
        // instead.
        if (pts.Count < 2)
        {
            ClearPolyline(line);
            return;
        }

        line.Points = pts;
        line.Stroke = stroke;
        line.StrokeThickness = 0.9;
        line.Opacity = 0.40;
        line.Visibility = Visibility.Visible;
    }

    private static void ClearPolyline(Polyline line)
    {
        line.Points = new PointCollection();
        line.Visibility = Visibility.Collapsed;
    }

    private static PointCollection CopyPoints(PointCollection src)
    {
        var dst = new PointCollection(src.Count);
        foreach (var p in src)
            dst.Add(p);
        return dst;
    }
}
