using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Services.Audio;

/// <summary>
/// Normalizes UI buffer selection into a single requested samples value for both capture and playback init.
/// Auto delegates scene default sizing to the playback engine.
/// </summary>
public static class IoBufferPolicy
{
    /// <summary>
    /// Also the result for empty or unrecognized input throughout this class.
    /// </summary>
    public const string DefaultDisplayOption = "Auto";

    public static readonly IReadOnlyList<string> DisplayOptions = new[] { DefaultDisplayOption, "128", "256", "512", "1024" };

    /// <summary>
    /// Note for ASIO: the driver decides the buffer size, so the selection is shown as advisory only.
    /// </summary>
    public static string AsioBufferDriverNoteVi => "ASIO: kích thước buffer do driver quyết định (Control Panel).";

    public static IoBufferPreference ParseDisplay(string selected)
    {
        if (string.IsNullOrWhiteSpace(selected))
            return IoBufferPreference.Auto;
        var t = selected.Trim();
        // The Balanced label produced by FormatSmoothnessPresetVi, with or without diacritics,
        // parses back to Auto.
        if (t.Equals(DefaultDisplayOption, StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Cân bằng", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Can bang", StringComparison.OrdinalIgnoreCase))
            return IoBufferPreference.Auto;
        // All digits are joined and must exactly match a size. "512 spl" gives 512 and "1 024"
        // gives 1024, while "2048" falls back to Auto.
        var digits = new string(t.Where(char.IsDigit).ToArray());
        return digits switch
        {
            "128" => IoBufferPreference.Size128,
            "256" => IoBufferPreference.Size256,
            "512" => IoBufferPreference.Size512,
            "1024" => IoBufferPreference.Size1024,
            _ => IoBufferPreference.Auto
        };
    }

    public static IoBufferSmoothnessPreset ResolveSmoothnessPreset(string selectedDisplay)
    {
        var pref = ParseDisplay(selectedDisplay);
        // Both 512 and Auto map to Balanced.
        return pref switch
        {
            IoBufferPreference.Size1024 => IoBufferSmoothnessPreset.Stable,
            IoBufferPreference.Size128 or IoBufferPreference.Size256 => IoBufferSmoothnessPreset.LowLatency,
            _ => IoBufferSmoothnessPreset.Balanced
        };
    }

    public static string FormatSmoothnessPresetVi(IoBufferSmoothnessPreset preset)
    {
        return preset switch
        {
            IoBufferSmoothnessPreset.Stable => "Ổn định",
            IoBufferSmoothnessPreset.LowLatency => "Độ trễ thấp",
            _ => "Cân bằng"
        };
    }

    /// <summary>Null = do not pass a hard samples target; the playback engine applies its scene default.</summary>
    public static int? ResolvePreferredSamplesForInit(string selectedDisplay)
    {
        // Unrecognized text gives null, the same as Auto.
        var pref = ParseDisplay(selectedDisplay);
        return pref switch
        {
            IoBufferPreference.Size128 => 128,
            IoBufferPreference.Size256 => 256,
            IoBufferPreference.Size512 => 512,
            IoBufferPreference.Size1024 => 1024,
            _ => null
        };
    }

    /// <summary>
    /// Returns a concrete samples count when Auto should fall back to a documented legacy default.
    /// </summary>
    public static int ResolveLegacyFallbackSamples(string selectedDisplay)
    {
        // Auto and unrecognized text fall back to 256 samples.
        return ResolvePreferredSamplesForInit(selectedDisplay) ?? 256;
    }

    /// <summary>
    /// Coerce persisted values (older installs) to a stable combo string.
    /// </summary>
    public static string NormalizePersistedDisplay(string? fromSettings)
    {
        if (string.IsNullOrWhiteSpace(fromSettings))
            return DefaultDisplayOption;
        // The result is always one of DisplayOptions, so the saved value matches a combo entry.
        var pref = ParseDisplay(fromSettings);
        return pref switch
        {
            IoBufferPreference.Size128 => "128",
            IoBufferPreference.Size256 => "256",
            IoBufferPreference.Size512 => "512",
            IoBufferPreference.Size1024 => "1024",
            _ => DefaultDisplayOption
        };
    }

    /// <summary>
    /// Compact status when buffer time line is redundant: preset, request, actual frames + ms.
    /// </summary>
    public static string BuildAdvancedStatusLine(string? requestedDisplay, int? actualSamples, int sampleRateHz)
    {
        // The request is shown as typed (trimmed) and not normalized. The preset is derived by
        // parsing it.
        var req = string.IsNullOrWhiteSpace(requestedDisplay) ? DefaultDisplayOption : requestedDisplay.Trim();
        var preset = FormatSmoothnessPresetVi(ResolveSmoothnessPreset(requestedDisplay));
        var actual = actualSamples is > 0 ? $"{actualSamples} spl" : "—";
        var ms = actualSamples is > 0 && sampleRateHz > 0
            ? FormatBufferTimeMs(actualSamples.Value, sampleRateHz)
            : "—";
        return $"Preset: {preset} · Yêu cầu: {req} · Thực tế: {actual} · {ms}";
    }

    public static string FormatBufferTimeMs(int bufferSamples, int sampleRateHz)
    {
        if (bufferSamples <= 0 || sampleRateHz <= 0)
            return "—";
        // Printed with at most one decimal. 256 samples at 48000 Hz give "5.3 ms @ 48000 Hz", and
        // 480 give "10 ms @ 48000 Hz".
        double ms = bufferSamples * 1000.0 / sampleRateHz;
        return $"{ms:0.#} ms @ {sampleRateHz} Hz";
    }
}
