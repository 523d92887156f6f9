/*
 * Completes each live RTA worker tick by finding the peak and average of an FFT frame, logging
 * them, publishing the frame and asking for a coalesced meter UI update, then timing the whole
 * pass. It also exposes the settings and phase-match panel texts as getters that look up the
 * current language each time they are read. When the language changes, it re-raises change
 * notifications for those texts and tells each panel to refresh. The saved language is applied
 * once at start-up without writing the settings back. It also holds the commands that check and
 * apply a manual FIR region and start the lab FIR workflow for that region.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using MineLix.Services.Verification;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Runs one pass over fftDb, with fftFreqHz giving each bin's frequency by the same index. The
    /// peak and average only feed the throttled log; the frame goes to the display and the meter
    /// values go to a coalesced UI request. The method returns true on every path.
    /// </summary>
    private bool TryCompleteLiveRtaSlimWorkerTick(
        double[] fftFreqHz,
        double[] fftDb,
        double sampleRateHz,
        int fftSize,
        string? splLine,
        LiveMeterSnapshot meterSnap,
        double splOffsetDb)
    {
        var profileTick = Stopwatch.StartNew();
        // A zero or negative sample rate falls back to 24000 Hz; otherwise Nyquist is half the
        // rate, so 48000 Hz gives 24000 Hz.
        var nyquist = sampleRateHz > 0 ? sampleRateHz * 0.5 : 24000.0;

        // The peak starts at negative infinity so that the first finite bin replaces it; if no bin
        // is finite, peakHz stays NaN.
        double peakDb = double.NegativeInfinity;
        double peakHz = double.NaN;
        double avgDb = 0;
        int finiteCount = 0;
        for (int i = 0; i < fftDb.Length; i++)
        {
            // Skipping NaN and infinite bins keeps them out of both the sum and the peak search.
            if (!double.IsFinite(fftDb[i])) continue;
            avgDb += fftDb[i];
            finiteCount++;
            // The comparison is strict, so when two bins tie, the first one keeps the peak.
            if (fftDb[i] > peakDb)
            {
                peakDb = fftDb[i];
                // If the frequency array is shorter than the dB array, the peak still counts but
                // its frequency is NaN.
                peakHz = i < fftFreqHz.Length ? fftFreqHz[i] : double.NaN;
            }
        }

        // This is the mean of the dB values themselves, not of power: bins at -10 and -30 dB
        // average to -20 dB. With no finite bins the result is negative infinity.
        double avgSpectrumDb = finiteCount > 0 ? avgDb / finiteCount : double.NegativeInfinity;
        // Only a finite peak strictly above -60 dB counts as signal; a peak of exactly -60 dB does
        // not.
        bool peakSignalAvailable = double.IsFinite(peakDb) && peakDb > -60.0;
        RtaLiveDiagnostics.LogFftThrottled(
            fftSize,
            fftSize,
            fftDb.Length,
            peakHz,
            peakDb,
            avgSpectrumDb,
            fftDb.Length,
            peakSignalAvailable);

        // TryPublishLiveRtaFftFrame also hands the frame to the band SPL dashboard, once; a second
        // hand-over would count the frame's time twice in the dashboard's Leq and dose.
        TryPublishLiveRtaFftFrame(fftFreqHz, fftDb, sampleRateHz, fftSize, nyquist);
        // The meter request is made after the frame is published and inside the timed span.
        RequestCoalescedLiveRtaMeterUiUpdate(splLine, meterSnap, splOffsetDb);
        // Stopped after publishing, so the recorded time covers the scan, the publish and the
        // meter request.
        profileTick.Stop();
        // The elapsed milliseconds are recorded under the RtaFft module for the performance
        // monitor.
        PerformanceModuleProfiler.Record(PerformanceMonitorModule.RtaFft, profileTick.Elapsed.TotalMilliseconds);
        LiveRtaWorkerDiagnostics.LogSlimThrottled(profileTick.Elapsed.TotalMilliseconds);
        // The counter is incremented atomically, so updates made while other threads use it are
        // not lost.
        Interlocked.Increment(ref _rtaSuccessTicks);
        return true;
    }

    /// <summary>
    /// Every getter calls Loc.T on each read, so nothing is cached; bound views only see
    /// new-language text when NotifySettingsLocalizedProperties raises the change for that name.
    /// </summary>
    public string SettingsWindowTitle => Loc.T("Settings_Title");
    public string SettingsSessionTitle => Loc.T("Settings_SessionTitle");
    public string SettingsIntroText => Loc.T("Settings_Intro");
    public string SettingsAppearanceTitle => Loc.T("Settings_Appearance");
    public string SettingsAppearanceDescription => Loc.T("Settings_AppearanceDesc");
    public string SettingsThemeDarkLabel => Loc.T("Settings_ThemeDark");
    public string SettingsThemeLightLabel => Loc.T("Settings_ThemeLight");
    public string SettingsThemeFollowWindowsLabel => Loc.T("Settings_ThemeFollowWindows");
    public string SettingsLanguageTitle => Loc.T("Settings_Language");
    public string SettingsLanguageDescription => Loc.T("Settings_LanguageDesc");
    public string SettingsLangVietnameseLabel => Loc.T("Settings_LangVietnamese");
    public string SettingsLangEnglishLabel => Loc.T("Settings_LangEnglish");
    public string SettingsLangFollowWindowsLabel => Loc.T("Settings_LangFollowWindows");
    public string SettingsUiPerformanceTitle => Loc.T("Settings_UiPerformance");
    public string SettingsUiPerformanceDescription => Loc.T("Settings_UiPerformanceDesc");
    public string SettingsStandardLabel => Loc.T("Settings_Standard");
    public string SettingsLiteLabel => Loc.T("Settings_Lite");
    public string SettingsSoftwareRenderNote => Loc.T("Settings_SoftwareRenderNote");
    public string SettingsResetLabel => Loc.T("Settings_Reset");
    public string SettingsResetDescription => Loc.T("Settings_ResetDesc");
    public string SettingsCloseLabel => Loc.T("Settings_Close");
    public string SettingsLiveRtaTitle => Loc.T("Settings_LiveRtaTitle");
    public string SettingsLiveRtaDescription => Loc.T("Settings_LiveRtaDesc");
    public string SettingsStartWithLiveMicRtaLabel => Loc.T("Settings_StartWithLiveMicRta");
    public string SettingsLedSplOnlyWhenCalibratedLabel => Loc.T("Settings_LedSplOnlyWhenCalibrated");

    public string SubAlignPanelTitle => Loc.T("PhaseMatch_SectionTitle");
    public string SubAlignButtonFullLabel => Loc.T("PhaseMatch_ButtonFull");
    public string SubAlignButtonSubLabel => Loc.T("PhaseMatch_ButtonSub");
    public string SubAlignPreviewVirtualDelayLabel => Loc.T("Common_PreviewVirtualDelay");
    public string SubAlignClearLabel => Loc.T("Common_RefreshMeasure");
    public string SubAlignTooltipFull => Loc.T("PhaseMatch_TooltipFull");
    public string SubAlignTooltipSub => Loc.T("PhaseMatch_TooltipSub");
    public string SubAlignTooltipPreview => Loc.T("PhaseMatch_TooltipPreview");
    public string SubAlignTooltipRefresh => Loc.T("PhaseMatch_TooltipRefresh");

    public string PhaseMatchOverlayTitle => Loc.T("PhaseMatch_OverlayTitle");
    /// <summary>
    /// Three overlay titles come from PhaseMatchOverlayPresentationHelper instead of Loc.T, but
    /// they are still re-notified on a language change.
    /// </summary>
    public string PhaseMatchOverlayBestOptionTitle =>
        MineLix.Services.Ui.PhaseMatchOverlayPresentationHelper.BestOptionTitle;
    public string PhaseMatchOverlayAlternativeTitle =>
        MineLix.Services.Ui.PhaseMatchOverlayPresentationHelper.AlternativeOptionTitle;
    public string PhaseMatchOverlayExpectedImprovementTitle => Loc.T("PhaseMatch_ExpectedImprovement");
    /// <summary>
    /// This uses the same resource key as SubAlignPreviewVirtualDelayLabel, so both show the same
    /// text.
    /// </summary>
    public string PhaseMatchOverlayPreviewButtonText => Loc.T("Common_PreviewVirtualDelay");
    public string PhaseMatchOverlayCopyButtonText => Loc.T("Common_CopyDspValues");
    public string PhaseMatchOverlayDragTooltip =>
        MineLix.Services.Ui.PhaseMatchOverlayPresentationHelper.HeaderDragTooltip;
    public string PhaseMatchOverlayAdvancedTooltip => Loc.T("PhaseMatch_AdvancedSettingsTooltip");

    /// <summary>
    /// Shows the chosen language next to the one actually in effect, so choosing FollowWindows on
    /// an English system shows both values.
    /// </summary>
    public string AppLanguageStatusLine => Loc.T(
        "Settings_LangStatus",
        LocalizationManager.FormatLanguageDisplay(SelectedAppLanguage),
        LocalizationManager.FormatLanguageDisplay(ResolveEffectiveAppLanguage()));

    /// <summary>
    /// Shows the selected theme next to the effective theme reported by GalbevelThemeManager.
    /// </summary>
    public string AppThemeStatusLine => Loc.T(
        "Settings_ThemeStatus",
        GalbevelThemeManager.FormatThemeDisplay(SelectedAppTheme),
        GalbevelThemeManager.FormatThemeDisplay(GalbevelThemeManager.EffectiveTheme));

    /// <summary>
    /// Call this with the loaded settings; a null settings object is passed on to ParseLanguageName
    /// as a null name. The flag is raised around the assignment so that checks against
    /// _applyingUserAppSettings, such as the one in ApplyAppLanguage, skip persisting while the
    /// loaded value is written back. The finally block clears the flag even if the setter throws.
    /// </summary>
    internal void InitializeAppLanguageFromSettings(UserAppSettings? settings)
    {
        var saved = LocalizationManager.ParseLanguageName(settings?.AppLanguageName);
        _applyingUserAppSettings = true;
        try
        {
            SelectedAppLanguage = saved;
        }
        finally
        {
            _applyingUserAppSettings = false;
        }

        // Applies the language explicitly with persist false, so the saved choice takes effect
        // without scheduling a settings write.
        ApplyAppLanguage(saved, persist: false);
        // Unsubscribing first means calling this again still leaves only one handler, so each
        // language change triggers one refresh.
        LocalizationManager.LanguageChanged -= OnAppLanguageChanged;
        LocalizationManager.LanguageChanged += OnAppLanguageChanged;
    }

    private void OnAppLanguageChanged(object? sender, EventArgs e)
    {
        RefreshLocalizedUi();
    }

    /// <summary>
    /// Persisting happens only when the caller asks for it and neither _suppressAppSettingsPersist
    /// nor _applyingUserAppSettings is set.
    /// </summary>
    private void ApplyAppLanguage(AppLanguageKind language, bool persist)
    {
        LocalizationManager.Apply(language);
        if (persist && !_suppressAppSettingsPersist && !_applyingUserAppSettings)
            SchedulePersistUserAppSettings();
    }

    /// <summary>
    /// Reads LocalizationManager's static state, not SelectedAppLanguage. FollowWindows becomes
    /// English when IsEnglishEffective is true and Vietnamese otherwise.
    /// </summary>
    private static AppLanguageKind ResolveEffectiveAppLanguage()
    {
        if (LocalizationManager.SelectedLanguage != AppLanguageKind.FollowWindows)
            return LocalizationManager.SelectedLanguage;

        return LocalizationManager.IsEnglishEffective
            ? AppLanguageKind.English
            : AppLanguageKind.Vietnamese;
    }

    /// <summary>
    /// Every localized area must be reached from here; a new localized property needs a
    /// notification in one of these calls or it keeps its old-language text.
    /// </summary>
    private void RefreshLocalizedUi()
    {
        NotifySettingsLocalizedProperties();
        NotifyPhaseMatchLocalizedProperties();
        RefreshSubAlignUi();
        RefreshLiveRtaLocalizedUi();
        RefreshBandSplLocalizedUi();
        RefreshMultiSplLocalizedUi();
        RefreshMicCalLocalizedUi();
        RefreshOperatorSidebarLocalizedUi();
        RefreshSmaartCompareLocalizedUi();
        RefreshRtaChartDisplaySelectors();
        RefreshRtaChartTemporalSpeedOptions();
        RefreshFullSubAlignLocalizedUi();
    }

    /// <summary>
    /// AppLanguageStatusLine and AppThemeStatusLine are included, so both status lines recompute
    /// after a language change.
    /// </summary>
    private void NotifySettingsLocalizedProperties()
    {
        OnPropertyChanged(nameof(SettingsWindowTitle));
        OnPropertyChanged(nameof(SettingsSessionTitle));
        OnPropertyChanged(nameof(SettingsIntroText));
        OnPropertyChanged(nameof(SettingsAppearanceTitle));
        OnPropertyChanged(nameof(SettingsAppearanceDescription));
        OnPropertyChanged(nameof(SettingsThemeDarkLabel));
        OnPropertyChanged(nameof(SettingsThemeLightLabel));
        OnPropertyChanged(nameof(SettingsThemeFollowWindowsLabel));
        OnPropertyChanged(nameof(SettingsLanguageTitle));
        OnPropertyChanged(nameof(SettingsLanguageDescription));
        OnPropertyChanged(nameof(SettingsLangVietnameseLabel));
        OnPropertyChanged(nameof(SettingsLangEnglishLabel));
        OnPropertyChanged(nameof(SettingsLangFollowWindowsLabel));
        OnPropertyChanged(nameof(AppLanguageStatusLine));
        OnPropertyChanged(nameof(AppThemeStatusLine));
        OnPropertyChanged(nameof(SettingsUiPerformanceTitle));
        OnPropertyChanged(nameof(SettingsUiPerformanceDescription));
        OnPropertyChanged(nameof(SettingsStandardLabel));
        OnPropertyChanged(nameof(SettingsLiteLabel));
        OnPropertyChanged(nameof(SettingsSoftwareRenderNote));
        OnPropertyChanged(nameof(SettingsResetLabel));
        OnPropertyChanged(nameof(SettingsResetDescription));
        OnPropertyChanged(nameof(SettingsCloseLabel));
        OnPropertyChanged(nameof(SettingsLiveRtaTitle));
        OnPropertyChanged(nameof(SettingsLiveRtaDescription));
        OnPropertyChanged(nameof(SettingsStartWithLiveMicRtaLabel));
        OnPropertyChanged(nameof(SettingsLedSplOnlyWhenCalibratedLabel));
    }

    /// <summary>
    /// Also re-notifies PhaseMatchAutoBandLine, PhaseMatchWorkflowStatus and the two step statuses,
    /// then the overlay as a whole.
    /// </summary>
    private void NotifyPhaseMatchLocalizedProperties()
    {
        OnPropertyChanged(nameof(SubAlignPanelTitle));
        OnPropertyChanged(nameof(SubAlignButtonFullLabel));
        OnPropertyChanged(nameof(SubAlignButtonSubLabel));
        OnPropertyChanged(nameof(SubAlignPreviewVirtualDelayLabel));
        OnPropertyChanged(nameof(SubAlignClearLabel));
        OnPropertyChanged(nameof(SubAlignTooltipFull));
        OnPropertyChanged(nameof(SubAlignTooltipSub));
        OnPropertyChanged(nameof(SubAlignTooltipPreview));
        OnPropertyChanged(nameof(SubAlignTooltipRefresh));
        OnPropertyChanged(nameof(PhaseMatchAutoBandLine));
        OnPropertyChanged(nameof(PhaseMatchWorkflowStatus));
        OnPropertyChanged(nameof(SubAlignStep1Status));
        OnPropertyChanged(nameof(SubAlignStep2Status));
        OnPropertyChanged(nameof(PhaseMatchOverlayTitle));
        OnPropertyChanged(nameof(PhaseMatchOverlayBestOptionTitle));
        OnPropertyChanged(nameof(PhaseMatchOverlayAlternativeTitle));
        OnPropertyChanged(nameof(PhaseMatchOverlayExpectedImprovementTitle));
        OnPropertyChanged(nameof(PhaseMatchOverlayPreviewButtonText));
        OnPropertyChanged(nameof(PhaseMatchOverlayCopyButtonText));
        OnPropertyChanged(nameof(PhaseMatchOverlayDragTooltip));
        OnPropertyChanged(nameof(PhaseMatchOverlayAdvancedTooltip));
        NotifyPhaseMatchOverlayChanged();
    }

    /// <summary>
    /// Each command only assigns SelectedAppLanguage; none of them calls ApplyAppLanguage directly.
    /// </summary>
    [RelayCommand]
    private void SetAppLanguageVietnamese() => SelectedAppLanguage = AppLanguageKind.Vietnamese;

    [RelayCommand]
    private void SetAppLanguageEnglish() => SelectedAppLanguage = AppLanguageKind.English;

    [RelayCommand]
    private void SetAppLanguageFollowWindows() => SelectedAppLanguage = AppLanguageKind.FollowWindows;

    internal bool DalvevoLabAllowAdvanced1024Taps => _dalvevoLabAllowAdvanced1024Taps;

    /// <summary>Technician Mode only.</summary>
    public bool ShowOperatorLabFirRegionInputs => IsTechnicianMode;

    /// <summary>
    /// The manual panel's visibility follows the inputs flag, so it also depends on
    /// IsTechnicianMode.
    /// </summary>
    public bool ShowManualLabFirRegionPanel => ShowOperatorLabFirRegionInputs;

    /// <summary>
    /// This button text and its tooltip are fixed English strings, not Loc.T lookups, so they do
    /// not change with the app language.
    /// </summary>
    public string ManualRegionFirForDalvevoButtonText =>
        "Manual Region FIR for DALVEVO Lab";

    public string ManualRegionFirForDalvevoTooltip =>
        "Use your selected FIR region (no auto picker) → Fine Phase → Auto FIR → Lab .fir export. Official stays locked.";

    /// <summary>
    /// Builds a new gate snapshot on every read; nothing in this code raises a change for this
    /// property.
    /// </summary>
    public bool CanManualRegionFirForDalvevo =>
        BuildSmartAutoLabFirGateSnapshot().CanRun;

    [RelayCommand]
    private async Task ManualRegionFirForDalvevoAsync()
    {
        SmartAutoLabFirDiagnosticHelper.LogClick();
        SmartAutoLabFirDiagnosticHelper.LogStep("Manual region workflow click");
        var gate = BuildSmartAutoLabFirGateSnapshot();
        SmartAutoLabFirDiagnosticHelper.LogGate(gate);
        if (!gate.CanRun)
        {
            ReportSmartAutoLabFirBlocked(gate.BlockReason ?? "Auto Lab FIR blocked: DSP path not LabPass.", null);
            return;
        }

        await RunManualRegionLabFirForDalvevoAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void ApplyManualFirRegion()
    {
        if (!ManualLabFirRegionValidator.TryParseBounds(
                ManualFirRegionLowHzInput,
                ManualFirRegionHighHzInput,
                out var bounds,
                out var parseError))
        {
            StatusMessage = parseError;
            PushToast(parseError);
            return;
        }

        // Parsing only checks the text; whether the region is accepted, accepted with a warning,
        // or rejected is decided by ValidateManualLabRegion.
        var regionVal = ValidateManualLabRegion(bounds);
        if (!regionVal.Accepted)
        {
            StatusMessage = regionVal.BlockReason;
            PushToast(regionVal.BlockReason!);
            SmartAutoLabFirDiagnosticHelper.LogStep("Manual region rejected: " + regionVal.BlockReason);
            return;
        }

        ApplyManualLabRegionBounds(bounds, regionVal.WarningMessage);
        // Replaced on every accepted apply, so it always holds the warning for the region applied
        // last.
        _pendingManualLabRegionWarning = regionVal.WarningMessage;

        // The ":0" format rounds to whole hertz: bounds of 80.4 and 500 show as "Manual FIR region
        // 80–500 Hz applied.".
        var msg = regionVal.AcceptedWithWarning
            ? regionVal.WarningMessage!
            : $"Manual FIR region {bounds.LowHz:0}–{bounds.HighHz:0} Hz applied.";
        StatusMessage = msg;
        PushToast(msg);
        SmartAutoLabFirDiagnosticHelper.LogStep($"Manual region applied {bounds.LowHz:0}-{bounds.HighHz:0} Hz");
    }

    /// <summary>
    /// Does no gate check itself; ManualRegionFirForDalvevoAsync checks the gate before it calls
    /// this.
    /// </summary>
    internal async Task RunManualRegionLabFirForDalvevoAsync()
    {
        await RunSelectedRegionOneClickFirAsync().ConfigureAwait(true);
    }
}
