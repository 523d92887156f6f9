/*
 * Holds the app's persisted user settings and rebuilds them after loading. CreateDefault builds a
 * fully populated instance. MergeWithDeserialized starts from that instance and copies each key
 * from the deserialized object only when it passes that key's check: a non-blank string, a
 * non-negative channel index, a value inside a fixed range, or a finite number. Keys that fail
 * their check keep the default. Some keys are migrated by schema version, which is read from the
 * file before the merged SchemaVersion is raised to at least 4, and the ASIO routing dictionary
 * and cable-test calibration list are rebuilt as new objects.
 */
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Models;

/// <summary>
/// Plain settable properties serialized as one object. Validation and version migration live in
/// MergeWithDeserialized, not in the setters, so any value can be assigned directly.
/// </summary>
public sealed class UserAppSettings
{
    /// <summary>Đỉnh từng dải (BandSpl). Mảng rỗng = mặc định trong BandSplStaticEngine.</summary>
    public double[] BandSplSelectedCentersHz { get; set; }
    /// <summary>Tên preset BandSpl để khôi phục giao diện. <see cref="BandSplPresetCatalog.CustomPresetName"/> = tự chọn.</summary>
    public string BandSplPresetName { get; set; }
    /// <summary>Tên chế độ đo BandSpl (<see cref="MineLix.App.BandSplMeasureMode"/> enum name).</summary>
    public string BandSplMeasureModeName { get; set; }

    /// <summary>
    /// All BandSpl values are copied from the file by MergeWithDeserialized.
    /// </summary>
    public bool BandSplPeakHoldEnabled { get; set; } = true;

    /// <summary>
    /// Defaults to 90 dB. Merge takes the file's value as stored.
    /// </summary>
    public double BandSplWarnThresholdDb { get; set; } = 90.0;

    /// <summary>
    /// Defaults to 100 dB, which is 10 dB above the warn threshold. Merge takes the file's value as
    /// stored.
    /// </summary>
    public double BandSplDangerThresholdDb { get; set; } = 100.0;

    /// <summary>
    /// Starts empty. Merge replaces it with a new list that holds a copy of each stored entry, in
    /// the same order.
    /// </summary>
    public List<CableTestModeCalibrationEntry> CableTestCalibrationsByMode { get; set; } = [];

    /// <summary>Legacy scalar: migrate vào CableTestCalibrationsByMode cho PinkNoise.</summary>
    public double? CableTestInterfaceDelayOffsetMs { get; set; }

    /// <summary>Legacy scalar: migrate vào CableTestCalibrationByMode.</summary>
    public int? CableTestCalibrationSampleRate { get; set; }

    /// <summary>Legacy scalar: migrate vào CableTestCalibrationByMode.</summary>
    public string CableTestCalibrationBackend { get; set; }

    /// <summary>Legacy scalar: migrate vào CableTestCalibrationByMode.</summary>
    public string CableTestCalibrationOutputDeviceId { get; set; }

    /// <summary>Legacy scalar: migrate vào CableTestCalibrationByMode.</summary>
    public string CableTestCalibrationInputDeviceId { get; set; }

    /// <summary>Legacy scalar: migrate vào CableTestCalibrationByMode.</summary>
    public DateTime? CableTestCalibrationUtc { get; set; }

