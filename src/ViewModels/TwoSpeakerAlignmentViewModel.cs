/*
 * Drives a tab that aligns two speakers in time and polarity from two measurement snapshots over a
 * chosen frequency band. Snapshots, the phase-chart band, toast messages and the preview display
 * all come from delegates passed to the constructor, so the view model holds no reference to the
 * window. Changing either speaker selection rebuilds a validation checklist, which recomputes
 * CanRunAlign and GateMessage. RunAutoAlign repeats that gate, builds a TwoSpeakerAlignRequest and
 * stores the outcome in LastResult. The copy, preview and speech commands act only on a successful
 * LastResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services.Alignment;

namespace MineLix.ViewModels;

/// <summary>
/// Tab Căn hai chiều loa.
/// </summary>
public sealed partial class TwoSpeakerAlignmentViewModel : ObservableObject
{
    /// <summary>
    /// Called on every refresh, so the list always reflects the snapshots that exist at that
    /// moment.
    /// </summary>
    private readonly Func<IReadOnlyList<MeasurementSnapshotItemViewModel>> _listSnapshots;
    /// <summary>
    /// Returns null when no band is selected on the phase chart, and UseChartBand reports that
    /// through a toast.
    /// </summary>
    private readonly Func<(double Low, double High)?> _tryGetPhaseBand;
    /// <summary>
    /// Optional: every call goes through ?.Invoke, so with no handler the messages are silently
    /// dropped.
    /// </summary>
    private readonly Action<string>? _toast;
    /// <summary>
    /// Receives the result to preview, or null to clear the preview.
    /// </summary>
    private readonly Action<TwoSpeakerAlignResult?>? _onPreview;
    /// <summary>
    /// Token source for the current speech run: replaced by each SpeakResultAsync and set to null
    /// by StopSpeak.
    /// </summary>
    private CancellationTokenSource? _ttsCts;

    public TwoSpeakerAlignmentViewModel(
        Func<IReadOnlyList<MeasurementSnapshotItemViewModel>> listSnapshots,
        Func<(double Low, double High)?> tryGetPhaseBand,
        Action<string>? toast = null,
        Action<TwoSpeakerAlignResult?>? onPreview = null)
    {
        _listSnapshots = listSnapshots;
        _tryGetPhaseBand = tryGetPhaseBand;
        _toast = toast;
        _onPreview = onPreview;

        AvailableSnapshots = new ObservableCollection<MeasurementSnapshotItemViewModel>();
        Checklist = new ObservableCollection<AlignmentChecklistItem>();
        // Order matters: the selected index is clamped to 0–5 and cast to TwoSpeakerAlignPairKind,
        // so the six entries must line up with the enum values.
        PairKindOptions = new ObservableCollection<string>(new[]
        {
            "Full + Sub", "Sub + Sub", "Full + Full", "Bass + Mid", "Mid + Treble", "Tùy chỉnh"
        });
        // Seven entries, which match the 0–6 clamp applied before the cast to TwoSpeakerAlignMode.
        ModeOptions = new ObservableCollection<string>(new[]
        {
            "Tự động", "Full–Sub gần", "Full–Sub xa 4–10 m", "Sub–Sub", "Bass–Mid", "Mid–Treble", "Tùy chỉnh"
        });
        // Three entries, which match the 0–2 clamp applied before the cast to
        // TwoSpeakerAlignAnchor.
        AnchorOptions = new ObservableCollection<string>(new[]
        {
            "Tự động", "Giữ Loa 1", "Giữ Loa 2"
        });

        // Backing fields are assigned directly, so no change notifications fire before
        // construction finishes; the default band of 80–150 Hz passes TryParseBand.
        _speaker1Label = "FULL / LOA 1";
        _speaker2Label = "SUB / LOA 2";
        _bandLowText = "80";
        _bandHighText = "150";
        _bandDisplay = "—";
        _gateMessage = "";
        _modeHint = "";
        _resultSummary = "";
        SetupNote = "Giữ nguyên vị trí micro, soundcard, Reference và sample rate trong cả hai lần đo.";

        RefreshSnapshotLists();
        RebuildChecklist();
    }

    public ObservableCollection<MeasurementSnapshotItemViewModel> AvailableSnapshots { get; }
    public ObservableCollection<AlignmentChecklistItem> Checklist { get; }
    public ObservableCollection<string> PairKindOptions { get; }
    public ObservableCollection<string> ModeOptions { get; }
    public ObservableCollection<string> AnchorOptions { get; }
    public string SetupNote { get; }

    [ObservableProperty] private int _selectedPairKindIndex;
    [ObservableProperty] private int _selectedModeIndex;
    [ObservableProperty] private int _selectedAnchorIndex;

    [ObservableProperty] private MeasurementSnapshotItemViewModel? _selectedSpeaker1;
    [ObservableProperty] private MeasurementSnapshotItemViewModel? _selectedSpeaker2;
    [ObservableProperty] private string _speaker1Label;
    [ObservableProperty] private string _speaker2Label;

    [ObservableProperty] private string _bandLowText;
    [ObservableProperty] private string _bandHighText;
    [ObservableProperty] private string _bandDisplay;

    [ObservableProperty] private bool _canRunAlign;
    [ObservableProperty] private string _gateMessage;
    [ObservableProperty] private string _modeHint;

    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _resultSummary;
    [ObservableProperty] private TwoSpeakerAlignResult? _lastResult;
    [ObservableProperty] private bool _previewActive;

    /// <summary>
    /// Re-running validation on every selection change keeps CanRunAlign and GateMessage in step
    /// with the chosen pair.
    /// </summary>
    partial void OnSelectedSpeaker1Changed(MeasurementSnapshotItemViewModel? value) => RebuildChecklist();
    partial void OnSelectedSpeaker2Changed(MeasurementSnapshotItemViewModel? value) => RebuildChecklist();
    partial void OnSelectedModeIndexChanged(int value)
    {
        // The clamp maps an out-of-range index, such as -1 when nothing is selected, onto a valid
        // mode.
        ModeHint = AlignmentPreviewService.BuildFarModeHint((TwoSpeakerAlignMode)Math.Clamp(value, 0, 6));
    }

    [RelayCommand]
    private void RefreshSnapshotLists()
    {
        // Clearing and refilling keeps the same collection instance that the view is bound to.
        AvailableSnapshots.Clear();
        foreach (var item in _listSnapshots())
            AvailableSnapshots.Add(item);
        RebuildChecklist();
    }

    [RelayCommand]
    private void UseChartBand()
    {
        var band = _tryGetPhaseBand();
        if (band is null)
        {
            _toast?.Invoke("Chưa có vùng xanh trên chart Phase — kéo chọn hoặc nhập tay.");
            return;
        }

        // "0.#" keeps one decimal, so 82.34 becomes "82.3"; if the culture writes a comma here,
        // TryParseBand still reads it.
        BandLowText = band.Value.Low.ToString("0.#");
        BandHighText = band.Value.High.ToString("0.#");
        UpdateBandDisplay();
    }

    [RelayCommand]
    private void RunAutoAlign()
    {
        // The gate is recomputed rather than trusted, because editing the band text does not
        // trigger RebuildChecklist.
        UpdateBandDisplay();
        RebuildChecklist();
        if (!CanRunAlign)
        {
            _toast?.Invoke(GateMessage);
            return;
        }

        // Guards the dereferences below; the checklist only decides readiness and says nothing
        // about nullability to the compiler.
        if (SelectedSpeaker1 is null || SelectedSpeaker2 is null)
            return;

        // Parsed again to obtain the numeric bounds that go into the request.
        if (!TryParseBand(out var low, out var high))
        {
            GateMessage = "Vùng chọn chưa phù hợp. Hãy chọn vùng hai loa cùng hoạt động.";
            CanRunAlign = false;
            _toast?.Invoke(GateMessage);
            return;
        }

        // Both speakers are converted with FromPayload as in RebuildChecklist, and each index is
        // clamped to its enum's range.
        var request = new TwoSpeakerAlignRequest
        {
            Speaker1 = CommonReferencePhaseService.FromPayload(
                SelectedSpeaker1.Id,
                SelectedSpeaker1.DisplayName,
                SelectedSpeaker1.Payload),
            Speaker2 = CommonReferencePhaseService.FromPayload(
                SelectedSpeaker2.Id,
                SelectedSpeaker2.DisplayName,
                SelectedSpeaker2.Payload),
            Band = new AlignFrequencyBand { LowHz = low, HighHz = high },
            PairKind = (TwoSpeakerAlignPairKind)Math.Clamp(SelectedPairKindIndex, 0, 5),
            Mode = (TwoSpeakerAlignMode)Math.Clamp(SelectedModeIndex, 0, 6),
            Anchor = (TwoSpeakerAlignAnchor)Math.Clamp(SelectedAnchorIndex, 0, 2)
        };

        // HasResult follows Success, so a failed run hides the result while LastResult still holds
        // the failure.
        var result = TwoSpeakerAlignmentService.Align(request);
        LastResult = result;
        HasResult = result.Success;
        if (!result.Success)
        {
            ResultSummary = result.ErrorMessage ?? "Align thất bại.";
            _toast?.Invoke(ResultSummary);
            return;
        }

        // FmtMs shows an em dash in place of a non-finite delay.
        ResultSummary = $"AUTO ALIGN COMPLETE\n\n" +
                        $"Loa 1: {result.Speaker1Name}\n" +
                        $"Loa 2: {result.Speaker2Name}\n" +
                        $"Vùng: {result.Band?.Display}\n" +
                        $"Delay Loa 1: {FmtMs(result.Speaker1EffectiveDelayMs)}\n" +
                        $"Delay Loa 2: {FmtMs(result.Speaker2EffectiveDelayMs)}\n" +
                        $"Chênh lệch: {result.TimeDeltaMs:0.##} ms\n\n" +
                        $"Khuyến nghị:\n{result.RecommendationLine}\n\n" +
                        $"Polarity: {result.PolarityLine}\n" +
                        $"Phase residual hiện tại: {result.ResidualBeforeDeg:0.#}°\n" +
                        $"Phase residual dự đoán: {result.ResidualAfterDeg:0.#}°\n" +
                        $"Confidence: {result.ConfidencePercent:0.#}% — {result.ConfidenceLabel}\n" +
                        $"Trạng thái: {result.StatusLine}";
    }

    [RelayCommand]
    private void CopyResult()
    {
        // The property pattern rejects both a null result and a failed one.
        if (LastResult is not { Success: true })
            return;

        try
        {
            // Clipboard access can throw, for example when another process holds it, so every
            // failure is reported through a toast.
            System.Windows.Clipboard.SetText(LastResult.CopyText);
            _toast?.Invoke("Đã sao chép kết quả Auto Align.");
        }
        catch
        {
            _toast?.Invoke("Không sao chép được clipboard.");
        }
    }

    [RelayCommand]
    private void PreviewResult()
    {
        if (LastResult is not { Success: true })
            return;

        // The flag is set before the callback, so the view already shows the active state when the
        // preview is drawn.
        PreviewActive = true;
        _onPreview?.Invoke(LastResult);

        _toast?.Invoke(AlignmentPreviewService.BuildPreviewNote(LastResult));
    }

    [RelayCommand]
    private void ClearPreview()
    {
        PreviewActive = false;
        _onPreview?.Invoke(null);
        _toast?.Invoke("Đã tắt xem trước Auto Align.");
    }

    [RelayCommand]
    private async Task SpeakResultAsync()
    {
        // Speech needs a successful result with non-empty SpeakText.
        if (LastResult is not { Success: true } result || string.IsNullOrEmpty(result.SpeakText))
            return;

        // Cancels any earlier run before creating a new source. Cancellation is only checked
        // before the synthesizer is created; once Speak starts it blocks until it finishes.
        StopSpeak();
        _ttsCts = new CancellationTokenSource();
        var token = _ttsCts.Token;

        try
        {
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // Resolving the type by name at runtime returns null when the System.Speech
                // assembly cannot be loaded, and that case is reported rather than thrown.
                var type = Type.GetType("System.Speech.Synthesis.SpeechSynthesizer, System.Speech");
                if (type is null)
                {
                    // This runs on a thread-pool thread, so the toast is marshalled to the UI
                    // dispatcher.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                        _toast?.Invoke("TTS không khả dụng trên máy này. Kết quả đã hiển thị trên cửa sổ."));
                    return;
                }

                var synth = Activator.CreateInstance(type);
                try
                {
                    // Speak is called through dynamic because the type is only known at runtime;
                    // the call blocks this worker thread.
                    dynamic d = synth!;
                    d.Speak(result.SpeakText);
                }
                finally
                {
                    (synth as IDisposable)?.Dispose();
                }
            }, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Reached after the await, on the captured context, for any failure other than
            // cancellation.
            _toast?.Invoke("Không đọc được giọng nói — xem kết quả trên cửa sổ.");
        }
    }

    [RelayCommand]
    private void StopSpeak()
    {
        try
        {
            // Any exception from Cancel is swallowed so that stopping speech never fails.
            _ttsCts?.Cancel();
        }
        catch
        {
        }

        _ttsCts = null;
    }

    private void RebuildChecklist()
    {
        // s1 and s2 stay null for an empty selection, and BuildChecklist receives them as null.
        Checklist.Clear();
        AlignTraceSnapshot? s1 = null;
        AlignTraceSnapshot? s2 = null;
        if (SelectedSpeaker1 is not null)
        {
            s1 = CommonReferencePhaseService.FromPayload(
                SelectedSpeaker1.Id,
                SelectedSpeaker1.DisplayName,
                SelectedSpeaker1.Payload);
        }

        if (SelectedSpeaker2 is not null)
        {
            s2 = CommonReferencePhaseService.FromPayload(
                SelectedSpeaker2.Id,
                SelectedSpeaker2.DisplayName,
                SelectedSpeaker2.Payload);
        }

        foreach (var item in AlignmentValidationService.BuildChecklist(s1, s2))
            Checklist.Add(item);

        UpdateBandDisplay();
        // Ready requires every checklist condition checked by IsReady and a valid band; either one
        // failing blocks the run.
        CanRunAlign = AlignmentValidationService.IsReady(Checklist) && TryParseBand(out _, out _);
        if (!CanRunAlign)
        {
            // The gate message shows the detail of the first failing item, with a generic message
            // as a fallback.
            var first = Checklist.FirstOrDefault(c => !c.Passed);
            GateMessage = first?.Detail
                          ?? "Chưa thể căn hai loa. Hãy kiểm tra lại điều kiện phép đo.";
        }
        else
        {
            GateMessage = "Sẵn sàng phân tích.";
        }

        ModeHint = AlignmentPreviewService.BuildFarModeHint(
            (TwoSpeakerAlignMode)Math.Clamp(SelectedModeIndex, 0, 6));
    }

    private void UpdateBandDisplay()
    {
        // For example, low 80 and high 150 display as "80 Hz – 150 Hz".
        if (TryParseBand(out var low, out var high))
            BandDisplay = $"{low:0.#} Hz – {high:0.#} Hz";
        else
            BandDisplay = "—";
    }

    private bool TryParseBand(out double low, out double high)
    {
        low = high = double.NaN;
        // The comma is replaced so "80,5" parses as 80.5 under the invariant culture.
        if (!double.TryParse(BandLowText.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out low))
            return false;
        if (!double.TryParse(BandHighText.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out high))
            return false;

        // Low must be positive and strictly below high: 150 and 80 fails, 0 and 80 fails, and NaN
        // fails every comparison.
        return high > low && low > 0;
    }

    private static string FmtMs(double ms)
    {
        // NaN and infinities show as "—"; a finite value such as 1.234 shows as "1.23 ms".
        if (!double.IsFinite(ms))
            return "—";
        return $"{ms:0.##} ms";
    }
}
