/*
 * Keeps a fixed table of four sweep modes and derives durations, timeouts, labels and log text
 * from it. Each row pairs a sweep length in samples with an output level, fade times, a capture
 * tail and display text. Get looks a mode up and is the path for every other per-mode value. The
 * sample rate enters only as a divisor when turning samples into seconds. Localized labels come
 * from Loc.T keys and not from the row text. MigrateFromLegacy and TryParse turn older or textual
 * settings into a mode.
 */
using System.Collections.Generic;
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Services.Measurement;

/// <summary>
/// One measurement mode: sweep length (fixed samples) + playback/capture timing.
/// </summary>
public sealed record SweepQualitySettings(
    SweepQuality Quality,
    int SweepSamples,
    double OutputLevelDbfs,
    double FadeInMs,
    double FadeOutMs,
    double CaptureTailSeconds,
    string TitleVi,
    string SubtitleVi);

/// <summary>
/// 4-mode measurement matrix. <see cref="DefaultQuality"/> (Stable 512k) is the default mode.
/// </summary>
public static class SweepQualityProfile
{
    public const SweepQuality DefaultQuality = SweepQuality.Stable512k;

    public const string Stable512kCaptureTimeoutMessage =
        "Đo 512k quá dài hoặc thiết bị phản hồi chậm. Vui lòng kiểm tra I/O hoặc thử 256k.";

    /// <summary>
    /// Row order matters: Get falls back to the last row, and MigrateFromLegacy keeps the earlier
    /// row on ties. Sample counts double from row to row, from 2^16 up to 2^19.
    /// </summary>
    private static readonly SweepQualitySettings[] All =
    [
        new(SweepQuality.Fast64k, 65_536, -6d, 12d, 12d, 0.5d,
            "Nhanh 64k", "test nhanh"),
        new(SweepQuality.Standard128k, 131_072, -8d, 15d, 15d, 0.75d,
            "Chuẩn 128k", "đo thông thường"),
        new(SweepQuality.Accurate256k, 262_144, -10d, 20d, 20d, 1.0d,
            "Chính xác 256k", "sub / phòng hơi ồn"),
        new(SweepQuality.Stable512k, 524_288, -6d, 30d, 30d, 1.5d,
            "Rất ổn định 512k", "PA lớn / phòng vang / ngoài hiện trường ồn")
    ];

    public static IReadOnlyList<SweepQualitySettings> AllSettings => All;

    public static SweepQualitySettings Get(SweepQuality quality)
    {
        foreach (var row in All)
        {
            if (row.Quality == quality)
                return row;
        }

        // An enum value missing from the table, such as a cast integer, resolves to the last row,
        // Stable512k, which is also DefaultQuality.
        return All[^1];
    }

    public static int GetSweepSamples(SweepQuality quality) => Get(quality).SweepSamples;

    /// <summary>Sweep duration in seconds using the given sample rate (48 kHz if invalid).</summary>
    public static double GetDurationSeconds(SweepQuality quality, int sampleRate)
    {
        // A zero or negative rate would divide by zero or give a negative duration. With the 48
        // kHz fallback, Stable512k gives 524288 / 48000 ≈ 10.92 s.
        if (sampleRate < 1)
            sampleRate = 48_000;
        return (double)GetSweepSamples(quality) / sampleRate;
    }

    public static double GetMeasurementTimeoutSeconds(SweepQuality quality, int sampleRate)
    {
        var row = Get(quality);
        var duration = GetDurationSeconds(quality, sampleRate);
        // The timeout is sweep plus tail plus 8 s, never below 25 s. At 48 kHz, Stable512k gives
        // 10.92 + 1.5 + 8 = 20.42, so the floor wins. At 16 kHz it gives 32.77 + 1.5 + 8 = 42.27
        // s.
        return Math.Max(25.0, duration + row.CaptureTailSeconds + 8.0);
    }

    /// <summary>
    /// "0.##" drops trailing zeros, so 10.9227 becomes "10.92s" and 2.0 becomes "2s".
    /// </summary>
    public static string FormatDurationSeconds(double seconds) =>
        seconds.ToString("0.##", CultureInfo.InvariantCulture) + "s";

    /// <summary>Combo / button label e.g. "Rất ổn định 512k – 10.92s — PA lớn…"</summary>
    public static string FormatDisplayLabel(SweepQuality quality, int sampleRate)
    {
        var row = Get(quality);
        var duration = FormatDurationSeconds(GetDurationSeconds(quality, sampleRate));
        return $"{row.TitleVi} – {duration} — {row.SubtitleVi}";
    }