    /// <summary>
    /// Cấu hình mặc định cho Settings.json — dùng khi file thiếu khóa (tương đương giá trị trong constructor cũ).
    /// </summary>
    public static UserAppSettings CreateDefault() =>
        new()
        {
            SchemaVersion = 4,
            AudioBackendName = "Wasapi",
            UpdateChannelName = "Stable",
            MicDeviceId = null,
            OutputDeviceId = null,
            SelectedSampleRate = "48000 Hz (Recommended / Smaart default)",
            PreferredSampleRateHz = 48000,
            SelectedBuffer = "Auto",
            SweepReferenceSelectionIndex = 0,
            SweepMicInputChannelIndex = 1,
            SelectedWeighting = "A",
            SelectedTimeWeighting = "Fast",
            SplOffsetDb = 0.0,
            SplReferenceSplInput = "94",
            SplWorkflowCalibrated = false,
            SelectedSignalType = "Pink noise",
            MeasureDurationValue = 10.922666666666666,
            MeasureLevelDbfs = "−12",
            UseHiResSweep = true,
            SweepQualityName = nameof(SweepQuality.Stable512k),
            MonitorLevel = 68.0,
            AveragingCount = "8",
            SelectedSmoothing = "1/3 oct",
            TargetCurvePresetName = nameof(TargetCurvePreset.Flat),
            MeasurementAnalysisModeName = nameof(MeasurementAnalysisMode.StandardRta),
            GalbevelLockedTargetModeName = nameof(GalbevelLockedTargetMode.GalbevelReference),
            GalbevelSpeakerModelPresetName = nameof(GalbevelSpeakerModelPreset.DefaultGalbevel),
            GalbevelLockedCustomTargetFilePath = null,
            VocalTargetProfileName = "Flat",
            MaxBands = "8",
            MaxBoostDb = "+3",
            MaxCutDb = "−4",
            MaxQ = "4",
            PreferCutPeaks = true,
            MicCalibrationFilePath = null,
            CurrentWizardStep = 1,
            IsMeasurementSetupExpanded = false,
            IsEqControlPanelExpanded = true,
            IsWorkspaceDashboardExpanded = false,
            ShowRawMeasuredOverlay = false,
            ShowSolverMeasuredOverlay = false,
            ManualEqShowManualCurve = true,
            ManualEqShowPredicted = true,
            GalbevelLockedShowAdvancedOverlays = false,
            UiPerformanceModeName = nameof(UiPerformanceMode.Standard),
            UiEnableAnimations = true,
            UiEnableShadows = true,
            UiChartFps = 20,
            UiMeterFps = 20,
            UiLazyLoadPanels = true,
            UiForceSoftwareRendering = false,
            AppThemeName = "GalbevelDark",
            AppLanguageName = "vi-VN",
            IsNextStepPanelExpanded = false,
            IsStatusBarExpertMode = false,
            SelectedInspectorTabIndex = 0,
            StartWithLiveMicRta = false,
            LedViewSplOnlyWhenCalibrated = true,
            EnableImpulseAnalysisPanel = false,
            // Beta-1.4.1: 2-Speaker (trái+phải) chạy đơn giản 1 lần qua LEQ fader,
            // không hỏi + không ±5 ms. Tắt ở Assistant Workspace để quay lại 5ms.
            EnableTwoSpeakerAutoAlign = true,
            NoiseTfFindModeName = "Robust",
            NoiseTfFindBandLowHz = 30.0,
            NoiseTfFindBandHighHz = 150.0,
            NoiseTfPhaseDisplayComfortName = "Balanced",
        };

