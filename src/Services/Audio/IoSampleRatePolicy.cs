/*
 * Centralizes sample-rate choices for IO and measurement sessions. Display strings are parsed into
 * a preference, and from that preference come the rate to request (0 for Auto), a concrete
 * preferred rate, and ordered candidate lists for opening a device. After a device opens, the
 * actual rate is compared with the preference to build the status line and to decide on the
 * fallback, mismatch and forced-48 kHz warnings. The remaining helpers write diagnostic log lines
 * and probe a WASAPI device for 44.1 and 48 kHz support.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

/// <summary>
/// IO / measurement sample-rate policy. Preferred engine rate is 48000 Hz;
/// auto fallback 48000 → 44100 only when the device cannot open at 48 kHz.
/// </summary>
public static class IoSampleRatePolicy
{
    public const int PreferredSampleRateHz = 48000;
    public const string Option48000Recommended = "48000 Hz (Recommended / Smaart default)";
    public const string Option44100 = "44100 Hz";
    public const string OptionAuto = "Auto";

    /// <summary>
    /// Each entry parses back through ParseDisplay to its own preference: 48000, 44100 and Auto.
    /// </summary>
    public static readonly IReadOnlyList<string> DisplayOptions = new[]
    {
        Option48000Recommended,
        Option44100,
        OptionAuto
    };

    public const string DefaultDisplayOption = Option48000Recommended;

    public const string Forced48OpenFailedMessageVi =
        "Thiết bị không mở được 48 kHz. Hãy mở ASIO Control Panel hoặc chọn 44.1 kHz.";

    public const string AutoFallbackTo44100MessageVi =
        "Thiết bị không mở được 48 kHz, đã chuyển sang 44.1 kHz.";

    public const string SmaartSyncFallbackWarningVi =
        "Khuyến nghị 48 kHz để đồng bộ Smaart.";

    public const string SmaartExportNon48WarningVi =
        "Phép đo này đang ở 44.1 kHz. Khuyến nghị đo lại ở 48 kHz để đồng bộ với Smaart.";

    /// <summary>
    /// Set on the first call to LogPreferredPolicyOnce and never cleared.
    /// </summary>
    private static bool _policyLogged;

    /// <summary>
    /// Checks run in a fixed order, so the first marker found wins: blank text gives 48000, then
    /// Auto, then the 48 kHz and recommendation markers, then the 44.1 markers, then a bare 48, and
    /// anything else gives Auto.
    /// </summary>
    public static IoSampleRatePreference ParseDisplay(string? selected)
    {
        if (string.IsNullOrWhiteSpace(selected))
        {
            return IoSampleRatePreference.Rate48000;
        }

        var trimmed = selected.Trim();
        // The Contains check already covers the exact match, so any text that contains Auto in any
        // case becomes Auto before rate markers are looked at.
        if (trimmed.Equals(OptionAuto, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains(OptionAuto, StringComparison.OrdinalIgnoreCase))
        {
            return IoSampleRatePreference.Auto;
        }

        // These markers win over the 44.1 markers, e.g. a string that holds both 44.1 and
        // Recommended becomes 48000.
        if (trimmed.Contains("48000", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("48 kHz", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("Smaart", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("Khuyến nghị", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("Recommended", StringComparison.OrdinalIgnoreCase))
        {
            return IoSampleRatePreference.Rate48000;
        }

        if (trimmed.Contains("44.1", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("44100", StringComparison.OrdinalIgnoreCase))
        {
            return IoSampleRatePreference.Rate44100;
        }

        // A bare 48 is checked only after the 44.1 markers, and text that matches nothing, e.g.
        // '96000 Hz', is treated as Auto.
        if (trimmed.Contains("48", StringComparison.OrdinalIgnoreCase))
        {
            return IoSampleRatePreference.Rate48000;
        }

        return IoSampleRatePreference.Auto;
    }

    /// <summary>
    /// Returns 0 for Auto, meaning no rate is forced when the device is opened.
    /// </summary>
    public static int ResolveInitRequestHz(IoSampleRatePreference preference)
    {
        return preference switch
        {
            IoSampleRatePreference.Rate44100 => 44100,
            IoSampleRatePreference.Rate48000 => PreferredSampleRateHz,
            _ => 0
        };
    }

    public static int ResolveInitRequestHz(string? selectedDisplay) =>
        ResolveInitRequestHz(ParseDisplay(selectedDisplay));

    /// <summary>
    /// Unlike ResolveInitRequestHz, Auto maps to 48000 here, so the result is always 44100 or
    /// 48000.
    /// </summary>
    public static int ResolvePreferredHzForInit(IoSampleRatePreference preference)
    {
        return preference switch
        {
            IoSampleRatePreference.Rate44100 => 44100,
            IoSampleRatePreference.Rate48000 => PreferredSampleRateHz,
            _ => PreferredSampleRateHz
        };
    }

    public static int ResolvePreferredHzForInit(string? selectedDisplay) =>
        ResolvePreferredHzForInit(ParseDisplay(selectedDisplay));

    /// <summary>
    /// Gives the same result as ResolvePreferredHzForInit for the same text.
    /// </summary>
    public static int ResolveLegacyFallbackHz(string? selectedDisplay) =>
        ResolvePreferredHzForInit(ParseDisplay(selectedDisplay));

    /// <summary>
    /// Auto yields 48000 first and 44100 second, so callers that try the rates in order attempt 48
    /// kHz before falling back.
    /// </summary>
    public static IEnumerable<int> ResolveInitCandidates(IoSampleRatePreference preference)
    {
        return preference switch
        {
            IoSampleRatePreference.Rate44100 => new[] { 44100 },
            IoSampleRatePreference.Rate48000 => new[] { PreferredSampleRateHz },
            _ => new[] { PreferredSampleRateHz, 44100 }
        };
    }

    /// <summary>
    /// An iterator, evaluated lazily. A request of exactly 44100 or 48000 yields only that rate;
    /// anything else, including the 0 that Auto produces, yields 48000 and then 44100.
    /// </summary>
    public static IEnumerable<int> ResolveAsioInitCandidates(int initRequestHz)
    {
        if (initRequestHz is 44100 or PreferredSampleRateHz)
        {
            yield return initRequestHz;
            yield break;
        }

        yield return PreferredSampleRateHz;
        yield return 44100;
    }

    /// <summary>
    /// Non-positive rates show a dash, and rates other than the two known ones are shown in Hz,
    /// e.g. 96000 gives '96000 Hz'.
    /// </summary>
    public static string FormatDisplayFromHz(int sampleRateHz)
    {
        if (sampleRateHz <= 0)
        {
            return "—";
        }

        return sampleRateHz switch
        {
            44100 => "44.1 kHz",
            48000 => "48 kHz",
            _ => $"{sampleRateHz} Hz"
        };
    }

    /// <summary>
    /// Traces: Auto with an actual 44100 gives 'Sample Rate: 44.1 kHz (fallback)'. Rate48000 with
    /// an actual 44100 gives the actual label followed by the requested '48 kHz' in parentheses.
    /// Matching rates give the plain line.
    /// </summary>
    public static string BuildActualStatusLine(int actualHz, IoSampleRatePreference requested)
    {
        if (actualHz <= 0)
        {
            return "Sample Rate: —";
        }

        var actual = FormatDisplayFromHz(actualHz);
        if (IsAutoFallbackTo44100(requested, actualHz))
        {
            return $"Sample Rate: {actual} (fallback)";
        }

        if (requested == IoSampleRatePreference.Auto)
        {
            return $"Sample Rate: {actual}";
        }

        var requestedLabel = requested switch
        {
            IoSampleRatePreference.Rate44100 => "44.1 kHz",
            IoSampleRatePreference.Rate48000 => "48 kHz",
            _ => OptionAuto
        };

        // The labels match the output of FormatDisplayFromHz, so a string comparison is enough to
        // detect a mismatch.
        if (!string.Equals(actual, requestedLabel, StringComparison.OrdinalIgnoreCase))
        {
            return $"Sample Rate: {actual} (yêu cầu {requestedLabel})";
        }

        return $"Sample Rate: {actual}";
    }

    /// <summary>
    /// Auto + 48000 bị thiết bị từ chối, driver chuyển 44100.
    /// </summary>
    public static bool IsAutoFallbackTo44100(IoSampleRatePreference requested, int actualHz) =>
        requested == IoSampleRatePreference.Auto && actualHz == 44100;

    /// <summary>
    /// Uses exactly the condition of IsAutoFallbackTo44100.
    /// </summary>
    public static bool ShouldShowSmaartSyncFallbackWarning(IoSampleRatePreference requested, int actualHz) =>
        IsAutoFallbackTo44100(requested, actualHz);

    /// <summary>
    /// Only fixed preferences can mismatch; an unknown actual rate (0 or negative) or an Auto
    /// request never triggers a notice.
    /// </summary>
    public static bool ShouldNotifyActualRateMismatch(IoSampleRatePreference requested, int actualHz)
    {
        if (actualHz <= 0 || requested == IoSampleRatePreference.Auto)
        {
            return false;
        }

        return requested switch
        {
            IoSampleRatePreference.Rate44100 => actualHz != 44100,
            IoSampleRatePreference.Rate48000 => actualHz != PreferredSampleRateHz,
            _ => false
        };
    }

    /// <summary>
    /// initRequestHz must be 0, the value ResolveInitRequestHz gives for Auto, so an Auto request
    /// that still sent a fixed rate does not count as a fallback.
    /// </summary>
    public static bool DidFallbackFromPreferred48(IoSampleRatePreference requested, int initRequestHz, int actualHz)
    {
        return requested == IoSampleRatePreference.Auto &&
               initRequestHz == 0 &&
               actualHz == 44100;
    }

    /// <summary>Forced 48 kHz must not be satisfied by 44.1 fallback.</summary>
    public static bool IsForced48OpenBlocked(IoSampleRatePreference requested, int actualHz) =>
        requested == IoSampleRatePreference.Rate48000 &&
        actualHz > 0 &&
        actualHz != PreferredSampleRateHz;

    public static void LogPreferredPolicyOnce()
    {
        if (_policyLogged)
        {
            return;
        }

        _policyLogged = true;
        DiagnosticLog.SampleRatePolicy($"preferred={PreferredSampleRateHz}");
    }

    /// <summary>
    /// When no fixed rate was requested (0), 48000 is logged as the requested rate. In fallback
    /// mode the source is left out and a default reason is used if none is given.
    /// </summary>
    public static void LogSessionOpened(
        IoSampleRatePreference requested,
        int initRequestHz,
        int actualHz,
        string source,
        bool fallback = false,
        string? fallbackReason = null)
    {
        var requestedHz = initRequestHz > 0 ? initRequestHz.ToString() : PreferredSampleRateHz.ToString();

        if (fallback)
        {
            DiagnosticLog.SampleRate(
                $"requested={requestedHz} actual={actualHz} fallback=true reason={fallbackReason ?? "device_open_failed_48k"}");
            return;
        }

        DiagnosticLog.SampleRate($"requested={requestedHz} actual={actualHz} source={source}");
    }

    public static void LogChangeInvalidatedReady()
    {
        DiagnosticLog.SampleRate("change invalidatedReady=true");
    }

    public static void LogSkipBackgroundProbe(string reason = "avoid_driver_switch")
    {
        DiagnosticLog.SampleRate($"skip_background_probe reason={reason}");
    }

    /// <summary>
    /// Null, or any rate other than 44100 and 48000, probes at 48000.
    /// </summary>
    public static int ResolveProbeSampleRateHz(int? preferredHz)
    {
        return preferredHz is 44100 or PreferredSampleRateHz
            ? preferredHz.Value
            : PreferredSampleRateHz;
    }

    /// <summary>
    /// Returns one flag each for 44100 and 48000 Hz support. The shared-mode mix format is checked
    /// first, then IEEE float mono and stereo at each rate through IsFormatSupported; a flag set by
    /// either step stays set.
    /// </summary>
    public static (bool synthesized44, bool synthesized48) ProbeWasapiDeviceRates(MMDevice device)
    {
        var synthesized44 = false;
        var synthesized48 = false;

        // Separate try blocks mean a failure reading the mix format does not skip the format
        // queries, and an exception midway keeps the flags already found.
        try
        {
            var mix = device.AudioClient.MixFormat;
            if (mix.SampleRate == 44100)
            {
                synthesized44 = true;
            }

            if (mix.SampleRate == PreferredSampleRateHz)
            {
                synthesized48 = true;
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            var client = device.AudioClient;
            foreach (var rateHz in new[] { PreferredSampleRateHz, 44100 })
            {
                foreach (var channels in new[] { 1, 2 })
                {
                    var format = WaveFormat.CreateIeeeFloatWaveFormat(rateHz, channels);
                    if (client.IsFormatSupported(
                            AudioClientShareMode.Shared,
                            format,
                            out _))
                    {
                        if (rateHz == 44100)
                        {
                            synthesized44 = true;
                        }

                        if (rateHz == PreferredSampleRateHz)
                        {
                            synthesized48 = true;
                        }
                    }
                }
            }
        }
        catch
        {
            // ignore
        }

        return (synthesized44, synthesized48);
    }

    /// <summary>Persisted display options only — never startup 44 kHz.</summary>
    public static string NormalizePersistedDisplay(string? fromSettings)
    {
        // Blank or missing settings fall back to the 48 kHz default. Anything else is rewritten to
        // one of the three option strings, e.g. 'auto' becomes 'Auto', and unrecognized text also
        // becomes 'Auto'.
        if (string.IsNullOrWhiteSpace(fromSettings))
        {
            return DefaultDisplayOption;
        }

        var preference = ParseDisplay(fromSettings);
        return preference switch
        {
            IoSampleRatePreference.Rate44100 => Option44100,
            IoSampleRatePreference.Rate48000 => Option48000Recommended,
            IoSampleRatePreference.Auto => OptionAuto,
            _ => DefaultDisplayOption
        };
    }
}