    /// <summary>Short title + duration for toolbar/menu (no subtitle clutter).</summary>
    public static string FormatCompactDisplayLabel(SweepQuality quality, int sampleRate)
    {
        var row = Get(quality);
        var duration = FormatDurationSeconds(GetDurationSeconds(quality, sampleRate));
        return $"{row.TitleVi} – {duration}";
    }

    /// <summary>
    /// Unlike FormatCompactDisplayLabel, this label includes the subtitle, and both texts come from
    /// localization.
    /// </summary>
    public static string FormatLocalizedCompactDisplayLabel(SweepQuality quality, int sampleRate)
    {
        var duration = FormatDurationSeconds(GetDurationSeconds(quality, sampleRate));
        return $"{ResolveLocalizedTitle(quality)} – {duration} — {ResolveLocalizedSubtitle(quality)}";
    }

    /// <summary>
    /// Unlisted values use the Stable512k key, matching Get's fallback row.
    /// </summary>
    public static string ResolveLocalizedTitle(SweepQuality quality) =>
        Loc.T(quality switch
        {
            SweepQuality.Fast64k => "SweepQuality_Fast64k_Title",
            SweepQuality.Standard128k => "SweepQuality_Standard128k_Title",
            SweepQuality.Accurate256k => "SweepQuality_Accurate256k_Title",
            SweepQuality.Stable512k => "SweepQuality_Stable512k_Title",
            _ => "SweepQuality_Stable512k_Title"
        });

    public static string ResolveLocalizedSubtitle(SweepQuality quality) =>
        Loc.T(quality switch
        {
            SweepQuality.Fast64k => "SweepQuality_Fast64k_Subtitle",
            SweepQuality.Standard128k => "SweepQuality_Standard128k_Subtitle",
            SweepQuality.Accurate256k => "SweepQuality_Accurate256k_Subtitle",
            SweepQuality.Stable512k => "SweepQuality_Stable512k_Subtitle",
            _ => "SweepQuality_Stable512k_Subtitle"
        });

    /// <summary>
    /// The sampleRate is logged as passed, even when it is invalid, while the duration uses the 48
    /// kHz fallback.
    /// </summary>
    public static string FormatRequiredLogLine(SweepQuality quality, int sampleRate)
    {
        var row = Get(quality);
        var duration = GetDurationSeconds(quality, sampleRate);
        return string.Create(CultureInfo.InvariantCulture,
            $"[Sweep] quality={quality} samples={row.SweepSamples} sampleRate={sampleRate} duration={duration:0.##}s tail={row.CaptureTailSeconds:0.#}s level={row.OutputLevelDbfs:0.#}dBFS");
    }

    public static string FormatCaptureTimeoutUserMessage(SweepQuality quality) =>
        quality == SweepQuality.Stable512k
            ? Loc.T("SweepQuality_CaptureTimeout512k")
            : Loc.T("SweepQuality_CaptureTimeoutDefault");

    /// <summary>Map legacy HiRes bool + duration seconds to nearest quality row.</summary>
    public static SweepQuality MigrateFromLegacy(bool useHiResSweep, double measureDurationSeconds,
        int sampleRate = 48_000)
    {
        // A non-HiRes legacy setting maps to Fast64k whatever its duration.
        if (!useHiResSweep)
            return SweepQuality.Fast64k;

        if (sampleRate < 1)
            sampleRate = 48_000;

        // For example, 5.5 s at 48 kHz gives 264000 samples. The distances are 198464, 132928,
        // 1856 and 260288, so Accurate256k is chosen.
        var wantSamples = (int)Math.Round(measureDurationSeconds * sampleRate, MidpointRounding.AwayFromZero);
        var best = SweepQuality.Standard128k;
        var bestDelta = int.MaxValue;
        foreach (var row in All)
        {
            var delta = Math.Abs(row.SweepSamples - wantSamples);
            // The strict comparison keeps the earlier, shorter row when two rows are equally
            // close.
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = row.Quality;
            }
        }

        return best;
    }

    public static bool TryParse(string? name, out SweepQuality quality)
    {
        // Enum.TryParse ignores case and also accepts numeric text for undefined values, which Get
        // then resolves to the last row. On failure the out value is DefaultQuality.
        if (!string.IsNullOrWhiteSpace(name) && Enum.TryParse(name, true, out quality))
            return true;
        quality = DefaultQuality;
        return false;
    }
}