    /// <summary>
    /// Gộp giá trị đã deserialize (đã kiểm tra hợp lệ) vào cấu hình mặc định.
    /// Các khóa vắng trong file giữ giá trị từ <see cref="CreateDefault"/>.
    /// </summary>
    public static UserAppSettings MergeWithDeserialized(UserAppSettings fromFile)
    {
        // Each call builds a new default instance, so no two results share their defaults. A null
        // input returns those defaults unchanged.
        UserAppSettings d = CreateDefault();
        if (fromFile is null)
            return d;

        // Device ids are copied even when null or blank, so the file's value always replaces the
        // default; both defaults are null.
        d.MicDeviceId = fromFile.MicDeviceId;
        d.OutputDeviceId = fromFile.OutputDeviceId;

        // Most string keys follow this pattern: a null, empty or whitespace value keeps the
        // CreateDefault value. The text itself is not checked against known names here.
        if (!string.IsNullOrWhiteSpace(fromFile.AudioBackendName))
            d.AudioBackendName = fromFile.AudioBackendName;

        if (!string.IsNullOrWhiteSpace(fromFile.UpdateChannelName))
            d.UpdateChannelName = fromFile.UpdateChannelName;

        if (!string.IsNullOrWhiteSpace(fromFile.SelectedSampleRate))
            d.SelectedSampleRate = fromFile.SelectedSampleRate;

        // Only the two listed rates are accepted. For example, 96000 or 0 leaves the default of
        // 48000.
        int pSr = fromFile.PreferredSampleRateHz;
        if (pSr is 44100 or 48000)
            d.PreferredSampleRateHz = fromFile.PreferredSampleRateHz;

        if (!string.IsNullOrWhiteSpace(fromFile.SelectedBuffer))
            d.SelectedBuffer = fromFile.SelectedBuffer;

        // sri keeps the raw file value, not the validated one, and the channel fallbacks below
        // test it too. An out-of-range index such as 3 is dropped and also triggers no fallback.
        int sri = fromFile.SweepReferenceSelectionIndex;
        if (sri is >= 0 and <= 2)
            d.SweepReferenceSelectionIndex = fromFile.SweepReferenceSelectionIndex;

        // For nullable indexes, null or negative keeps the default. The default is 1 for
        // SweepMicInputChannelIndex; the Wasapi output index has no default and stays null.
        if (fromFile.SweepMicInputChannelIndex is { } mi && mi >= 0)
            d.SweepMicInputChannelIndex = fromFile.SweepMicInputChannelIndex;

        if (fromFile.WasapiOutputChannelIndex is { } wo && wo >= 0)
            d.WasapiOutputChannelIndex = fromFile.WasapiOutputChannelIndex;

        // When the file has no usable reference output channel, a reference selection of 1 or 2
        // implies channel 1. Example: sri 2 with both Wasapi reference keys absent gives output 1
        // and input 1, sri 1 gives output 1 and input 0, and sri 0 leaves both null.
        if (fromFile.WasapiReferenceOutputChannelIndex is { } wro && wro >= 0)
            d.WasapiReferenceOutputChannelIndex = fromFile.WasapiReferenceOutputChannelIndex;
        else if (sri is 1 or 2)
            d.WasapiReferenceOutputChannelIndex = 1;

        // An explicit non-negative value in the file always wins over the fallback derived from
        // sri.
        if (fromFile.WasapiRefInputChannelIndex is { } wi && wi >= 0)
            d.WasapiRefInputChannelIndex = fromFile.WasapiRefInputChannelIndex;
        else if (sri == 2)
            d.WasapiRefInputChannelIndex = 1;
        else if (sri == 1)
            d.WasapiRefInputChannelIndex = 0;

        // ASIO routing & per-driver snapshots
        if (fromFile.AsioExcitationOutputChannelIndex is { } ao && ao >= 0)
            d.AsioExcitationOutputChannelIndex = fromFile.AsioExcitationOutputChannelIndex;
        // Unlike the Wasapi indexes, the ASIO indexes get no fallback from sri. Null or negative
        // leaves them null, since CreateDefault does not set them.
        if (fromFile.AsioReferenceOutputChannelIndex is { } ar && ar >= 0)
            d.AsioReferenceOutputChannelIndex = fromFile.AsioReferenceOutputChannelIndex;
        if (fromFile.AsioRefInputChannelIndex is { } ari && ari >= 0)
            d.AsioRefInputChannelIndex = fromFile.AsioRefInputChannelIndex;
        if (fromFile.AsioMicInputChannelIndex is { } ami && ami >= 0)
            d.AsioMicInputChannelIndex = fromFile.AsioMicInputChannelIndex;
        if (!string.IsNullOrWhiteSpace(fromFile.AudioRoutingPresetName))
            d.AudioRoutingPresetName = fromFile.AudioRoutingPresetName;
        if (!string.IsNullOrWhiteSpace(fromFile.MeasurementSetupName))
            d.MeasurementSetupName = fromFile.MeasurementSetupName;
        if (!string.IsNullOrWhiteSpace(fromFile.AsioDriverName))
            d.AsioDriverName = fromFile.AsioDriverName;
        // Copied unconditionally, like the other plain booleans in this method, so the file's true
        // or false replaces the default.
        d.ShowUnavailableAsioDrivers = fromFile.ShowUnavailableAsioDrivers;
        // A null or empty dictionary leaves the property null. Otherwise each snapshot is copied
        // into a new object under a case-insensitive comparer, so lookups by driver name ignore
        // case. Two stored names that differ only in case make ToDictionary throw
        // ArgumentException.
        if (fromFile.AsioRoutingByDriverName is { Count: > 0 })
        {
            d.AsioRoutingByDriverName = fromFile.AsioRoutingByDriverName.ToDictionary(
                kv => kv.Key,
                kv => new AsioDriverRoutingSnapshot
                {
                    ExcitationOutputChannelIndex = kv.Value.ExcitationOutputChannelIndex,
                    ReferenceOutputChannelIndex = kv.Value.ReferenceOutputChannelIndex,
                    RefInputChannelIndex = kv.Value.RefInputChannelIndex,
                    MicInputChannelIndex = kv.Value.MicInputChannelIndex,
                },
                StringComparer.OrdinalIgnoreCase);
        }

        // Weighting names are copied as text when non-blank. Defaults are "A" and "Fast".
        if (!string.IsNullOrWhiteSpace(fromFile.SelectedWeighting))
            d.SelectedWeighting = fromFile.SelectedWeighting;

        if (!string.IsNullOrWhiteSpace(fromFile.SelectedTimeWeighting))
            d.SelectedTimeWeighting = fromFile.SelectedTimeWeighting;

        // Any finite offset is accepted, negatives included. NaN or infinity keeps 0.
        if (double.IsFinite(fromFile.SplOffsetDb))
            d.SplOffsetDb = fromFile.SplOffsetDb;

        // Unlike most strings, this key and MeasureLevelDbfs are taken whenever they are non-null,
        // so an empty or blank value replaces the default "94".
        if (fromFile.SplReferenceSplInput is { } sri2)
            d.SplReferenceSplInput = sri2;

        d.SplWorkflowCalibrated = fromFile.SplWorkflowCalibrated;

        if (!string.IsNullOrWhiteSpace(fromFile.SelectedSignalType))
            d.SelectedSignalType = fromFile.SelectedSignalType;

        // Both tests are needed: positive infinity passes the > 0 test but fails IsFinite, and NaN
        // fails both. Zero or a negative value keeps the default duration.
        if (fromFile.MeasureDurationValue > 0 && double.IsFinite(fromFile.MeasureDurationValue))
            d.MeasureDurationValue = fromFile.MeasureDurationValue;

        if (fromFile.MeasureLevelDbfs is { } mlf)
            d.MeasureLevelDbfs = mlf;

        d.UseHiResSweep = fromFile.UseHiResSweep;

        if (!string.IsNullOrWhiteSpace(fromFile.SweepQualityName))
            d.SweepQualityName = fromFile.SweepQualityName;

        // Accepts 0 to 100 inclusive. For example, 150 or NaN keeps the default of 68.
        if (fromFile.MonitorLevel is >= 0 and <= 100 && double.IsFinite(fromFile.MonitorLevel))
            d.MonitorLevel = fromFile.MonitorLevel;

        if (!string.IsNullOrWhiteSpace(fromFile.AveragingCount))
            d.AveragingCount = fromFile.AveragingCount;

        if (!string.IsNullOrWhiteSpace(fromFile.SelectedSmoothing))
            d.SelectedSmoothing = fromFile.SelectedSmoothing;
        // The RTA display keys have no CreateDefault value, so a blank value in the file leaves
        // them null.
        if (!string.IsNullOrWhiteSpace(fromFile.SelectedRtaDisplayResolution))
            d.SelectedRtaDisplayResolution = fromFile.SelectedRtaDisplayResolution;
        if (!string.IsNullOrWhiteSpace(fromFile.SelectedRtaDisplayLevelMode))
            d.SelectedRtaDisplayLevelMode = fromFile.SelectedRtaDisplayLevelMode;
        if (!string.IsNullOrWhiteSpace(fromFile.SelectedRtaDisplayLineMode))
            d.SelectedRtaDisplayLineMode = fromFile.SelectedRtaDisplayLineMode;
        if (!string.IsNullOrWhiteSpace(fromFile.SelectedRtaAnalysisProfile))
            d.SelectedRtaAnalysisProfile = fromFile.SelectedRtaAnalysisProfile;
        if (!string.IsNullOrWhiteSpace(fromFile.SelectedPinkNoiseMode))
            d.SelectedPinkNoiseMode = fromFile.SelectedPinkNoiseMode;
        // Any non-blank stored mode is replaced by "Infinite" rather than copied. A blank or
        // missing mode leaves the property null, because CreateDefault does not set it.
        if (!string.IsNullOrWhiteSpace(fromFile.SelectedPinkRtaCaptureMode))
            d.SelectedPinkRtaCaptureMode = "Infinite";

        if (!string.IsNullOrWhiteSpace(fromFile.TargetCurvePresetName))
            d.TargetCurvePresetName = fromFile.TargetCurvePresetName;

        if (!string.IsNullOrWhiteSpace(fromFile.MeasurementAnalysisModeName))
            d.MeasurementAnalysisModeName = fromFile.MeasurementAnalysisModeName;
        if (!string.IsNullOrWhiteSpace(fromFile.GalbevelLockedTargetModeName))
            d.GalbevelLockedTargetModeName = fromFile.GalbevelLockedTargetModeName;
        // The name is kept only if it parses as a GalbevelSpeakerModelPreset, ignoring case.
        // Otherwise "DefaultGalbevel" stays.
        if (!string.IsNullOrWhiteSpace(fromFile.GalbevelSpeakerModelPresetName)
            && Enum.TryParse<GalbevelSpeakerModelPreset>(fromFile.GalbevelSpeakerModelPresetName, ignoreCase: true, out _))
        {
            d.GalbevelSpeakerModelPresetName = fromFile.GalbevelSpeakerModelPresetName;
        }
        // A blank path keeps null from CreateDefault. The path is not checked for existence here.
        if (!string.IsNullOrWhiteSpace(fromFile.GalbevelLockedCustomTargetFilePath))
            d.GalbevelLockedCustomTargetFilePath = fromFile.GalbevelLockedCustomTargetFilePath;
        if (!string.IsNullOrWhiteSpace(fromFile.VocalTargetProfileName))
            d.VocalTargetProfileName = fromFile.VocalTargetProfileName;
        // Both JSON payloads are kept as raw strings; nothing here parses them.
        if (!string.IsNullOrWhiteSpace(fromFile.MeasurementReadinessJson))
            d.MeasurementReadinessJson = fromFile.MeasurementReadinessJson;
        if (!string.IsNullOrWhiteSpace(fromFile.BetaIoCheckPassJson))
            d.BetaIoCheckPassJson = fromFile.BetaIoCheckPassJson;

        // The EQ limits are stored as display strings such as "+3" and are copied without parsing
        // when non-blank.
        if (!string.IsNullOrWhiteSpace(fromFile.MaxBands))
            d.MaxBands = fromFile.MaxBands;

        if (!string.IsNullOrWhiteSpace(fromFile.MaxBoostDb))
            d.MaxBoostDb = fromFile.MaxBoostDb;

        if (!string.IsNullOrWhiteSpace(fromFile.MaxCutDb))
            d.MaxCutDb = fromFile.MaxCutDb;

        if (!string.IsNullOrWhiteSpace(fromFile.MaxQ))
            d.MaxQ = fromFile.MaxQ;

        d.PreferCutPeaks = fromFile.PreferCutPeaks;

        if (!string.IsNullOrWhiteSpace(fromFile.MicCalibrationFilePath))
            d.MicCalibrationFilePath = fromFile.MicCalibrationFilePath;

        // Wizard steps run from 1 to 5. A stored 0 or 6 keeps step 1.
        int stepRaw = fromFile.CurrentWizardStep;
        if (stepRaw is >= 1 and <= 5)
            d.CurrentWizardStep = fromFile.CurrentWizardStep;

        d.IsMeasurementSetupExpanded = fromFile.IsMeasurementSetupExpanded;

        d.IsEqControlPanelExpanded = fromFile.IsEqControlPanelExpanded;

        d.IsWorkspaceDashboardExpanded = fromFile.IsWorkspaceDashboardExpanded;

        d.ShowRawMeasuredOverlay = fromFile.ShowRawMeasuredOverlay;
        d.ShowSolverMeasuredOverlay = fromFile.ShowSolverMeasuredOverlay;
        d.ShowTargetReferenceCurve = fromFile.ShowTargetReferenceCurve;
        // This tests the file's own SchemaVersion. d.SchemaVersion is already 4 from CreateDefault
        // and is updated only later, so reading it here would treat every file as current.
        // Example: SchemaVersion 1 with ManualEqShowManualCurve false still yields true.
        if (fromFile.SchemaVersion >= 2)
        {
            d.ManualEqShowManualCurve = fromFile.ManualEqShowManualCurve;
            d.ManualEqShowPredicted = fromFile.ManualEqShowPredicted;
        }
        else
        {
            // Pre-v2 schemas didn't expose this toggle — keep the overlay visible so
            // existing sessions don't suddenly lose the manual-curve trace on upgrade.
            d.ManualEqShowManualCurve = true;
            d.ManualEqShowPredicted = true;
        }
        d.GalbevelLockedShowAdvancedOverlays = fromFile.GalbevelLockedShowAdvancedOverlays;

        if (!string.IsNullOrWhiteSpace(fromFile.UiPerformanceModeName))
            d.UiPerformanceModeName = fromFile.UiPerformanceModeName;

        d.UiEnableAnimations = fromFile.UiEnableAnimations;
        d.UiEnableShadows = fromFile.UiEnableShadows;

        // Both frame rates accept 1 to 60. A stored 0 or 120 keeps the CreateDefault value of 20.
        if (fromFile.UiChartFps is > 0 and <= 60)
            d.UiChartFps = fromFile.UiChartFps;

        if (fromFile.UiMeterFps is > 0 and <= 60)
            d.UiMeterFps = fromFile.UiMeterFps;

        d.UiLazyLoadPanels = fromFile.UiLazyLoadPanels;
        d.UiForceSoftwareRendering = fromFile.UiForceSoftwareRendering;

        if (!string.IsNullOrWhiteSpace(fromFile.AppThemeName))
            d.AppThemeName = fromFile.AppThemeName;

        if (!string.IsNullOrWhiteSpace(fromFile.AppLanguageName))
            d.AppLanguageName = fromFile.AppLanguageName;

        d.IsNextStepPanelExpanded = fromFile.IsNextStepPanelExpanded;
        d.IsStatusBarExpertMode = fromFile.IsStatusBarExpertMode;
        // The tab index accepts 0 to 8. A stored -1 or 9 keeps tab 0.
        if (fromFile.SelectedInspectorTabIndex is >= 0 and <= 8)
            d.SelectedInspectorTabIndex = fromFile.SelectedInspectorTabIndex;

        d.StartWithLiveMicRta = fromFile.StartWithLiveMicRta;
        d.EnableImpulseAnalysisPanel = fromFile.EnableImpulseAnalysisPanel;

        // Beta-1.4.1: settings cũ (schema < 4) chưa có khóa này → BẬT mặc định
        // (2-Speaker/Multi-Speaker flow lấy 1-Speaker làm chuẩn, chạy tự động).
        // Schema ≥ 4: giữ đúng lựa chọn user (kể cả OFF để quay về 5ms 2-bước).
        d.EnableTwoSpeakerAutoAlign = fromFile.SchemaVersion < 4
            ? true
            : (fromFile.EnableTwoSpeakerAutoAlign ?? true);

        // The version is raised only after every version-dependent check above has read the file's
        // original value. A file at 2 becomes 4, and one at 5 keeps 5.
        d.SchemaVersion = Math.Max(fromFile.SchemaVersion, 4);

        if (!string.IsNullOrWhiteSpace(fromFile.NoiseTfFindModeName))
            d.NoiseTfFindModeName = fromFile.NoiseTfFindModeName;
        // Each band edge must lie strictly between 10 and 20000 Hz and is checked on its own. A
        // valid low edge is kept even when the high edge falls back to 150 Hz.
        if (fromFile.NoiseTfFindBandLowHz is { } ntfl && ntfl > 10 && ntfl < 20000)
            d.NoiseTfFindBandLowHz = fromFile.NoiseTfFindBandLowHz;
        if (fromFile.NoiseTfFindBandHighHz is { } ntfh && ntfh > 10 && ntfh < 20000)
            d.NoiseTfFindBandHighHz = fromFile.NoiseTfFindBandHighHz;
        if (!string.IsNullOrWhiteSpace(fromFile.NoiseTfPhaseDisplayComfortName))
            d.NoiseTfPhaseDisplayComfortName = fromFile.NoiseTfPhaseDisplayComfortName;
        // Copied unconditionally, so a stored false overrides the default of true.
        d.LedViewSplOnlyWhenCalibrated = fromFile.LedViewSplOnlyWhenCalibrated;

        // Each entry is rebuilt field by field, so the merged settings hold new entry objects. A
        // field not listed in this initializer is not carried over.
        d.CableTestCalibrationsByMode = fromFile.CableTestCalibrationsByMode
            .Select(static e => new CableTestModeCalibrationEntry
            {
                Mode = e.Mode,
                InterfaceDelayOffsetMs = e.InterfaceDelayOffsetMs,
                SampleRate = e.SampleRate,
                Backend = e.Backend,
                OutputDeviceId = e.OutputDeviceId,
                InputDeviceId = e.InputDeviceId,
                SweepDurationSeconds = e.SweepDurationSeconds,
                SweepLevelDbfs = e.SweepLevelDbfs,
                FreqMin = e.FreqMin,
                FreqMax = e.FreqMax,
                AlgorithmVersion = e.AlgorithmVersion,
                CalibratedUtc = e.CalibratedUtc,
            })
            .ToList();

        // The legacy scalar fields are copied as stored, nulls included. This method does not fold
        // them into CableTestCalibrationsByMode.
        d.CableTestInterfaceDelayOffsetMs = fromFile.CableTestInterfaceDelayOffsetMs;
        d.CableTestCalibrationSampleRate = fromFile.CableTestCalibrationSampleRate;
        d.CableTestCalibrationBackend = fromFile.CableTestCalibrationBackend;
        d.CableTestCalibrationOutputDeviceId = fromFile.CableTestCalibrationOutputDeviceId;
        d.CableTestCalibrationInputDeviceId = fromFile.CableTestCalibrationInputDeviceId;
        d.CableTestCalibrationUtc = fromFile.CableTestCalibrationUtc;

        // These are assigned without checks, so a null array, a null name or any stored threshold
        // replaces the default.
        d.BandSplSelectedCentersHz = fromFile.BandSplSelectedCentersHz;
        d.BandSplPresetName = fromFile.BandSplPresetName;
        d.BandSplMeasureModeName = fromFile.BandSplMeasureModeName;
        d.BandSplPeakHoldEnabled = fromFile.BandSplPeakHoldEnabled;
        d.BandSplWarnThresholdDb = fromFile.BandSplWarnThresholdDb;
        d.BandSplDangerThresholdDb = fromFile.BandSplDangerThresholdDb;
        // The monitor list is assigned by reference, so the merged settings and fromFile share one
        // list instance.
        d.MultiSplMonitors = fromFile.MultiSplMonitors;
        d.IoTestCenterRequireBaselineBeforeMeasure = fromFile.IoTestCenterRequireBaselineBeforeMeasure;
        d.LastUserPresetFilePath = fromFile.LastUserPresetFilePath;

        // Canonical mic SPL calibration: gộp từ bộ cấu hình đã lưu hoặc từ legacy shape.
        d.MicCalibration = MicSplCalibrationSettingsHelper.MergeFromLegacy(fromFile).Clone();
        return d;
    }

