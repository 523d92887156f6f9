/*
 * Reads a text file of calibration data into a profile of frequency and dB pairs, tolerating
 * comments, header lines and assorted separators. Each line is scanned for numeric tokens, and the
 * first two become a point. Lines that do not yield a usable pair are skipped rather than failing
 * the load. The load succeeds only when at least two points survive, and any exception while
 * reading becomes an error message instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using MineLix.Models;

namespace MineLix.Services.Measurement
{
    /// <summary>Parser for two-column (or more) frequency / dB calibration files.</summary>
    public static class MicCalibrationParser
    {
        /// <summary>Matches signed floats including integers and scientific notation (e.g. 7.2E-5).</summary>
        private static readonly Regex NumberToken = new Regex(
            @"[-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?",
            RegexOptions.Compiled);

        /// <summary>
        /// On failure, profile stays null and error holds a message; on success, error stays null.
        /// </summary>
        public static bool TryLoad(string path, out MicCalibrationProfile? profile, out string? error)
        {
            profile = null;
            error = null;

            // The path is checked before reading, so a missing file produces a readable message
            // rather than an I/O exception.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "File không tồn tại.";
                return false;
            }

            try
            {
                string[] lines = File.ReadAllLines(path);
                var points = new List<CalibrationPoint>(lines.Length);

                foreach (string raw in lines)
                {
                    string t = raw.Trim();
                    // Blank lines and lines starting with '#' or ';' are treated as comments.
                    if (t.Length == 0 || t.StartsWith('#') || t.StartsWith(';'))
                        continue;

                    // Header lines such as "freq ... spl".
                    if (t.StartsWith("freq", StringComparison.OrdinalIgnoreCase) &&
                        t.Contains("spl", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Separators do not matter because only numeric tokens are taken: "20Hz,
                    // -1.5dB" yields 20 and -1.5. Columns past the second, such as a phase value,
                    // are ignored.
                    MatchCollection mc = NumberToken.Matches(t);
                    if (mc.Count < 2)
                        continue;

                    if (!double.TryParse(mc[0].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double hz))
                        continue;
                    if (!double.TryParse(mc[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double db))
                        continue;

                    // A frequency of zero or below is dropped, so a line like "-20 3" is skipped.
                    if (hz <= 0 || double.IsNaN(hz) || double.IsInfinity(hz))
                        continue;

                    points.Add(new CalibrationPoint(hz, db));
                }

                // Points keep file order here, and duplicate frequencies are not removed.
                if (points.Count < 2)
                {
                    error = "Không đủ điểm hợp lệ (cần ≥ 2 cặp Hz, dB).";
                    return false;
                }

                profile = new MicCalibrationProfile(points, path);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
