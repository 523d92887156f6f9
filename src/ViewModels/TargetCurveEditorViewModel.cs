/*
 * Lets the user edit a target curve made of frequency and gain anchors, shown both as rows in the
 * Points collection and on an OxyPlot chart. The chart has scatter markers at the anchors and a
 * line interpolated through them on a log-spaced grid from 20 Hz to 20 kHz. Commands, templates,
 * file loads and the chart's mouse handlers all change Points. Almost every change ends with
 * SortPointsStable followed by RebuildPlotSeries, so the rows stay sorted by frequency and the
 * chart matches them. Anchor drags update rows at once but redraw through a short debounce timer.
 * AttachPlotView must be called before mouse editing works, and DetachPlotView unhooks those
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;

namespace MineLix.ViewModels;

public sealed partial class TargetCurveEditorViewModel : ObservableObject
{
    /// <summary>
    /// AddPoint and the double-click handler refuse to add an anchor once Points holds this many.
    /// </summary>
    public const int MaxAnchorPoints = 48;

    /// <summary>
    /// Loads, validates and saves curve files; the view model only turns their anchors into rows
    /// and back.
    /// </summary>
    private readonly CustomTargetCurveService _curveService;

    /// <summary>
    /// Used as the curve name when saving and as the default file name in save dialogs. Templates
    /// and loads overwrite it.
    /// </summary>
    [ObservableProperty]
    private string _presetName = "Flat Reference";

    /// <summary>
    /// Null or blank means SavePreset goes through the Save As dialog instead of writing in place.
    /// </summary>
    [ObservableProperty]
    private string? _currentFilePath;

    [ObservableProperty]
    private string _statusHint = string.Empty;

    /// <summary>
    /// The row that DeleteSelected removes.
    /// </summary>
    [ObservableProperty]
    private TargetCurveEditorPointRow? _selectedPoint;

    /// <summary>Set when a preset save or Apply wrote a file.</summary>
    public string? LastSavedFilePath { get; private set; }

    /// <summary>
    /// Kept sorted by frequency with no duplicate frequencies after each edit. Drags change row
    /// objects in place, so other references to a row stay valid across a re-sort.
    /// </summary>
    public ObservableCollection<TargetCurveEditorPointRow> Points { get; } = new();

    public TargetCurveEditorViewModel(CustomTargetCurveService curveService, string? initialFilePath)
    {
        // BuildPlot runs before any anchors are added, because RebuildPlotSeries returns early
        // while the series are null.
        _curveService = curveService;
        _currentFilePath = initialFilePath;
        BuildPlot();

        // If the file can't be read, the editor falls back to the flat template and the error text
        // is dropped.
        if (!string.IsNullOrWhiteSpace(initialFilePath) && _curveService.TryLoadFromFile(initialFilePath, out var loaded, out _))
        {
            // A curve with no name takes the file name without its extension.
            PresetName = loaded.Name ?? Path.GetFileNameWithoutExtension(initialFilePath);
            foreach (var (f, g) in loaded.Anchors)
                Points.Add(new TargetCurveEditorPointRow(f, g));
            SortPointsStable();
            RebuildPlotSeries();
        }
        else
        {
            ApplyTemplate(TargetCurveQuickTemplate.Flat);
        }

        StatusHint = string.IsNullOrWhiteSpace(initialFilePath)
            ? "Curve mới — chưa lưu file."
            : "Đang mở: " + Path.GetFileName(initialFilePath);
    }

    /// <summary>
    /// Raised through OnPropertyChanged in BuildPlot, the only place the model is created.
    /// </summary>
    public PlotModel? EditorPlot => _plotModel;

    private PlotModel? _plotModel;
    private LineSeries? _lineSeries;
    private ScatterSeries? _scatterSeries;
    private PlotView? _plotView;
    /// <summary>
    /// The row under the pointer from mouse-down to mouse-up; null when no drag is active.
    /// </summary>
    private TargetCurveEditorPointRow? _dragRow;

    /// <summary>Coalesces chart rebuilds during anchor drags (each rebuild replaces 200-point line + markers).</summary>
    private DispatcherTimer? _plotRebuildDebounceTimer;
    /// <summary>
    /// Each ApplyDrag restarts the timer, so the chart redraws 24 ms after the last mouse move of a
    /// burst rather than on every move.
    /// </summary>
    private const int PlotRebuildDebounceMs = 24;

    public void AttachPlotView(PlotView plotView)
    {
        // Detaching first means calling this twice does not subscribe the handlers twice.
        DetachPlotView();
        _plotView = plotView;
        plotView.Controller = null;
        plotView.MouseLeftButtonDown += PlotView_MouseLeftButtonDown;
        plotView.MouseMove += PlotView_MouseMove;
        plotView.MouseLeftButtonUp += PlotView_MouseLeftButtonUp;
        plotView.MouseDoubleClick += PlotView_MouseDoubleClick;
    }

    public void DetachPlotView()
    {
        if (_plotView == null) return;
        _plotView.MouseLeftButtonDown -= PlotView_MouseLeftButtonDown;
        _plotView.MouseMove -= PlotView_MouseMove;
        _plotView.MouseLeftButtonUp -= PlotView_MouseLeftButtonUp;
        _plotView.MouseDoubleClick -= PlotView_MouseDoubleClick;
        _plotView = null;
    }

    private void BuildPlot()
    {
        _plotModel = TargetCurveEditorPlotHelper.CreateModel(out _lineSeries, out _scatterSeries);
        OnPropertyChanged(nameof(EditorPlot));
    }

    public void RebuildPlotSeries()
    {
        // Sorting first keeps the line's anchor array in ascending frequency order for the
        // interpolation.
        SortPointsStable();
        if (_lineSeries == null || _scatterSeries == null || _plotModel == null) return;

        _scatterSeries.Points.Clear();
        foreach (var p in Points)
            _scatterSeries.Points.Add(new ScatterPoint(p.FrequencyHz, p.GainDb));

        _lineSeries.Points.Clear();
        // One anchor shows only a marker; a line needs at least two.
        if (Points.Count >= 2)
        {
            // 200 frequencies spaced evenly on a log scale, matching the chart's logarithmic
            // bottom axis.
            var dense = LogSpace(20, 20000, 200);
            var anchors = Points.Select(x => (x.FrequencyHz, x.GainDb)).ToArray();
            var y = VocalTargetCurveBuilder.InterpolateAnchorsOntoGrid(dense, anchors);
            for (var i = 0; i < dense.Count; i++)
                _lineSeries.Points.Add(new DataPoint(dense[i], y[i]));
        }

        // Fits the gain axis to the anchors. The padding is at least 2 dB or 12% of the span, the
        // limits are rounded outward to multiples of 3 dB, and the result is capped at ±24 dB.
        // With gains -1 to 2, the pad is 2 and the axis runs from -3 to 6.
        var y1 = _plotModel.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (y1 != null && Points.Count > 0)
        {
            var min = Points.Min(p => p.GainDb);
            var max = Points.Max(p => p.GainDb);
            var pad = Math.Max(2, (max - min) * 0.12);
            y1.Minimum = Math.Max(-24, Math.Floor((min - pad) / 3) * 3);
            y1.Maximum = Math.Min(24, Math.Ceiling((max + pad) / 3) * 3);
            // This happens when every gain lies beyond ±24. For example, with all gains at 30 the
            // minimum becomes 27 and the maximum is capped at 24, so the axis falls back to ±12
            // dB.
            if (y1.Maximum <= y1.Minimum)
            {
                y1.Minimum = -12;
                y1.Maximum = 12;
            }
        }

        _plotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// Returns n values from f0 to f1 with a constant ratio between neighbours. For 20 Hz to 20 kHz
    /// with n = 200, each step multiplies by 10^(3/199).
    /// </summary>
    private static List<double> LogSpace(double f0, double f1, int n)
    {
        var list = new List<double>(n);
        var a = Math.Log10(f0);
        var b = Math.Log10(f1);
        for (var i = 0; i < n; i++)
        {
            var u = (double)i / (n - 1);
            list.Add(Math.Pow(10, a + (b - a) * u));
        }
        return list;
    }

    public void SortPointsStable()
    {
        // Snapshot, sort, rebuild
        var ordered = Points.OrderBy(p => p.FrequencyHz).ToList();
        // OrderBy is stable, so rows with equal frequencies keep their collection order. Removing
        // index i-1 keeps the later row of each equal pair, so a newly added anchor replaces an
        // existing one at the same frequency.
        for (var i = ordered.Count - 1; i > 0; i--)
        {
            if (Math.Abs(ordered[i].FrequencyHz - ordered[i - 1].FrequencyHz) < 1e-9)
                ordered.RemoveAt(i - 1);
        }

        // Clearing and re-adding raises collection change notifications, but the row instances
        // themselves are reused.
        Points.Clear();
        foreach (var p in ordered)
            Points.Add(p);
    }

    private void PlotView_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (_plotView?.Model == null || _scatterSeries == null) return;
        var pos = e.GetPosition(_plotView);
        var sp = new ScreenPoint(pos.X, pos.Y);
        // An anchor is picked only when the click lands within 14 screen pixels of its marker.
        const double maxDistPx = 14;

        // Sorting settles any pending edits before an index into Points is chosen.
        SortPointsStable();

        var hitIndex = HitTestAnchor(sp, maxDistPx);
        if (hitIndex != null && hitIndex >= 0 && hitIndex < Points.Count)
        {
            _dragRow = Points[hitIndex.Value];
            // Capturing the mouse keeps move and up events coming while the pointer leaves the
            // chart.
            _plotView.CaptureMouse();
            e.Handled = true;
        }
    }

    private void PlotView_MouseMove(object? sender, MouseEventArgs e)
    {
        if (_plotView == null || _dragRow == null) return;
        // A drag that lost its button-up (for example, the release happened elsewhere) stops
        // moving the anchor until mouse-up clears it.
        if (e.LeftButton != MouseButtonState.Pressed) return;

        var pos = e.GetPosition(_plotView);
        var sp = new ScreenPoint(pos.X, pos.Y);
        ScreenToData(sp, out var freq, out var db);
        ApplyDrag(_dragRow, freq, db);
        e.Handled = true;
    }

    private void PlotView_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (_plotView?.IsMouseCaptured == true)
            _plotView.ReleaseMouseCapture();

        // A pending debounced redraw is cancelled, because the final position is drawn right away
        // below.
        StopPlotRebuildDebounceTimer();
        if (_dragRow != null)
        {
            SortPointsStable();
            RebuildPlotSeries();
        }

        _dragRow = null;
    }

    private void PlotView_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (_plotView?.Model == null) return;
        if (Points.Count >= MaxAnchorPoints)
        {
            MessageBox.Show($"Tối đa {MaxAnchorPoints} điểm.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var pos = e.GetPosition(_plotView);
        ScreenToData(new ScreenPoint(pos.X, pos.Y), out var freq, out var db);
        // A new anchor is kept inside the editor's range of 20 Hz to 20 kHz and ±24 dB.
        freq = Clamp(freq, 20, 20000);
        db = Clamp(db, -24, 24);

        Points.Add(new TargetCurveEditorPointRow(freq, db));
        SortPointsStable();
        RebuildPlotSeries();
        e.Handled = true;
    }

    /// <summary>
    /// Falls back to 1 kHz and 0 dB when the model or the expected bottom log axis and left linear
    /// axis are missing.
    /// </summary>
    private void ScreenToData(ScreenPoint sp, out double freq, out double db)
    {
        freq = 1000;
        db = 0;
        if (_plotModel == null) return;
        var xAxis = _plotModel.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        var yAxis = _plotModel.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (xAxis == null || yAxis == null) return;
        freq = xAxis.InverseTransform(sp.X);
        db = yAxis.InverseTransform(sp.Y);
    }

    /// <summary>
    /// Returns the index of the nearest anchor strictly closer than maxDistPx, measured in screen
    /// pixels. On equal distances the earlier index wins. With markers at 10 px and 8 px, the 8 px
    /// one is picked.
    /// </summary>
    private int? HitTestAnchor(ScreenPoint screenPoint, double maxDistPx)
    {
        if (_plotModel == null) return null;
        var xAxis = _plotModel.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        var yAxis = _plotModel.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (xAxis == null || yAxis == null) return null;

        var bestIdx = -1;
        var best = maxDistPx;
        for (var i = 0; i < Points.Count; i++)
        {
            var p = Points[i];
            var sx = xAxis.Transform(p.FrequencyHz);
            var sy = yAxis.Transform(p.GainDb);
            var dx = sx - screenPoint.X;
            var dy = sy - screenPoint.Y;
            var d = Math.Sqrt(dx * dx + dy * dy);
            if (d < best)
            {
                best = d;
                bestIdx = i;
            }
        }

        return bestIdx >= 0 ? bestIdx : null;
    }

    /// <summary>Sets UI state only; chart is refreshed on <see cref="OnPlotRebuildDebounceTick"/> or drag mouse-up.</summary>
    private void ApplyDrag(TargetCurveEditorPointRow row, double freqHz, double db)
    {
        db = Clamp(db, -24, 24);
        // The row is located in a frequency-sorted copy to find its neighbours. A row no longer in
        // Points is ignored.
        var ordered = Points.OrderBy(p => p.FrequencyHz).ToList();
        var idx = ordered.IndexOf(row);
        if (idx < 0) return;

        // Keeps the anchor strictly between its neighbours so a drag can't reorder them. With
        // neighbours at 100 Hz and 400 Hz, a pointer at 500 Hz gives 399.9996 Hz. The end anchors
        // are bounded only by 20 Hz and 20 kHz.
        var minF = idx > 0 ? ordered[idx - 1].FrequencyHz : 20;
        var maxF = idx < ordered.Count - 1 ? ordered[idx + 1].FrequencyHz : 20000;
        var lo = idx > 0 ? minF * 1.000001 : 20;
        var hi = idx < ordered.Count - 1 ? maxF * 0.999999 : 20000;
        freqHz = Clamp(freqHz, lo, hi);
        // The second clamp still holds the 20 Hz to 20 kHz range when a neighbour lies outside it.
        freqHz = Clamp(freqHz, 20, 20000);

        row.FrequencyHz = freqHz;
        row.GainDb = db;

        ScheduleDebouncedPlotRebuild();
    }

    private void ScheduleDebouncedPlotRebuild()
    {
        // Without a WPF application dispatcher there is nothing to time against, so the chart
        // redraws immediately.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            RebuildPlotSeries();
            return;
        }

        _plotRebuildDebounceTimer ??= new DispatcherTimer(DispatcherPriority.Render, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(PlotRebuildDebounceMs),
        };

        // Removing the handler before adding it leaves exactly one subscription however often this
        // runs. Stop followed by Start restarts the interval.
        _plotRebuildDebounceTimer.Tick -= OnPlotRebuildDebounceTick;
        _plotRebuildDebounceTimer.Tick += OnPlotRebuildDebounceTick;
        _plotRebuildDebounceTimer.Stop();
        _plotRebuildDebounceTimer.Start();
    }

    private void OnPlotRebuildDebounceTick(object? sender, EventArgs e)
    {
        // Stopping and unsubscribing makes the timer fire once per burst of drag moves.
        StopPlotRebuildDebounceTimer();
        SortPointsStable();
        RebuildPlotSeries();
    }

    private void StopPlotRebuildDebounceTimer()
    {
        if (_plotRebuildDebounceTimer == null) return;
        _plotRebuildDebounceTimer.Stop();
        // The handler is unhooked so a tick that was already queued can't redraw after the drag
        // ended.
        _plotRebuildDebounceTimer.Tick -= OnPlotRebuildDebounceTick;
    }

    /// <summary>
    /// Assumes a is at most b. If a is greater than b, every v below a returns a.
    /// </summary>
    private static double Clamp(double v, double a, double b) =>
        v < a ? a : v > b ? b : v;

    [RelayCommand]
    private void AddPoint()
    {
        if (Points.Count >= MaxAnchorPoints)
        {
            MessageBox.Show($"Tối đa {MaxAnchorPoints} điểm.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The first anchors go at 1 kHz; after that, 1.5 times the highest frequency. 12 kHz gives
        // 18 kHz; when the 20 kHz clamp leaves no room above the highest anchor, the new one goes
        // at the log midpoint between the two highest anchors.
        double f = 1000;
        // With fewer than two anchors the new one lands at 1 kHz, and SortPointsStable drops any
        // existing anchor at exactly that frequency.
        if (Points.Count >= 2)
        {
            var maxF = Points.Max(p => p.FrequencyHz);
            f = Clamp(maxF * 1.5, 20, 20000);
            if (f - maxF < 1e-9)
            {
                // If no anchor lies below the highest one, 20 Hz stands in, giving sqrt(20 ×
                // 20000) ≈ 632 Hz.
                var secondF = Points.Select(p => p.FrequencyHz).Where(x => x < maxF).DefaultIfEmpty(20).Max();
                f = Math.Sqrt(secondF * maxF);
            }
        }

        Points.Add(new TargetCurveEditorPointRow(f, 0));
        SortPointsStable();
        RebuildPlotSeries();
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (SelectedPoint == null)
        {
            MessageBox.Show("Chọn một điểm trong bảng để xóa.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // At least two anchors are kept so the chart can still draw an interpolated line.
        if (Points.Count <= 2)
        {
            MessageBox.Show("Cần ít nhất 2 điểm.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Points.Remove(SelectedPoint);
        SelectedPoint = null;
        SortPointsStable();
        RebuildPlotSeries();
    }

    [RelayCommand]
    private void ResetFlat() => ApplyTemplate(TargetCurveQuickTemplate.Flat);

    [RelayCommand]
    private void QuickTemplateFlat() => ApplyTemplate(TargetCurveQuickTemplate.Flat);

    [RelayCommand]
    private void QuickTemplateWarm() => ApplyTemplate(TargetCurveQuickTemplate.Warm);

    [RelayCommand]
    private void QuickTemplateVocal() => ApplyTemplate(TargetCurveQuickTemplate.Vocal);

    [RelayCommand]
    private void QuickTemplateSmile() => ApplyTemplate(TargetCurveQuickTemplate.Smile);

    /// <summary>Thay toàn bộ anchor (Phẳng / Ấm khi nghe / Rõ vocal / Smile) — rồi chỉnh tiếp.</summary>
    public void ApplyTemplate(TargetCurveQuickTemplate t)
    {
        // Templates leave CurrentFilePath unchanged, so a later Save writes the template over the
        // currently open file.
        Points.Clear();
        switch (t)
        {
            case TargetCurveQuickTemplate.Flat:
                PresetName = "Flat Reference";
                // Flat is the only template that spans the full 20 Hz to 20 kHz range.
                Points.Add(new TargetCurveEditorPointRow(20, 0));
                Points.Add(new TargetCurveEditorPointRow(20000, 0));
                break;
            case TargetCurveQuickTemplate.Warm:
                PresetName = "Warm";
                Points.Add(new TargetCurveEditorPointRow(40, 3));
                Points.Add(new TargetCurveEditorPointRow(120, 2));
                Points.Add(new TargetCurveEditorPointRow(800, 0.5));
                Points.Add(new TargetCurveEditorPointRow(4000, -0.5));
                Points.Add(new TargetCurveEditorPointRow(12000, -1));
                break;
            case TargetCurveQuickTemplate.Vocal:
                PresetName = "Vocal";
                Points.Add(new TargetCurveEditorPointRow(100, -1));
                Points.Add(new TargetCurveEditorPointRow(400, 0.5));
                Points.Add(new TargetCurveEditorPointRow(2000, 2));
                Points.Add(new TargetCurveEditorPointRow(5000, 1));
                Points.Add(new TargetCurveEditorPointRow(10000, -1.5));
                break;
            case TargetCurveQuickTemplate.Smile:
                PresetName = "Smile";
                Points.Add(new TargetCurveEditorPointRow(50, 2));
                Points.Add(new TargetCurveEditorPointRow(300, 0));
                Points.Add(new TargetCurveEditorPointRow(2000, -1));
                Points.Add(new TargetCurveEditorPointRow(8000, 1.5));
                Points.Add(new TargetCurveEditorPointRow(16000, 2));
                break;
        }

        SortPointsStable();
        RebuildPlotSeries();
    }

    [RelayCommand]
    private void LoadPreset()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "JSON target (*.json)|*.json|Tất cả (*.*)|*.*",
            CheckFileExists = true,
        };
        // The dialog starts in the curves folder only if that folder already exists.
        if (Directory.Exists(CustomTargetCurveService.TargetCurvesDirectory))
            dlg.InitialDirectory = CustomTargetCurveService.TargetCurvesDirectory;
        if (dlg.ShowDialog() != true) return;
        // The current anchors are cleared only after a successful load, so a failed load leaves
        // the editor as it was.
        if (!_curveService.TryLoadFromFile(dlg.FileName, out var curve, out var err))
        {
            MessageBox.Show(err ?? "Không đọc được file.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Points.Clear();
        PresetName = curve.Name ?? Path.GetFileNameWithoutExtension(dlg.FileName);
        foreach (var (f, g) in curve.Anchors)
            Points.Add(new TargetCurveEditorPointRow(f, g));
        CurrentFilePath = dlg.FileName;

        SortPointsStable();
        RebuildPlotSeries();
        StatusHint = "Đã mở: " + Path.GetFileName(dlg.FileName);
    }

    [RelayCommand]
    private void SavePreset()
    {
        // A curve that has never been saved needs a file name, so Save behaves as Save As.
        if (string.IsNullOrWhiteSpace(CurrentFilePath))
        {
            SavePresetAs();
            return;
        }

        if (!_curveService.TrySaveToFile(CurrentFilePath, PresetName, ToAnchorList(), out var err))
        {
            MessageBox.Show(err ?? "Lưu thất bại.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        LastSavedFilePath = CurrentFilePath;
        StatusHint = "Đã lưu: " + Path.GetFileName(CurrentFilePath);
    }

    [RelayCommand]
    private void SavePresetAs()
    {
        // The folder is created first so that it can serve as the dialog's initial directory.
        CustomTargetCurveService.EnsureTargetCurvesDirectoryExists();
        var dlg = new SaveFileDialog
        {
            Filter = "JSON (*.json)|*.json",
            DefaultExt = ".json",
            FileName = SafeFileStem(PresetName) + ".json",
            InitialDirectory = CustomTargetCurveService.TargetCurvesDirectory,
        };

        if (dlg.ShowDialog() != true) return;

        if (!_curveService.TrySaveToFile(dlg.FileName, PresetName, ToAnchorList(), out var err))
        {
            MessageBox.Show(err ?? "Lưu thất bại.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The path is adopted only after a successful write. A cancelled dialog or failed save
        // leaves it unchanged.
        CurrentFilePath = dlg.FileName;
        LastSavedFilePath = dlg.FileName;
        StatusHint = "Đã lưu: " + Path.GetFileName(dlg.FileName);
    }

    private static string SafeFileStem(string name)
    {
        // Each character the file system rejects becomes '_', so "Warm/Bright" gives
        // "Warm_Bright". A blank name becomes "target".
        var n = string.IsNullOrWhiteSpace(name) ? "target" : name.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            n = n.Replace(c, '_');
        return string.IsNullOrEmpty(n) ? "target" : n;
    }

    /// <summary>
    /// Builds a new sorted list of tuples, so later edits to the rows do not change what was handed
    /// to the service.
    /// </summary>
    private List<(double Freq, double Gain)> ToAnchorList() =>
        Points.OrderBy(p => p.FrequencyHz).Select(p => (p.FrequencyHz, p.GainDb)).ToList();

    /// <returns>True if caller should close successfully.</returns>
    public bool ApplyAndClose()
    {
        SortPointsStable();
        // Validation runs before any dialog opens, so invalid anchors never prompt for a file
        // name. The curve it builds is discarded; saving uses the anchor list directly.
        if (!_curveService.TryValidateAndBuildCurve(PresetName, ToAnchorList(), out _, out var validateErr))
        {
            MessageBox.Show(validateErr ?? "Dữ liệu không hợp lệ.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(CurrentFilePath))
        {
            CustomTargetCurveService.EnsureTargetCurvesDirectoryExists();
            var dlg = new SaveFileDialog
            {
                Filter = "JSON (*.json)|*.json",
                DefaultExt = ".json",
                FileName = SafeFileStem(PresetName) + ".json",
                InitialDirectory = CustomTargetCurveService.TargetCurvesDirectory,
            };
            // Cancelling the dialog returns false, keeping the editor open with nothing written.
            if (dlg.ShowDialog() != true) return false;
            CurrentFilePath = dlg.FileName;
        }

        if (!_curveService.TrySaveToFile(CurrentFilePath, PresetName, ToAnchorList(), out var saveErr))
        {
            MessageBox.Show(saveErr ?? "Lưu thất bại.", "Target Curve Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // True is returned only after the file has been written and recorded in LastSavedFilePath.
        LastSavedFilePath = CurrentFilePath;
        return true;
    }

    /// <summary>Call after direct grid edit (DataGrid cell commit).</summary>
    public void NotifyPointEditedFromGrid()
    {
        // Grid edits change frequencies in place and leave the rows unsorted, so this re-sorts and
        // redraws. A frequency typed equal to another anchor's removes the earlier row.
        SortPointsStable();
        RebuildPlotSeries();
    }
}