    /// <summary>
    /// A4 (2026-07-22): canonical mic SPL calibration — null before the first typed
    /// load/migration (<see cref="MergeWithDeserialized"/> always populates it).
    /// </summary>
    public MicSplCalibrationSettings MicCalibration { get; set; }

    /// <summary>
    /// Descriptor multi-mic SPL; giữ để khôi phục giao diện tab SPL sau restart.
    /// KHÔNG tạo WASAPI input/monitor từ đây.
    /// </summary>
    public List<SplMonitorDefinition> MultiSplMonitors { get; set; }

    /// <summary>
    /// CreateDefault sets this to "Wasapi". Merge replaces it with any non-blank stored name.
    /// </summary>
    public string AudioBackendName { get; set; }

    public string UpdateChannelName { get; set; }

    public string MicDeviceId { get; set; }

    public string OutputDeviceId { get; set; }

    public string SelectedSampleRate { get; set; }

    /// <summary>
    /// The initializer matches CreateDefault. Merge accepts only 44100 or 48000.
    /// </summary>
    public int PreferredSampleRateHz { get; set; } = 48000;

    public string SelectedBuffer { get; set; }

    /// <summary>
    /// Merge keeps only 0, 1 or 2. The values 1 and 2 also drive the Wasapi reference-channel
    /// fallbacks.
    /// </summary>
    public int SweepReferenceSelectionIndex { get; set; }

