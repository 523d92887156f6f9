/*
 * Reports the Noise TF AUTO outcome and works out the delay, distance and confidence shown on the
 * basic result tile; it also covers the find band, phase display comfort, the phase Y-axis
 * viewport and the quick guide status. Confidence comes from a sub-shaped signal-quality path or
 * from coherence means and is smoothed. Once a result is latched, the latched confidence and delay
 * take over until ResetNoiseTfDelayStabilityLayer clears them. Most bound getters recompute on
 * every read, and the Notify methods raise their change events together after state changes. Phase
 * viewport input updates _noiseTfPhaseViewport first and then writes it to the OxyPlot axis,
 * caching the applied range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Delay;
using MineLix.Services.Audio;
using MineLix.Services.Ui;
using MineLix.Views;

namespace MineLix.ViewModels;

/// <summary>
/// Main operator window MVVM root: measurement, HouseCurve, EQ/PEQ, IO tabs, and the main portion of the chart host.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Adds to the caller's steps list in place. It builds a failed snapshot, or, when a delay is
    /// still effectively inserted, a not-ok complete snapshot that carries that delay, then
    /// publishes it, sets the status text and logs.
    /// </summary>
    private void FailAuto(
        string message,
        List<NoiseTfAutoPipelinePolicy.StepResult> steps,
        NoiseTfAutoPipelinePolicy.StepResult? extraStep)
    {
        // The extra step is appended before the Done check, so an extra step of kind Done counts
        // and no second Done entry is added.
        if (extraStep.HasValue)
            steps.Add(extraStep.Value);

        // A failed Done step carrying the message is added only when no Done step exists yet, so
        // the step list ends with at most the one Done entry the caller may already have supplied.
        if (steps.All(x => x.Kind != NoiseTfAutoPipelinePolicy.StepKind.Done))
        {
            steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                NoiseTfAutoPipelinePolicy.StepKind.Done,
                NoiseTfAutoPipelinePolicy.StepOutcome.Failed,
                message));
        }

        var complete = NoiseTfAutoPipelinePolicy.BuildFailed(message, steps);
        // The complete snapshot replaces the failed one whenever an inserted delay exists, so the
        // published result still shows that delay and the fine correction, with the residual
        // reported as NaN.
        if (NoiseTfDelayState.EffectiveInsertedDelayMs is { } insertedDelay)
        {
            // The latched confidence is used when present. Otherwise ResolveNoiseTfBasicResult
            // takes its live path, which can push another sample into the confidence smoother.
            int? confidencePercent = _noiseTfLockedAutoResult is { } latched
                ? latched.LockedConfidencePercent
                : ResolveNoiseTfBasicResult().ConfidencePercent;
            complete = NoiseTfAutoPipelinePolicy.BuildComplete(
                ok: false,
                delayMs: insertedDelay,
                fineDeltaMs: NoiseTfDelayState.FineCorrectionMs,
                residualDeg: double.NaN,
                confidencePercent: confidencePercent,
                statusDetail: message,
                steps: steps);
        }

        PublishNoiseTfAutoComplete(complete);
        StatusMessage = "AUTO: " + message;
        ZenveTecDiag.Log("[NoiseTfAuto] failed — " + message);
    }

    private static NoiseTfAutoPipelinePolicy.StepResult StepFail(NoiseTfAutoPipelinePolicy.StepKind kind, string detail) =>
        new(kind, NoiseTfAutoPipelinePolicy.StepOutcome.Failed, detail);

    /// <summary>
    /// Stores the snapshot and raises every property derived from it; a new completion property
    /// must be added here or its binding will not refresh.
    /// </summary>
    private void PublishNoiseTfAutoComplete(NoiseTfAutoPipelinePolicy.CompleteSnapshot snapshot)
    {
        _noiseTfAutoComplete = snapshot;
        OnPropertyChanged(nameof(ShowNoiseTfAutoComplete));
        OnPropertyChanged(nameof(IsNoiseTfAutoReady));
        OnPropertyChanged(nameof(NoiseTfAutoCompleteTitle));
        OnPropertyChanged(nameof(NoiseTfAutoCompleteDelayText));
        OnPropertyChanged(nameof(NoiseTfAutoCompleteFineText));
        OnPropertyChanged(nameof(NoiseTfAutoCompleteResidualText));
        OnPropertyChanged(nameof(NoiseTfAutoCompleteConfidenceText));
        OnPropertyChanged(nameof(NoiseTfAutoCompleteReadyText));
        OnPropertyChanged(nameof(NoiseTfAutoCompleteStatusDetail));
    }

    /// <summary>Strict Auto Noise TF — chuỗi 1 nút (operator path duy nhất; migration path nội bộ).</summary>
    internal void NotifyNoiseTfAutoPipelineCanExecute() =>
        RefreshLatchedCanAutoNoiseTf();

    /// <summary>Chart tile title. Kept for XAML binding safety.</summary>
    public string ChartPanelNoiseTfBasicResultTitle => Loc.T("ChartPanel_NoiseTfBasicResult");

    /// <summary>
    /// Labels are looked up through Loc on every read and are re-raised by
    /// NotifyNoiseTfBasicResultChanged.
    /// </summary>
    public string NoiseTfBasicTimeLabel => Loc.T("NoiseTf_Basic_Time");

    public string NoiseTfBasicDistanceLabel => Loc.T("NoiseTf_Basic_Distance");

    public string NoiseTfBasicConfidenceLabel => Loc.T("NoiseTf_Basic_Confidence");

    /// <summary>
    /// Each tile getter calls ResolveNoiseTfBasicResult separately, so while nothing is latched, a
    /// refresh of all of them runs the confidence resolution once per getter.
    /// </summary>
    public string NoiseTfBasicDelayText =>
        NoiseTfBasicResultPolicy.FormatDelayMs(ResolveNoiseTfBasicResult().DisplayDelayMs);

    public string NoiseTfBasicDistanceText =>
        NoiseTfBasicResultPolicy.FormatDistanceMeters(ResolveNoiseTfBasicResult().DistanceMeters);

    /// <summary>
    /// The policy gets the no-result text and four band texts, and picks one from HasConfidenceData
    /// and the band together with the percent.
    /// </summary>
    public string NoiseTfBasicConfidenceText
    {
        get
        {
            var snap = ResolveNoiseTfBasicResult();
            return NoiseTfBasicResultPolicy.FormatConfidenceLine(
                snap.HasConfidenceData,
                snap.ConfidencePercent,
                snap.ConfidenceBand,
                Loc.T("NoiseTf_Basic_NoResult"),
                Loc.T("NoiseTf_Basic_VeryGood"),
                Loc.T("NoiseTf_Basic_Good"),
                Loc.T("NoiseTf_Basic_Acceptable"),
                Loc.T("NoiseTf_Basic_Unstable"));
        }
    }

    /// <summary>
    /// Colour comes from the snapshot's hex string, parsed by the coherence status policy.
    /// </summary>
    public System.Windows.Media.Brush NoiseTfBasicConfidenceBrush =>
        NoiseTfCoherenceStatusPolicy.ParseBrush(ResolveNoiseTfBasicResult().ConfidenceBrushHex);

    /// <summary>
    /// The not-inserted note wins; otherwise the Sub footnote is shown while the Sub profile is
    /// active, else the general footnote.
    /// </summary>
    public string NoiseTfBasicResultNote =>
        ResolveNoiseTfBasicResult().ShowNotInsertedNote
            ? Loc.T("NoiseTf_Basic_NotInsertedNote")
            : IsNoiseTfSubProfileActive
                ? Loc.T("NoiseTf_Basic_FootnoteSub")
                : Loc.T("NoiseTf_Basic_Footnote");

    /// <summary>Tile lives in analysis sidebar + floating Phase window — not appended under Calculation Chart.</summary>
    public bool ShowChartNoiseTfBasicResultPanel => false;

    /// <summary>
    /// Uses the latched AUTO result only when it has a finite effective delay and the delay is
    /// still inserted. In that case hasFound is forced true and the locked confidence is used.
    /// Otherwise it reads the live delay state and the live confidence. The speed of sound turns
    /// the delay into a distance.
    /// </summary>
    private NoiseTfBasicResultPolicy.Snapshot ResolveNoiseTfBasicResult()
    {
        var ds = NoiseTfDelayState;
        var latched = _noiseTfLockedAutoResult;
        // If the delay was removed after latching, the latched values are ignored and the live
        // state is shown instead.
        if (latched is not null && latched.HasFiniteEffective && ds.IsInserted)
        {
            return NoiseTfBasicResultPolicy.Resolve(
                hasFound: true,
                ds.IsInserted,
                latched.EffectiveDelayMs,
                latched.FoundDelayMs,
                latched.LockedConfidence01,
                SweepDelaySpeedOfSoundMetersPerSec);
        }

        // While no finite locked confidence exists, this call advances the smoother by one sample.
        var conf = ResolveNoiseTfConfidence01();
        // A delay counts as found only when the found estimate has a finite delay.
        return NoiseTfBasicResultPolicy.Resolve(
            ds.FoundEstimate is { HasFiniteDelay: true },
            ds.IsInserted,
            ds.EffectiveInsertedDelayMs,
            ds.FoundEstimate?.DelayMs,
            conf,
            SweepDelaySpeedOfSoundMetersPerSec);
    }

    /// <summary>
    /// Call after the delay state, the latch or the confidence changes; it raises the basic tile
    /// properties and the candidate and lock status lines together.
    /// </summary>
    private void NotifyNoiseTfBasicResultChanged()
    {
        OnPropertyChanged(nameof(NoiseTfBasicDelayText));
        OnPropertyChanged(nameof(NoiseTfBasicDistanceText));
        OnPropertyChanged(nameof(NoiseTfBasicConfidenceText));
        OnPropertyChanged(nameof(NoiseTfBasicConfidenceBrush));
        OnPropertyChanged(nameof(NoiseTfBasicResultNote));
        OnPropertyChanged(nameof(ShowChartNoiseTfBasicResultPanel));
        OnPropertyChanged(nameof(ChartPanelNoiseTfBasicResultTitle));
        OnPropertyChanged(nameof(NoiseTfBasicTimeLabel));
        OnPropertyChanged(nameof(NoiseTfBasicDistanceLabel));
        OnPropertyChanged(nameof(NoiseTfBasicConfidenceLabel));
        OnPropertyChanged(nameof(NoiseTfStableCandidateStatusLine));
        OnPropertyChanged(nameof(NoiseTfCandidateConfidenceText));
        OnPropertyChanged(nameof(NoiseTfCandidateTrustLabel));
        OnPropertyChanged(nameof(ShowNoiseTfCandidateTrustRow));
        OnPropertyChanged(nameof(NoiseTfDelayLockStatusLine));
        OnPropertyChanged(nameof(NoiseTfCandidateDelayText));
    }

    /// <summary>
    /// Formatted with invariant culture and up to two decimals: an effective delay of 3.5 shows
    /// "LOCKED 3.5 ms", and 4.0 shows "LOCKED 4 ms". With no finite latched delay, the candidate
    /// stability line is shown.
    /// </summary>
    public string NoiseTfStableCandidateStatusLine =>
        _noiseTfLockedAutoResult is { HasFiniteEffective: true } latched
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"LOCKED {latched.EffectiveDelayMs:0.##} ms")
            : _noiseTfCandidateStability.State.StatusLine;

    /// <summary>
    /// Clears the smoother, candidate stability, confidence state and latched result. Clearing
    /// _latchedCanAutoInitialized makes the next RefreshLatchedCanAutoNoiseTf notify the command
    /// even if the value is unchanged. Only the status line is raised here.
    /// </summary>
    internal void ResetNoiseTfDelayStabilityLayer(string reason)
    {
        _noiseTfConfidenceStabilizer.Reset();
        _noiseTfCandidateStability.Reset();
        _noiseTfConfidenceState.Reset();
        _noiseTfLockedAutoResult = null;
        _latchedCanAutoInitialized = false;
        OnPropertyChanged(nameof(NoiseTfStableCandidateStatusLine));
    }

    /// <summary>
    /// A finite locked confidence short-circuits everything. Otherwise the instant value is
    /// computed and stored, then pushed into the stabilizer with alpha 0.15, and the stable value
    /// is stored as well.
    /// </summary>
    private double ResolveNoiseTfConfidence01()
    {
        if (_noiseTfConfidenceState.HasLockedResult && double.IsFinite(_noiseTfConfidenceState.LockedResult01)) {
          return _noiseTfConfidenceState.LockedResult01;
        }

        var instant = ComputeNoiseTfInstantConfidence01();
        _noiseTfConfidenceState.Instant01 = instant;

        const double smoothingAlpha = 0.15;
        var stable = _noiseTfConfidenceStabilizer.Push(instant, smoothingAlpha);
        _noiseTfConfidenceState.Stable01 = stable;
        // Falls back to the instant value when the stabilizer returns a non-finite result.
        return double.IsFinite(stable) ? stable : instant;
    }

    /// <summary>
    /// Instant advisory confidence — band-native Sub signal quality when Sub path is active,
    /// broadband GCC fallback otherwise. Audibility gate caps the report only.
    /// </summary>
    private double ComputeNoiseTfInstantConfidence01()
    {
        // Order of preference: the sub-shaped signal-quality confidence, then the Sub-band
        // coherence mean while the Sub profile is active, then the broadband coherence mean.
        if (TryResolveSubShapedInstantConfidence01(out var subConfidence))
            return subConfidence;

        if (IsNoiseTfSubProfileActive)
            return NoiseTfSubBandCoherenceMean;

        return NoiseTfCoherenceMean;
    }

    /// <summary>
    /// Returns false with confidence 0 when signal quality is invalid or its score is not finite;
    /// the caller then falls back to coherence means.
    /// </summary>
    private bool TryResolveSubShapedInstantConfidence01(out double confidence01)
    {
        confidence01 = 0;
        var sq = _noiseTfSubSignalQuality;
        if (!sq.IsValid || !double.IsFinite(sq.Score01))
            return false;

        bool lfLimited = _noiseTfPhaseDisplayState.StableSourceKind == PhaseDisplaySourceKind.LfLimited;
        bool lowCoherence = !double.IsFinite(NoiseTfCoherenceMean) || NoiseTfCoherenceMean < 0.35;
        // Usable if any one of these holds: the stable phase source is LF-limited, broadband
        // coherence is non-finite or below 0.35, the score reaches AdvisorCorrLowThreshold, or
        // active coverage is at least 0.6. Example: coherence 0.8, score 0.2, coverage 0.5, not
        // LF-limited gives unusable.
        bool usable = lfLimited
                      || lowCoherence
                      || sq.Score01 >= AdvisorCorrLowThreshold
                      || sq.ActiveCoverageRatio >= 0.6;

        if (!usable)
            return false;

        // Strong healthy broadband must not be clamped below SQ when SQ is weak-but-not-garbage (e.g. 0.42 vs 0.86).
        // Omitted for LF-limited / very low broadband only.
        if (!lfLimited && double.IsFinite(NoiseTfCoherenceMean)
            && NoiseTfCoherenceMean >= AdvisorCorrLowThreshold
            && sq.Score01 < NoiseTfCoherenceMean - 0.05)
            return false;

        // The estimate is picked as accepted, then current, then found. Peak score uses its Score
        // only when finite and positive, else AdvisorCorrLowThreshold.
        var ds = NoiseTfDelayState;
        var est = ds.AcceptedCandidate ?? ds.CurrentEstimate ?? ds.FoundEstimate;
        var peakScore = est is not null && double.IsFinite(est.Score) && est.Score > 0
            ? est.Score
            : AdvisorCorrLowThreshold;

        // Counts as eligible when the estimate says so or when a delay is already inserted, even
        // with no estimate.
        var candidateEligible = est?.IsCandidateEligible == true || ds.IsInserted;
        // The delay comes from the estimate, then from the effective inserted delay, else NaN,
        // which selects the ratio-based stability below.
        var delayMs = est?.DelayMs ?? ds.EffectiveInsertedDelayMs ?? double.NaN;
        // With a finite delay, stability is the larger of the tracker's value and 1 minus jitter
        // in ms clamped to 1, so 0.25 ms jitter gives 0.75 and 1 ms or more gives 0.
        var delayStability = double.IsFinite(delayMs)
            ? Math.Max(
                _noiseTfSubDelayTracker.EstimateStability(delayMs),
                1.0 - Math.Min(1.0, _noiseTfCandidateStability.State.CandidateJitterMs / 1.0))
            : _noiseTfCandidateStability.State.ValidCandidateRatio;
        var validCandidateRatio = _noiseTfCandidateStability.State.ValidCandidateRatio;
        // A ratio of zero or less is raised to 0.7 for an eligible candidate, so a fresh session
        // with an eligible estimate is not scored as having no valid candidates.
        if (validCandidateRatio <= 0 && candidateEligible)
            validCandidateRatio = 0.7;
        // Coverage falls back to the signal-quality score when it is zero, negative or NaN.
        var activeCoverage = sq.ActiveCoverageRatio > 0 && double.IsFinite(sq.ActiveCoverageRatio)
            ? sq.ActiveCoverageRatio
            : sq.Score01;

        confidence01 = NoiseTfSubConfidencePolicy.Resolve01(
            peakScore,
            sq.Score01,
            candidateEligible,
            delayStability,
            validCandidateRatio,
            activeCoverage);
        return true;
    }

    /// <summary>
    /// Takes the smoothed confidence, or the instant value when the smoothed one is not finite
    /// (without pushing it into the smoother). It captures the delay state, find mode, band and
    /// mode name into the latched result.
    /// </summary>
    private void LatchNoiseTfLockedAutoResult(bool fineRejectedAsComplete)
    {
        var confidence = _noiseTfConfidenceState.Stable01;
        if (!double.IsFinite(confidence))
            confidence = ComputeNoiseTfInstantConfidence01();

       _noiseTfLockedAutoResult = DelayResultLatchService.Capture(
            NoiseTfDelayState,
            confidence,
            SelectedNoiseTfFindMode,
            NoiseTfFindBandLowHz,
            NoiseTfFindBandHighHz,
            SelectedNoiseTfFindMode.ToString(),
            fineRejectedAsComplete);

        // The locked value is read back from the captured result. After this,
        // ResolveNoiseTfConfidence01 returns it while it is finite, until
        // ResetNoiseTfDelayStabilityLayer runs.
        _noiseTfConfidenceState.LockedResult01 = _noiseTfLockedAutoResult.LockedConfidence01;
        _noiseTfConfidenceState.HasLockedResult = true;
        OnPropertyChanged(nameof(NoiseTfStableCandidateStatusLine));
        NotifyNoiseTfBasicResultChanged();
    }

    /// <summary>
    /// Returns false while AUTO runs, in an offline session or outside operator mode. An inserted
    /// delay with a known convention allows AUTO. When not running, insert or fine availability
    /// decides. While running, both mic and ref levels must be finite and above -90 dBFS, so a mic
    /// at -95 blocks it.
    /// </summary>
    private bool ComputeStructuralCanAutoNoiseTf()
    {
        if (_noiseTfAutoRunning
            || IsOfflineMeasurementSession
            || !IsNoiseTfOperatorMode())
            return false;

        if (NoiseTfDelayState.IsInserted && NoiseTfDelayState.InsertConvention.HasValue)
            return true;

        if (!IsNoiseTfRunning)
            return CanInsertNoiseTfDelay || CanFineNoiseTfDelay;

        var micOk = double.IsFinite(NoiseTfMicLevelDbfs) && NoiseTfMicLevelDbfs > -90.0;
        var refOk = double.IsFinite(NoiseTfRefLevelDbfs) && NoiseTfRefLevelDbfs > -90.0;
        return micOk && refOk;
    }

    /// <summary>
    /// Only raises CanExecuteChanged on the first call after a reset or when the computed value
    /// flips, so repeated calls with the same result raise nothing.
    /// </summary>
    private void RefreshLatchedCanAutoNoiseTf()
    {
        var next = ComputeStructuralCanAutoNoiseTf();
        if (_latchedCanAutoInitialized && next == _latchedCanAutoNoiseTf)
            return;

        _latchedCanAutoInitialized = true;
        _latchedCanAutoNoiseTf = next;
        AutoNoiseTfDelayCommand.NotifyCanExecuteChanged();
    }

    // =====================================================================
    // Noise TF Find Mode + Find Band (Sub-focused operator precision)
    // =====================================================================

    public bool ShowNoiseTfFindBandControls =>
        SelectedNoiseTfFindMode == NoiseTfFindMode.Expert;

    public string NoiseTfFindModeHint =>
        SelectedNoiseTfFindMode switch
        {
            NoiseTfFindMode.Normal => "Broadband GCC 300–8000 Hz. Peak Find vẫn chạy khi coherence/SQ thấp.",
            NoiseTfFindMode.Expert => "Band-limited multi-candidate — chỉnh Find Band (mặc định Sub 30–150 Hz).",
            _ => "Robust: multi-candidate IR 30–150 Hz — phù hợp Sub / đo xa / SQ thấp."
        };

    /// <summary>
    /// Parsed from text on every read, with 30 Hz and 150 Hz fallbacks; low and high are not
    /// ordered here, and CreateNoiseTfPhaseDisplayBuildOptions swaps them.
    /// </summary>
    public double NoiseTfFindBandLowHz =>
        TryParseFindBandHz(NoiseTfFindBandLowText, 30.0);

    public double NoiseTfFindBandHighHz =>
        TryParseFindBandHz(NoiseTfFindBandHighText, 150.0);

    /// <summary>
    /// Commas become dots before the invariant parse, and values from 10 to 20000 inclusive are
    /// accepted. "45,5" gives 45.5. "1,000" becomes 1.0, which is below 10 and returns the
    /// fallback, as do "5" and text that does not parse.
    /// </summary>
    private static double TryParseFindBandHz(string? text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
            return fallback;
        if (double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var hz) && double.IsFinite(hz) && hz >= 10 && hz <= 20_000)
            return hz;
        return fallback;
    }

    private void ApplyNoiseTfFindModeFromSettings(UserAppSettings s)
    {
        // Mode names match case-insensitively; a missing or unknown name selects Robust.
        if (Enum.TryParse<NoiseTfFindMode>(s.NoiseTfFindModeName, true, out var mode))
            SelectedNoiseTfFindMode = mode;
        else
            SelectedNoiseTfFindMode = NoiseTfFindMode.Robust;

        // Saved band values are applied only when strictly between 10 and 20000 and are written
        // back with one decimal; otherwise the current text is kept.
        if (s.NoiseTfFindBandLowHz is { } lo && lo > 10 && lo < 20_000)
            NoiseTfFindBandLowText = lo.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        if (s.NoiseTfFindBandHighHz is { } hi && hi > 10 && hi < 20_000)
            NoiseTfFindBandHighText = hi.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    // =====================================================================
    // Noise TF Phase Display Comfort + peak-band subprofile (display-only)
    // =====================================================================

    public string NoiseTfPhaseDisplayComfortHint =>
        SelectedNoiseTfPhaseDisplayComfort switch
        {
            NoiseTfPhaseDisplayComfort.Strict =>
                "Strict: ẩn Phase sớm hơn. Không ảnh hưởng Find/Fine/AUTO.",
            NoiseTfPhaseDisplayComfort.Relaxed =>
                "Relaxed: Phase thoáng hơn (kiểu Smaart). Không ảnh hưởng Find/Fine/AUTO.",
            _ =>
                "Balanced: Phase Sub ổn định trên Find Band (30–180 Hz). Không ảnh hưởng Find/Fine/AUTO."
        };

    /// <summary>
    /// Expert and Robust prefer the Sub find-band display. A reversed band is swapped, so 150/30
    /// becomes 30/150. NowTicks is the UTC time when the options are built, and the shared display
    /// state instance is passed in.
    /// </summary>
    internal NoiseTfPhaseDisplayBuildOptions CreateNoiseTfPhaseDisplayBuildOptions()
    {
        var preferSub = SelectedNoiseTfFindMode is NoiseTfFindMode.Expert or NoiseTfFindMode.Robust;
        var lo = NoiseTfFindBandLowHz;
        var hi = NoiseTfFindBandHighHz;
        if (hi < lo)
            (lo, hi) = (hi, lo);

        return new NoiseTfPhaseDisplayBuildOptions
        {
            Comfort = SelectedNoiseTfPhaseDisplayComfort,
            State = _noiseTfPhaseDisplayState,
            NowTicks = DateTimeOffset.UtcNow.UtcTicks,
            UseComfortPipeline = true,
            PreferSubFindBandDisplay = preferSub,
            FindBandLoHz = lo,
            FindBandHiHz = hi,
        };
    }

    /// <summary>Phase View reset — intentionally does NOT reset complex H, IR, Fine Delay, or AUTO state.</summary>
    internal void ResetPhaseDisplayStateForSourceChange(string reason)
    {
        // Clears only render caches and seeds the display as visible; the delay and AUTO state are
        // untouched.
        _noiseTfPhaseDisplayState.ResetRenderCachesForSourceChange(seedVisible: true);
        NoiseTfPhaseDisplayStatusLine = "Phase display reset (source/view)";
    }

    internal void ResetNoiseTfPhaseDisplayState(string reason)
    {
        // A full reset of the display state that also blanks the status line, unlike the
        // source-change reset.
        _noiseTfPhaseDisplayState.Reset();
        NoiseTfPhaseDisplayStatusLine = "";
    }

    [RelayCommand]
    private void ResetNoiseTfPhaseView()
    {
        ResetPhaseDisplayStateForSourceChange("manual_reset_phase_view");
        // A full refresh, not gain-only, so the chart is rebuilt from the cleared display state.
        PublishNoiseTfDisplayRefresh(gainOnly: false);
        StatusMessage = "Phase View reset — hysteresis/hold cleared (Delay/Snapshot giữ nguyên).";
    }

    private void ApplyNoiseTfPhaseDisplayComfortFromSettings(UserAppSettings s)
    {
        // Case-insensitive; a missing or unknown name falls back to Balanced.
        if (Enum.TryParse<NoiseTfPhaseDisplayComfort>(s.NoiseTfPhaseDisplayComfortName, true, out var c))
            SelectedNoiseTfPhaseDisplayComfort = c;
        else
            SelectedNoiseTfPhaseDisplayComfort = NoiseTfPhaseDisplayComfort.Balanced;
    }

    // =====================================================================
    // Noise TF Phase display viewport (Y-axis zoom/pan on Noise TF Phase panel)
    // =====================================================================

    public NoiseTfPhaseViewportState NoiseTfPhaseViewport => _noiseTfPhaseViewport;

    public string NoiseTfPhaseViewLabel =>
        NoiseTfPhaseViewportPolicy.FormatViewLabel(_noiseTfPhaseViewport);

    /// <summary>Phase-view chips only on Noise TF analysis panel — never on Phase Meter / Acoustic graphs.</summary>
    public bool ShowNoiseTfPhaseViewLabel =>
        IsNoiseTfOperatorMode() && IsAnalysisPhaseChartRowVisible;

    internal void ResetNoiseTfPhaseViewport(bool showToast = true)
    {
        // The applied range is set to NaN so that any later ApplyNoiseTfPhaseAxisView fails its
        // tolerance checks (NaN compares false) and rewrites the axis even without force.
        _noiseTfPhaseViewport = NoiseTfPhaseViewportPolicy.Reset();
        _noiseTfPhaseAxisAppliedMin = double.NaN;
        _noiseTfPhaseAxisAppliedMax = double.NaN;
        ApplyPhaseChartAxisViewAfterPan();
        NotifyNoiseTfPhaseViewportUiChanged();
        if (showToast)
            StatusMessage = "Phase view reset: ±180°";
    }

    internal bool TryHandleNoiseTfPhaseMouseWheel(int wheelDelta, double? mousePhaseDeg)
    {
        // Returning false for a zero delta, no plot or another mode leaves the wheel event to the
        // caller.
        if (!IsNoiseTfOperatorMode() || AnalysisPhasePlot is null || wheelDelta == 0)
            return false;

        // A positive delta zooms in and a negative one zooms out, both around the phase under the
        // mouse when it is known; force makes the axis update at once.
        var zoomIn = wheelDelta > 0;
        _noiseTfPhaseViewport = zoomIn
            ? NoiseTfPhaseViewportPolicy.ZoomIn(_noiseTfPhaseViewport, mousePhaseDeg)
            : NoiseTfPhaseViewportPolicy.ZoomOut(_noiseTfPhaseViewport, mousePhaseDeg);
        ApplyNoiseTfPhaseAxisView(force: true);
        NotifyNoiseTfPhaseViewportUiChanged();
        return true;
    }

    internal bool TryHandleNoiseTfPhaseDoubleClickReset()
    {
        // Same guard as the wheel handler; true means the viewport was reset and the event is
        // consumed.
        if (!IsNoiseTfOperatorMode() || AnalysisPhasePlot is null)
            return false;

        ResetNoiseTfPhaseViewport();
        return true;
    }

    internal void ApplyNoiseTfPhaseAxisView(bool force = false)
    {
        if (AnalysisPhasePlot is null || !IsNoiseTfOperatorMode())
            return;

        // Takes the first linear axis that has the phase key or sits on the left.
        var axis = AnalysisPhasePlot.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Key == "__galbevel_phase_axis__" || a.Position == AxisPosition.Left);
        if (axis is null)
            return;

        var min = _noiseTfPhaseViewport.MinimumDeg;
        var max = _noiseTfPhaseViewport.MaximumDeg;
        // Unless forced, skips the work when both ends are within 1e-6 of the last applied range.
        if (!force
            && Math.Abs(_noiseTfPhaseAxisAppliedMin - min) < 1e-6
            && Math.Abs(_noiseTfPhaseAxisAppliedMax - max) < 1e-6)
            return;

        AnalysisPlotFactory.ApplyLinearAxisViewRange(axis, min, max);
        // Tick steps come from the span, for example 360 degrees for the default ±180 view.
        NoiseTfPhaseViewportPolicy.ResolveMajorMinorStep(max - min, out var major, out var minor);
        axis.MajorStep = major;
        axis.MinorStep = minor;
        AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPhasePlot, "NoiseTF.PhaseY");
        _noiseTfPhaseAxisAppliedMin = min;
        _noiseTfPhaseAxisAppliedMax = max;
        // Redraws without updating series data, since only the axis view changed.
        AnalysisPhasePlot.InvalidatePlot(false);
    }

    private void NotifyNoiseTfPhaseViewportUiChanged()
    {
        // Raised after any viewport change so the label and its visibility rebind.
        OnPropertyChanged(nameof(NoiseTfPhaseViewport));
        OnPropertyChanged(nameof(NoiseTfPhaseViewLabel));
        OnPropertyChanged(nameof(ShowNoiseTfPhaseViewLabel));
    }

    // =====================================================================
    // Noise TF Hướng dẫn nhanh panel — UI status summary bằng MÀU + CHỮ
    // =====================================================================

    /// <summary>Chart tile title (literal Vietnamese, not resx). Kept for XAML binding safety.</summary>
    public string ChartPanelNoiseTfQuickGuideTitle => "HƯỚNG DẪN NHANH";

    /// <summary>
    /// Each quick-guide getter resolves the snapshot anew from the current levels, coherence and
    /// delay state.
    /// </summary>
    public string NoiseTfQuickGuideStatusText => ResolveNoiseTfQuickGuide().StatusText;

    public string NoiseTfQuickGuideHintText => ResolveNoiseTfQuickGuide().HintText;

    public System.Windows.Media.Brush NoiseTfQuickGuideDotBrush =>
        NoiseTfCoherenceStatusPolicy.ParseBrush(ResolveNoiseTfQuickGuide().DotBrushHex);

    public NoiseTfQuickGuideKind NoiseTfQuickGuideKind => ResolveNoiseTfQuickGuide().Kind;

    /// <summary>Quick guide lives in analysis sidebar — not duplicated under Calculation Chart.</summary>
    public bool ShowChartNoiseTfQuickGuidePanel => false;

    private NoiseTfQuickGuidePolicy.Snapshot ResolveNoiseTfQuickGuide()
    {
        var ds = NoiseTfDelayState;
        // Trust is taken from the found, then accepted, then current estimate, an order different
        // from the confidence path, and is Untrusted when none exists.
        var foundGrade = (ds.FoundEstimate
            ?? ds.AcceptedCandidate
            ?? ds.CurrentEstimate)?.Trust ?? NoiseTfDelayTrust.Untrusted;
        return NoiseTfQuickGuidePolicy.Resolve(
            isNoiseTfRunning: IsNoiseTfRunning,
            refLevelDbfs: NoiseTfRefLevelDbfs,
            micLevelDbfs: NoiseTfMicLevelDbfs,
            coherenceMeanGamma2: NoiseTfCoherenceMean,
            hasFound: ds.FoundEstimate is { HasFiniteDelay: true },
            isInserted: ds.IsInserted,
            fineStatus: ds.FineStatus,
            trust: foundGrade,
            preset: SelectedNoiseTfOperatorPreset,
            subBand: _noiseTfSubBandStats,
            hasPhaseDisplayData: HasNoiseTfPhaseDisplayData);
    }

    private void NotifyNoiseTfQuickGuideChanged()
    {
        // Raise these after levels, coherence or delay state change so the sidebar guide stays
        // current.
        OnPropertyChanged(nameof(NoiseTfQuickGuideStatusText));
        OnPropertyChanged(nameof(NoiseTfQuickGuideHintText));
        OnPropertyChanged(nameof(NoiseTfQuickGuideDotBrush));
        OnPropertyChanged(nameof(NoiseTfQuickGuideKind));
        OnPropertyChanged(nameof(ShowChartNoiseTfQuickGuidePanel));
    }

    /// <summary>Operator Noise TF measurement: live RTA client chart (not Sweep / analysis).</summary>
    internal bool IsNoiseTfRtaUnderlayEligible()
        => IsNoiseTfOperatorMode()
           && LiveRtaMonitorRequested
           && (IsMeasuring || IsNoiseTfRunning)
           && !IsOperatorSweepMode();

    /// <summary>
    /// Active is the same as eligible, so both conditions are evaluated identically.
    /// </summary>
    internal bool IsNoiseTfRtaUnderlayActive()
        => IsNoiseTfRtaUnderlayEligible();

    /// <summary>
    /// True when either the sidebar live RTA monitor or the Noise TF underlay needs live RTA data.
    /// </summary>
    internal bool IsLiveRtaChartConsumerActive()
        => IsSidebarLiveRtaMonitorActive() || IsNoiseTfRtaUnderlayActive();
}
