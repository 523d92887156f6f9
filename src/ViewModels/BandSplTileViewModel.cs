/*
 * Turns one band's SPL reading into the texts a tile shows: value, unit, peak line, status, detail
 * lines and a mode badge. ApplyReading stores the reading, calibration flag and mode, then builds
 * a key from the level rounded to one decimal, whether the calibrated scale applies, the level
 * kind and the mode. When that key matches the previous one, only the peak line is refreshed.
 * RefreshLocalized and ClearPeakDisplay empty the key so the next ApplyReading rebuilds every
 * text.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;
using MineLix.Services.Spl;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    /// <summary>帯域ごとの SPL タイル表示用。</summary>
    public sealed partial class BandSplTileViewModel : ObservableObject
    {
        /// <summary>
        /// Kept so RefreshLocalized can replay the last reading with texts in the new language.
        /// </summary>
        private BandSplTileReading _lastReading;
        private bool _lastCalibrated;

        [ObservableProperty]
        private BandSplLevelKind _levelKind;

        /// <summary>
        /// Key of the last fully rendered reading; empty forces a full rebuild on the next
        /// ApplyReading.
        /// </summary>
        private string _lastPrimaryKey = string.Empty;
        private BandSplMeasureMode _lastMode = BandSplMeasureMode.SplFast;

        [ObservableProperty]
        private string _bandName = "—";

        [ObservableProperty]
        private string _primaryValueText = "—";

        [ObservableProperty]
        private string _unitText = string.Empty;

        [ObservableProperty]
        private string _peakLineText = string.Empty;

        [ObservableProperty]
        private string _statusText = string.Empty;

        [ObservableProperty]
        private string _detailFrequencyText = string.Empty;

        [ObservableProperty]
        private string _detailCurrentText = string.Empty;

        [ObservableProperty]
        private string _detailPeakText = string.Empty;

        [ObservableProperty]
        private string _detailStatusText = string.Empty;

        [ObservableProperty]
        private string _detailUpdateText = string.Empty;

        [ObservableProperty]
        private string _modeBadgeText = string.Empty;

        /// <summary>帯域中心周波数（Hz）。</summary>
        public double CenterHz { get; }

        public BandSplTileViewModel(double centerHz)
        {
            CenterHz = centerHz;
        }

        /// <summary>言語切替時の文言再生成。</summary>
        public void RefreshLocalized(BandSplMeasureMode mode)
        {
            // With the key cleared, ApplyReading cannot take the peak-only path, so every text
            // from Loc is fetched again.
            _lastPrimaryKey = string.Empty;
            ApplyReading(_lastReading, _lastCalibrated, mode);
        }

        public void ApplyReading(
            BandSplTileReading reading,
            bool calibrated,
            BandSplMeasureMode mode)
        {
            _lastReading = reading;
            _lastCalibrated = calibrated;
            _lastMode = mode;
            BandName = reading.DisplayName;
            // The badge is set on every call, before the key check, so it stays current even when
            // the rest is skipped.
            ModeBadgeText = Loc.T(BandSplMeasureModePolicy.LocalizationKey(mode));

            var lvl = reading.LevelSplDb;
            var peak = reading.PeakSplDb;
            var requiresCal = BandSplMeasureModePolicy.RequiresMicCalibration(mode);
            // The calibrated scale applies when the mic is calibrated or the mode does not need
            // calibration.
            var showCalibratedScale = calibrated || !requiresCal;
            // Any non-finite level shares the key "nan"; 72.34 and 72.26 both give "72.3", so such
            // small changes skip the full rebuild.
            var lvlKey = double.IsFinite(lvl) ? lvl.ToString("0.0") : "nan";
            var primaryKey = $"{lvlKey}|{showCalibratedScale}|{reading.LevelKind}|{mode}";

            // Same rounded level, scale, kind and mode: only the peak may differ, so the peak line
            // is set only when its text changed; detail texts, including DetailPeakText, are left
            // as they were.
            if (primaryKey == _lastPrimaryKey)
            {
                var peakKeyOnly = double.IsFinite(peak) ? peak.ToString("0.0") : "—";
                var exposureOnly = BandSplMeasureModePolicy.IsExposure(mode);
                var peakLineOnly = exposureOnly
                    ? string.Empty
                    : string.Format(Loc.T("BandSpl_PeakLine"), peakKeyOnly);
                if (!string.Equals(PeakLineText, peakLineOnly, StringComparison.Ordinal))
                {
                    PeakLineText = peakLineOnly;
                }

                return;
            }

            _lastPrimaryKey = primaryKey;

            // A mode that needs calibration without it shows the raw level with the uncalibrated
            // dBFS unit, or the not-calibrated message when the level is not finite.
            if (requiresCal && !calibrated)
            {
                UnitText = Loc.T("BandSpl_UnitDbFsUncalibrated");
                PrimaryValueText = double.IsFinite(lvl)
                    ? lvl.ToString("0.0")
                    : Loc.T("BandSpl_NotCalibrated");
            }
            else if (!double.IsFinite(lvl))
            {
                PrimaryValueText = Loc.T("BandSpl_NoSignal");
                UnitText = Loc.T(BandSplMeasureModePolicy.UnitSuffixKey(mode));
            }
            else
            {
                PrimaryValueText = lvl.ToString("0.0");
                UnitText = Loc.T(BandSplMeasureModePolicy.UnitSuffixKey(mode));
            }

            // Exposure modes show no peak line.
            PeakLineText = BandSplMeasureModePolicy.IsExposure(mode)
                ? string.Empty
                : string.Format(Loc.T("BandSpl_PeakLine"), double.IsFinite(peak) ? peak.ToString("0.0") : "—");
            LevelKind = reading.LevelKind;
            // Any level kind other than the four listed falls back to the no-signal text.
            StatusText = reading.LevelKind switch
            {
                BandSplLevelKind.Normal => Loc.T("BandSpl_StatusNormal"),
                BandSplLevelKind.High => Loc.T("BandSpl_StatusHigh"),
                BandSplLevelKind.Warn => Loc.T("BandSpl_StatusWarn"),
                BandSplLevelKind.NotCalibrated => Loc.T("BandSpl_NotCalibrated"),
                _ => Loc.T("BandSpl_NoSignal"),
            };

            // The detail lines reuse the values set above, so they must come after them.
            DetailFrequencyText = string.Format(Loc.T("BandSpl_DetailFrequency"), BandName);
            DetailCurrentText = string.Format(Loc.T("BandSpl_DetailCurrent"), PrimaryValueText, UnitText);
            DetailPeakText = PeakLineText;
            DetailStatusText = string.Format(Loc.T("BandSpl_DetailStatus"), StatusText);
            DetailUpdateText = Loc.T("BandSpl_DetailUpdateLive");
        }

        /// <summary>ピーク表示を初期化する（計算状態には触れない）。</summary>
        public void ClearPeakDisplay()
        {
            // Resets only display texts; the emptied key makes the next ApplyReading rebuild
            // everything.
            PeakLineText = string.Format(Loc.T("BandSpl_PeakLine"), "—");
            DetailPeakText = PeakLineText;
            _lastPrimaryKey = string.Empty;
        }
    }
}