    public int? SweepMicInputChannelIndex { get; set; }

    /// <summary>
    /// CreateDefault does not set these, so they stay null unless the file holds a non-negative
    /// index or, for the two reference channels, the sri fallback applies.
    /// </summary>
    public int? WasapiOutputChannelIndex { get; set; }
    public int? WasapiReferenceOutputChannelIndex { get; set; }
    public int? WasapiRefInputChannelIndex { get; set; }

    public int? AsioExcitationOutputChannelIndex { get; set; }

    public int? AsioReferenceOutputChannelIndex { get; set; }

    public int? AsioRefInputChannelIndex { get; set; }

    public int? AsioMicInputChannelIndex { get; set; }

    public string AudioRoutingPresetName { get; set; }
    /// <summary>
    /// 2026-07-23: tên bộ thiết lập MIC ĐO vừa nạp (tên file .mcal không đuôi), null = chưa ai nạp →
    /// "Audio Setup: Unknown". LƯU Ý: đây KHÔNG phải mic calibration cũ đã bỏ — <see
    /// cref="MicSplCalibrationSettings"/> là model mới hiện tại (bucket/runtime/SPL/paths như mic ID);
    /// đừng dùng giá trị này để ẩn field mic-cal.
    /// </summary>
    public string MeasurementSetupName { get; set; }
    public string AsioDriverName { get; set; }
    public bool ShowUnavailableAsioDrivers { get; set; }

