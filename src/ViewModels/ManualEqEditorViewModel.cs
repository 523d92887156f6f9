/*
 * View model for the Manual EQ editor: it holds up to MaxBands editable band rows and keeps the
 * plot overlays in step with them. Overlay redraws all go through RefreshAllOverlays. They are
 * triggered by collection changes, selection changes, overlay toggle changes, and row edits, which
 * reach OnBandAnyChange because each row is constructed with it as its callback. While a band is
 * dragged on the graph, those edits are debounced through a dispatcher timer until CommitBandDrag.
 * The redraw builds the manual curve and the predicted curve (measured plus EQ) with
 * ManualEqPeakingResponse and hands them to AnalysisPlotFactory. Export, clipboard copy, preset
 * save/load and the DALVEVO import are command and method entry points that replace or read the
 * band list.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

public partial class ManualEqEditorViewModel : ObservableObject
{
    /// <summary>
    /// Enforced both by the add command's CanExecute and by Take in the two import paths.
    /// </summary>
    public const int MaxBands = 10;

    /// <summary>
    /// Drag, import and preset load clamp to these ranges, and the wheel adjusts Q within QMin to
    /// QMax.
    /// </summary>
    public const double FreqMinHz = 16;
    public const double FreqMaxHz = 20000;
    public const double GainMinDb = -12;
    public const double GainMaxDb = 12;
    public const double QMin = 0.2;
    public const double QMax = 12;

    /// <summary>
    /// Called on every refresh. A null plot skips the redraw entirely.
    /// </summary>
    private readonly Func<PlotModel> _getPlot;
    private readonly Action<string> _toast;
    /// <summary>
    /// Supplies the measured curve. A null result, fewer than two points, or unequal array lengths
    /// hides the predicted overlay.
    /// </summary>
    private readonly Func<(double[] Frequencies, double[] MagnitudesDb)?> _getMeasuredDisplay;
    /// <summary>
    /// True only while ApplyPersistedOverlayFlags writes both toggles, so their change handlers
    /// skip refreshing and one refresh follows at the end.
    /// </summary>
    private bool _suppressPersistedApply;

    /// <summary>Galbevel colab gate: skip <c>Galbevel predicted + Manual EQ</c> overlay refresh on the graph.</summary>
    public bool GalbevelLockedSuppressManualPredictedOverlay { get; set; }

    /// <summary>Galbevel colab gate: clear Manual EQ magenta + predicted overlays without losing the bands.</summary>
    public bool GalbevelLockedForceHideManualVisual { get; set; }

    private readonly ManualEqPresetFileService _presetFiles = new();
    private bool _bandDragInProgress;
    /// <summary>
    /// Created on the first debounced change and reused afterwards.
    /// </summary>
    private DispatcherTimer? _overlayDebounceTimer;
    private const int OverlayRefreshDebounceMs = 24;

    public ObservableCollection<ManualEqBandRow> Bands { get; } = [];

    [ObservableProperty]
    private ManualEqBandRow? _selectedBand;

    /// <summary>Điều khiển hiển thị overlay trên graph.</summary>
    [ObservableProperty]
    private bool _showManualEqCurve = true;

    [ObservableProperty]
    private bool _showPredictedResponse = true;

    /// <summary>
    /// Highlights the Manual EQ overlay after an import from DALVEVO.
    /// </summary>
    [ObservableProperty]
    private bool _dalvevoImportHighlightActive;

    [ObservableProperty]
    private string _graphTooltip = string.Empty;

    /// <summary>
    /// Subscribing here means every Add, Remove and Clear on Bands renumbers the rows, re-evaluates
    /// command states and redraws.
    /// </summary>
    public ManualEqEditorViewModel(Func<PlotModel> getPlot, Action<string> toast, Func<(double[] Frequencies, double[] MagnitudesDb)?> getMeasuredDisplay)
    {
        _getPlot = getPlot;
        _toast = toast;
        _getMeasuredDisplay = getMeasuredDisplay;
        Bands.CollectionChanged += OnBandsCollectionChanged;
    }

    public void ApplyPersistedOverlayFlags(bool showManualCurve, bool showPredicted)
    {
        _suppressPersistedApply = true;
        try
        {
            ShowManualEqCurve = showManualCurve;
            ShowPredictedResponse = showPredicted;
        }
        finally
        {
            _suppressPersistedApply = false;
        }

        RefreshAllOverlays();
    }

    /// <summary>
    /// Renumbering keeps BandNumber equal to position + 1. For example, removing band 2 of 3 turns
    /// the old band 3 into band 2.
    /// </summary>
    private void OnBandsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RenumberBands();
        AddManualEqBandCommand.NotifyCanExecuteChanged();
        DeleteManualEqSelectionCommand.NotifyCanExecuteChanged();
        RefreshAllOverlays();
    }

    private void RenumberBands()
    {
        for (var i = 0; i < Bands.Count; i++)
            Bands[i].BandNumber = i + 1;
    }

    public void RefreshAllOverlays()
    {
        var plot = _getPlot();
        if (plot is null)
            return;

        RefreshAllOverlaysCore(plot);
    }

    /// <summary>Pauses immediate overlay redraw during drag; changes are debounced instead.</summary>
    public void BeginBandDrag() => _bandDragInProgress = true;

    /// <summary>End of drag: stop debounce and update overlays from final band values.</summary>
    public void CommitBandDrag()
    {
        _bandDragInProgress = false;
        StopOverlayDebounceTimer();
        RefreshAllOverlays();
    }

    /// <summary>
    /// Callback shared by every row. During a drag it only restarts the debounce; otherwise it
    /// redraws at once.
    /// </summary>
    private void OnBandAnyChange()
    {
        if (_bandDragInProgress)
        {
            ScheduleDebouncedOverlayRefresh();
            return;
        }

        RefreshAllOverlays();
    }

    private void ScheduleDebouncedOverlayRefresh()
    {
        // The timer runs on the application dispatcher at Render priority, so the tick fires on
        // the UI thread that owns the plot.
        _overlayDebounceTimer ??= new DispatcherTimer(DispatcherPriority.Render, Application.Current.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(OverlayRefreshDebounceMs),
        };
        // Detaching before attaching keeps exactly one handler subscribed however often this is
        // called.
        _overlayDebounceTimer.Tick -= OnOverlayDebounceTick;
        _overlayDebounceTimer.Tick += OnOverlayDebounceTick;
        // Restarting the interval on each change makes the refresh trail the last change. Changes
        // at 0, 10 and 20 ms give one refresh at about 44 ms.
        _overlayDebounceTimer.Stop();
        _overlayDebounceTimer.Start();
    }

    private void OnOverlayDebounceTick(object? sender, EventArgs e)
    {
        StopOverlayDebounceTimer();
        RefreshAllOverlays();
    }

    private void StopOverlayDebounceTimer()
    {
        if (_overlayDebounceTimer is null)
            return;
        _overlayDebounceTimer.Stop();
        // Detaching here means a tick already queued after CommitBandDrag cannot redraw a second
        // time.
        _overlayDebounceTimer.Tick -= OnOverlayDebounceTick;
    }

    /// <summary>
    /// Draws the manual curve on the factory's default grid, independent of any measurement, then
    /// the predicted curve on the measured grid. Both use a fixed 48000 Hz sample rate.
    /// </summary>
    private void RefreshAllOverlaysCore(PlotModel plot)
    {
        AnalysisPlotFactory.EnsureManualEqSeries(plot);
        AnalysisPlotFactory.EnsurePredictedResponseSeries(plot);

        var measured = _getMeasuredDisplay();
        var freqGrid = measured?.Frequencies;
        var measDisplay = measured?.MagnitudesDb;
        var measuredAligned = freqGrid is { Length: >= 2 }
                               && measDisplay is { Length: >= 2 }
                               && freqGrid.Length == measDisplay.Length;
        // The visibility test uses the row's Enabled flag, while the curve uses the Enabled flag
        // of the clamped copy.
        var bandsWithEnabled = Bands.Any(b => b.Enabled);
        var enabledBands = Bands.Select(b => b.ToClampedDto()).Where(static b => b.Enabled).ToList();

        if (GalbevelLockedForceHideManualVisual || !ShowManualEqCurve || !bandsWithEnabled)
        {
            // Hiding is done by passing empty data with the visible flag false, so the series stay
            // in the plot and the bands are kept.
            AnalysisPlotFactory.UpdateManualEqOverlay(plot, [], [], [], null, false);
        }
        else
        {
            var freqGridDefault = AnalysisPlotFactory.GetDefaultFrequencyGrid(256);
            var correction = ManualEqPeakingResponse.SummedMagnitudeDb(freqGridDefault, enabledBands, 48000);
            // Every enabled band gets a marker; the selected band is passed separately, and only
            // when it is enabled, so it can be drawn apart.
            var allEnabledPts = new List<(double f, double g)>();
            foreach (var row in Bands)
            {
                if (!row.Enabled)
                    continue;
                var rowB = row.ToClampedDto();
                allEnabledPts.Add((rowB.Freq, rowB.GainDb));
            }

            (double f, double g)? selectedGainPoint = null;
            if (SelectedBand is { Enabled: true } sb)
            {
                var dB = sb.ToClampedDto();
                selectedGainPoint = (dB.Freq, dB.GainDb);
            }

            AnalysisPlotFactory.UpdateManualEqOverlay(plot, freqGridDefault, correction, allEnabledPts, selectedGainPoint, true);
        }

        // Applied even when the manual curve is hidden, so the highlight state is restored when
        // the curve returns.
        AnalysisPlotFactory.SetManualEqDalvevoImportHighlight(plot, DalvevoImportHighlightActive);

        // When this gate is set, the predicted overlay and the legend are left exactly as they
        // were.
        if (!GalbevelLockedSuppressManualPredictedOverlay)
        {
            if (!ShowPredictedResponse || !bandsWithEnabled || !measuredAligned)
            {
                AnalysisPlotFactory.UpdatePredictedResponseOverlay(plot, null, null, false);
            }
            else
            {
                // The prediction is measured dB plus EQ dB at each measured frequency. For
                // example, −3 dB measured with +6 dB of EQ at 1 kHz gives +3 dB.
                var correction = ManualEqPeakingResponse.SummedMagnitudeDb(freqGrid, enabledBands, 48000);
                var pred = new double[freqGrid!.Length];
                for (var i = 0; i < pred.Length; i++)
                    pred[i] = measDisplay![i] + correction[i];

                AnalysisPlotFactory.UpdatePredictedResponseOverlay(plot, freqGrid, pred, true);
            }

            // Because && binds tighter than ||, this reads as (manual curve shown with enabled
            // bands) or (predicted shown, enabled bands and aligned data).
            if (ShowManualEqCurve && bandsWithEnabled || (ShowPredictedResponse && bandsWithEnabled && measuredAligned))
                AnalysisPlotFactory.ApplyManualEqPredictedLegendState(plot);
        }
    }

    public void SetGraphTooltip(string line) => GraphTooltip = line ?? string.Empty;

    /// <summary>
    /// Shows the selected band, not the band being dragged, for example "Band 2 · 1000 Hz · +3.0 dB
    /// · Q 1.00".
    /// </summary>
    private void UpdateGraphTooltip()
    {
        if (SelectedBand is null)
        {
            GraphTooltip = string.Empty;
            return;
        }

        var b = SelectedBand.ToClampedDto();
        GraphTooltip =
            $"Band {SelectedBand.BandNumber} · {b.Freq:0} Hz · {b.GainDb:+0.0;-0.0;0} dB · Q {b.Q:0.00}";
    }

    /// <summary>
    /// An index outside Bands is ignored. Frequency and gain are clamped before being written to
    /// the row.
    /// </summary>
    public void ApplyBandDrag(int bandIndex, double freqHz, double gainDb)
    {
        if (bandIndex < 0 || bandIndex >= Bands.Count)
            return;

        var row = Bands[bandIndex];
        row.FreqHz = Math.Clamp(freqHz, FreqMinHz, FreqMaxHz);
        row.GainDb = Math.Clamp(gainDb, GainMinDb, GainMaxDb);
        UpdateGraphTooltip();
    }

    /// <summary>
    /// Each wheel event moves Q by a fixed 0.08 whatever the delta's size, and a zero delta counts
    /// as downward. Q 1.00 scrolled up becomes 1.08, and 11.95 scrolled up stops at 12. An invalid
    /// index leaves the row alone and reports QMin.
    /// </summary>
    public void ApplyBandQDelta(int bandIndex, double wheelDelta, out double newQ)
    {
        newQ = QMin;
        if (bandIndex < 0 || bandIndex >= Bands.Count)
            return;

        var row = Bands[bandIndex];
        var step = wheelDelta > 0 ? 0.08 : -0.08;
        newQ = Math.Clamp(row.Q + step, QMin, QMax);
        row.Q = newQ;
        UpdateGraphTooltip();
    }

    /// <summary>
    /// Includes disabled bands, so exports and presets keep every row.
    /// </summary>
    private IReadOnlyList<ManualEqBandDto> ClampedBandsForExport() =>
        Bands.Select(static b => b.ToClampedDto()).ToList();

    /// <summary>
    /// Uses local time at the moment of export.
    /// </summary>
    private static string DefaultExportTitle() =>
        $"Galbevel Manual EQ {DateTime.Now:yyyy-MM-dd HHmm}";

    [RelayCommand]
    private void ExportManualEqText()
    {
        var bands = ClampedBandsForExport();
        var txt = ManualEqExportService.BuildPlainText(DefaultExportTitle(), bands);

        ManualEqExportService.EnsureExportsDirectoryExists();
        var dlg = new SaveFileDialog
        {
            Filter = "Text (*.txt)|*.txt|Tất cả (*.*)|*.*",
            DefaultExt = "txt",
            InitialDirectory = ManualEqExportService.ExportsDirectory,
            FileName = "manual-eq-export.txt",
        };
        try
        {
            // The directory is assigned again only if it exists, and any exception from that check
            // is swallowed so the dialog still opens.
            if (Directory.Exists(ManualEqExportService.ExportsDirectory))
                dlg.InitialDirectory = ManualEqExportService.ExportsDirectory;
        }
        catch
        {
            // ignore
        }

        // Cancelling writes nothing. Write failures below are reported through the toast instead
        // of propagating.
        if (dlg.ShowDialog() != true)
            return;
        try
        {
            File.WriteAllText(dlg.FileName, txt);
            _toast($"Đã export text: " + Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex)
        {
            _toast($"Không ghi được file: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ExportManualEqCsv()
    {
        var csv = ManualEqExportService.BuildCsv(ClampedBandsForExport());
        ManualEqExportService.EnsureExportsDirectoryExists();
        var dlg = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv|Tất cả (*.*)|*.*",
            DefaultExt = "csv",
            InitialDirectory = ManualEqExportService.ExportsDirectory,
            FileName = "manual-eq-export.csv",
        };
        try
        {
            if (Directory.Exists(ManualEqExportService.ExportsDirectory))
                dlg.InitialDirectory = ManualEqExportService.ExportsDirectory;
        }
        catch
        {
            // ignore
        }

        if (dlg.ShowDialog() != true)
            return;
        try
        {
            File.WriteAllText(dlg.FileName, csv);
            _toast("Đã export CSV: " + Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex)
        {
            _toast($"Không ghi được file: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CopyManualEqPlainText()
    {
        // Clipboard failures are caught and shown as a toast.
        try
        {
            var bands = ClampedBandsForExport();
            var txt = ManualEqExportService.BuildPlainText(DefaultExportTitle(), bands);
            Clipboard.SetText(txt);
            _toast("Đã copy Manual EQ (plain text) vào clipboard.");
        }
        catch (Exception ex)
        {
            _toast($"Không copy được: {ex.Message}");
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddManualEqBand))]
    private void AddManualEqBand()
    {
        if (Bands.Count >= MaxBands)
            return;

        // The new row is numbered Count + 1, which matches what RenumberBands assigns after Add.
        // At 0 dB it adds nothing to the curve until its gain moves, because BuildPeakCoefficients
        // rejects near-zero gains.
        var nb = new ManualEqBandRow(Bands.Count + 1, OnBandAnyChange)
        {
            FreqHz = 1000,
            GainDb = 0,
            Q = 1,
            Enabled = true,
        };
        Bands.Add(nb);
        SelectedBand = nb;
        _toast($"Đã thêm band {nb.BandNumber}.");
    }

    private bool CanAddManualEqBand() => Bands.Count < MaxBands;

    /// <summary>
    /// After removal the first remaining band is selected, or none when the list is empty.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteManualEqSelection))]
    private void DeleteManualEqSelection()
    {
        if (SelectedBand is null)
            return;

        var removedN = SelectedBand.BandNumber;
        Bands.Remove(SelectedBand);
        SelectedBand = Bands.FirstOrDefault();
        _toast($"Đã xóa band {removedN}.");
    }

    private bool CanDeleteManualEqSelection() => SelectedBand is not null;

    [RelayCommand]
    private void ResetManualEqBands()
    {
        DalvevoImportHighlightActive = false;
        Bands.Clear();
        SelectedBand = null;
        RefreshAllOverlays();
        _toast("Đã xóa toàn bộ band manual EQ.");
    }

    /// <summary>DALVEVO import copies up to 10 PEQ rows only.</summary>
    public void ImportFromPeqBandDtos(IReadOnlyList<PeqBandDto> bands)
    {
        Bands.Clear();
        var slot = 0;
        foreach (var b in bands.Take(MaxBands))
        {
            slot++;
            var row = new ManualEqBandRow(slot, OnBandAnyChange)
            {
                Enabled = b.Enabled,
                FreqHz = Math.Clamp(b.FrequencyHz, FreqMinHz, FreqMaxHz),
                GainDb = Math.Clamp(b.GainDb, GainMinDb, GainMaxDb),
                Q = Math.Clamp(b.Q <= 0 ? 1 : b.Q, QMin, QMax),
            };
            Bands.Add(row);
        }

        SelectedBand = Bands.FirstOrDefault();
        DalvevoImportHighlightActive = true;
        RefreshAllOverlays();
        _toast($"Đã import {Bands.Count} band DALVEVO vào Manual EQ.");
    }

    [RelayCommand]
    private void SavePreset()
    {
        _presetFiles.EnsureDirectoryExists();
        var dlg = new SaveFileDialog
        {
            Filter = "Manual EQ preset (*.json)|*.json",
            DefaultExt = "json",
            InitialDirectory = ManualEqPresetFileService.PresetsDirectory,
            FileName = "manual-eq-preset.json",
        };
        try
        {
            if (Directory.Exists(ManualEqPresetFileService.PresetsDirectory))
                dlg.InitialDirectory = ManualEqPresetFileService.PresetsDirectory;
        }
        catch
        {
            // ignore
        }

        if (dlg.ShowDialog() != true)
            return;

        // The preset name is the chosen file name without its extension, and the bands are the
        // clamped copies of every row.
        var doc = new ManualEqPresetDocument
        {
            Name = Path.GetFileNameWithoutExtension(dlg.FileName),
            Bands = Bands.Select(static b => b.ToClampedDto()).ToList(),
        };
        if (!_presetFiles.TrySave(dlg.FileName, doc, out var err))
        {
            _toast($"Không lưu được: {err}");
            return;
        }

        _toast($"Đã lưu preset: {Path.GetFileName(dlg.FileName)}");
    }

    [RelayCommand]
    private void LoadPreset()
    {
        _presetFiles.EnsureDirectoryExists();
        var dlg = new OpenFileDialog
        {
            Filter = "Manual EQ preset (*.json)|*.json|Tất cả (*.*)|*.*",
            CheckFileExists = true,
            InitialDirectory = ManualEqPresetFileService.PresetsDirectory,
        };
        try
        {
            if (Directory.Exists(ManualEqPresetFileService.PresetsDirectory))
                dlg.InitialDirectory = ManualEqPresetFileService.PresetsDirectory;
        }
        catch
        {
            // ignore
        }

        if (dlg.ShowDialog() != true)
            return;

        // A load that succeeds but yields no document is treated as a failure.
        if (!_presetFiles.TryLoad(dlg.FileName, out var doc, out var err) || doc is null)
        {
            _toast($"Không đọc được preset: {err}");
            return;
        }

        // A loaded preset is not a DALVEVO import, so the highlight is cleared.
        DalvevoImportHighlightActive = false;
        Bands.Clear();
        var slot = 0;
        // Preset values are clamped again and capped at MaxBands, by the same rules as a DALVEVO
        // import.
        foreach (var b in doc.Bands.Take(MaxBands))
        {
            slot++;
            Bands.Add(new ManualEqBandRow(slot, OnBandAnyChange)
            {
                Enabled = b.Enabled,
                FreqHz = Math.Clamp(b.Freq, FreqMinHz, FreqMaxHz),
                GainDb = Math.Clamp(b.GainDb, GainMinDb, GainMaxDb),
                Q = Math.Clamp(b.Q <= 0 ? 1 : b.Q, QMin, QMax),
            });
        }

        SelectedBand = Bands.FirstOrDefault();
        RefreshAllOverlays();
        _toast($"Đã tải preset: {doc.Name} ({Bands.Count} band).");
    }

    /// <summary>
    /// The selected marker and the tooltip depend on the selection, and the delete command becomes
    /// available only while a band is selected.
    /// </summary>
    partial void OnSelectedBandChanged(ManualEqBandRow? value)
    {
        DeleteManualEqSelectionCommand.NotifyCanExecuteChanged();
        RefreshAllOverlays();
        UpdateGraphTooltip();
    }

    partial void OnShowManualEqCurveChanged(bool value)
    {
        // Skipped while persisted flags are applied; ApplyPersistedOverlayFlags then redraws once.
        if (_suppressPersistedApply)
            return;
        RefreshAllOverlays();
    }

    partial void OnShowPredictedResponseChanged(bool value)
    {
        if (_suppressPersistedApply)
            return;
        RefreshAllOverlays();
    }

    public void SelectBandByIndex(int index)
    {
        if (index < 0 || index >= Bands.Count)
            return;
        SelectedBand = Bands[index];
    }

    /// <summary>
    /// Chọn band gần điểm click nhất (plot pixels).
    /// </summary>
    public int? HitTestEnabledBandAtScreen(double screenX, double screenY, PlotModel model)
    {
        var ax = model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
        var ay = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (ax is null || ay is null)
            return null;

        var best = -1;
        var bestD = 14.0;
        for (var i = 0; i < Bands.Count; i++)
        {
            if (!Bands[i].Enabled)
                continue;
            var dto = Bands[i].ToClampedDto();
            var sx = ax.Transform(dto.Freq);
            var sy = ay.Transform(dto.GainDb);
            var dx = screenX - sx;
            var dy = screenY - sy;
            var d = Math.Sqrt(dx * dx + dy * dy);
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }

        return best >= 0 ? best : null;
    }
}
