/*
 * Wraps the parser with user-facing errors and rates how complete a loaded calibration is. TryLoad
 * rejects an empty path itself and otherwise relays the parser's message, using a generic message
 * if that one is blank. A profile it returns can be classified by point count and then applied to
 * a measured spectrum through the shared correction routine.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Measurement
{
    public sealed class MicCalibrationService
    {
        /// <summary>
        /// Fewer points than this still load but are reported as limited: 9 points gives
        /// LoadedLimited, while 10 or more gives Loaded.
        /// </summary>
        public const int RecommendedCalibrationPointCount = 10;

        /// <summary>Sau khi parse xong — sample count thấp để nhắc UI.</summary>
        public static MicCalibrationState ClassifyLoadedProfile(MicCalibrationProfile profile)
        {
            if (profile.Points.Count < RecommendedCalibrationPointCount)
                return MicCalibrationState.LoadedLimited;
            return MicCalibrationState.Loaded;
        }

        public bool TryLoad(string? path,
                            out MicCalibrationProfile? profile,
                            out string? friendlyError)
        {
            profile = null;
            friendlyError = null;

            // A null or blank path is handled here, so the parser is only reached with a non-null
            // string.
            if (string.IsNullOrWhiteSpace(path))
            {
                friendlyError = "Chưa chọn file calibration.";
                return false;
            }

            if (!MicCalibrationParser.TryLoad(path, out MicCalibrationProfile? loaded, out string? err))
            {
                friendlyError = string.IsNullOrWhiteSpace(err)
                    ? "Không đọc được file calibration."
                    : err;
                return false;
            }

            profile = loaded;
            return true;
        }

        /// <summary>Delegates to shared implementation.</summary>
        public void ApplyToMeasuredSpectrum(
            MicCalibrationProfile profile,
            IReadOnlyList<double> frequenciesHz,
            double[] magnitudeDb)
        {
            // The correction is written into magnitudeDb in place; frequenciesHz gives the
            // frequency for each element.
            SpectrumCalibrationApplier.ApplyMicCorrection(frequenciesHz, magnitudeDb, profile);
        }
    }
}