    /// <summary>
    /// Keyed by driver name. After merge the comparer ignores case, but a dictionary assigned
    /// directly keeps whatever comparer it was built with.
    /// </summary>
    public Dictionary<string, AsioDriverRoutingSnapshot> AsioRoutingByDriverName { get; set; }

    public string SelectedWeighting { get; set; }

    public string SelectedTimeWeighting { get; set; }

    /// <summary>
    /// Merge accepts any finite value and otherwise keeps 0.
    /// </summary>
    public double SplOffsetDb { get; set; }

    public string SplReferenceSplInput { get; set; }

    public bool SplWorkflowCalibrated { get; set; }

    public string SelectedSignalType { get; set; }

    /// <summary>
    /// Merge keeps only positive finite values; otherwise the CreateDefault duration stays.
    /// </summary>
    public double MeasureDurationValue { get; set; }

    public string MeasureLevelDbfs { get; set; }

    public bool UseHiResSweep { get; set; }

    public string SweepQualityName { get; set; }

    /// <summary>
    /// Merge keeps values from 0 to 100 inclusive; the default is 68.
    /// </summary>
    public double MonitorLevel { get; set; }

    public string AveragingCount { get; set; }

    public string SelectedSmoothing { get; set; }

    public string SelectedRtaDisplayResolution { get; set; }

    public string SelectedRtaDisplayLevelMode { get; set; }

    public string SelectedRtaDisplayLineMode { get; set; }

    public string SelectedRtaAnalysisProfile { get; set; }

    public string SelectedPinkNoiseMode { get; set; }

    /// <summary>Always "Infinite" after merge; field retained.</summary>
    public string SelectedPinkRtaCaptureMode { get; set; }

    public string TargetCurvePresetName { get; set; }

    public string MeasurementAnalysisModeName { get; set; }


    /// <summary>Galbevel Locked Target: string of GalbevelLockedTargetMode enum: "GalbevelReference" or "CustomManual".</summary>
    public string GalbevelLockedTargetModeName { get; set; }

    /// <summary>Galbevel Speaker Model: "DefaultGalbevel", "Bass", "Balanced", or "Rich". Default is "DefaultGalbevel" (canonical Bass). Triggers a rebuild of cached Galbevel reference when changed.</summary>
    public string GalbevelSpeakerModelPresetName { get; set; }

    /// <summary>Galbevel Locked Custom Target: path to user's imported Custom VEQ V2 Galbevel target JSON in %APPDATA%\GalbevelAEA.</summary>
    public string GalbevelLockedCustomTargetFilePath { get; set; }

    public string VocalTargetProfileName { get; set; }

    /// <summary>User-confirmed prerequisite panel states (JSON array), restored after restart.</summary>
    public string MeasurementReadinessJson { get; set; }

    /// <summary>Persisted I/O checkbox state (JSON array; items may be null until user checks a line).</summary>
    public string BetaIoCheckPassJson { get; set; }

    public string MaxBands { get; set; }

    public string MaxBoostDb { get; set; }

    public string MaxCutDb { get; set; }

    public string MaxQ { get; set; }

    public bool PreferCutPeaks { get; set; }

    public string MicCalibrationFilePath { get; set; }

    /// <summary>
    /// Merge accepts steps 1 to 5; CreateDefault starts at step 1.
    /// </summary>
    public int CurrentWizardStep { get; set; }

    public bool IsMeasurementSetupExpanded { get; set; }

    public bool IsEqControlPanelExpanded { get; set; }

    public bool IsWorkspaceDashboardExpanded { get; set; }

    public bool ShowRawMeasuredOverlay { get; set; }

    public bool ShowSolverMeasuredOverlay { get; set; }

    public bool ManualEqShowManualCurve { get; set; } = true;

    public bool ManualEqShowPredicted { get; set; } = true;

    public bool ShowTargetReferenceCurve { get; set; }

    public bool GalbevelLockedShowAdvancedOverlays { get; set; }

    public string UiPerformanceModeName { get; set; }

    public bool UiEnableAnimations { get; set; } = true;
    public bool UiEnableShadows { get; set; } = true;
    /// <summary>
    /// Merge keeps values from 1 to 60 for both frame rates.
    /// </summary>
    public int UiChartFps { get; set; } = 20;
    /// <summary>
    /// The initializer gives 24, while CreateDefault sets 20, so an instance made with new()
    /// outside CreateDefault starts at 24.
    /// </summary>
    public int UiMeterFps { get; set; } = 24;
    public bool UiLazyLoadPanels { get; set; }

    // Standalone I/O Test Center hygiene options
    public bool IoTestCenterRequireBaselineBeforeMeasure { get; set; }

    public bool UiForceSoftwareRendering { get; set; }

    public string AppLanguageName { get; set; }

    public string AppThemeName { get; set; }
    public bool IsNextStepPanelExpanded { get; set; }
    public bool IsStatusBarExpertMode { get; set; }
    /// <summary>
    /// Merge keeps tab indexes from 0 to 8.
    /// </summary>
    public int SelectedInspectorTabIndex { get; set; }

    public bool StartWithLiveMicRta { get; set; }

    public bool LedViewSplOnlyWhenCalibrated { get; set; } = true;

    public bool EnableImpulseAnalysisPanel { get; set; } = false;

    /// <summary>
    /// Beta-1.4.1: chạy 2-Speaker (trái + phải) đơn giản 1 lần qua LEQ fader, không hỏi + không ±5 ms.
    /// Default <c>null</c> = "user chưa quyết" → migration áp default theo bản (1.4.1 và legacy &lt; 4: bật).
    /// KHÔNG bật default ở property initializer — null cần thiết để migration phân biệt legacy schema (cũng default null khi parse) vs schema mới có quyết định user.
    /// </summary>
    public bool? EnableTwoSpeakerAutoAlign { get; set; } = null;

    public string NoiseTfFindModeName { get; set; }
    /// <summary>
    /// Null means no stored band edge. CreateDefault fills in 30 Hz and 150 Hz.
    /// </summary>
    public double? NoiseTfFindBandLowHz { get; set; }
    public double? NoiseTfFindBandHighHz { get; set; }

    public string NoiseTfPhaseDisplayComfortName { get; set; }
    /// <summary>
    /// Merge sets this to the larger of the file's value and 4.
    /// </summary>
    public int SchemaVersion { get; set; } = 4;

    public string LastUserPresetFilePath { get; set; }
}
