/*
 * Decides whether a stored measurement IO fingerprint still matches the current setup, so
 * readiness from an earlier electrical-loopback or DSP-path run can be reused; it also renders
 * fingerprints as text. Matches compares the backend, sample rate, trimmed buffer and setup name.
 * It then compares either the ASIO driver name, for Smaart ASIO fingerprints, or the output and
 * input device IDs, and in both cases the ASIO channel indices. MatchesAnyStored tries the
 * loopback fingerprint first, then the DSP-path one.
 */
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Compares measurement IO fingerprints for stricter DSP-path readiness checks.
/// </summary>
public static class MeasurementReadinessFingerprintHelper
{
    /// <summary>
    /// A fingerprint is Smaart ASIO if its setup name equals the SmaartAsioTf enum name, or its
    /// backend is "AsioExperimental" with a non-blank driver name. A null fingerprint fails both
    /// tests.
    /// </summary>
    public static bool IsSmaartAsioFingerprint(MeasurementIoFingerprint? fp) =>
        string.Equals(fp?.MeasurementSetup, MeasurementSetupKind.SmaartAsioTf.ToString(), StringComparison.OrdinalIgnoreCase) ||
        (string.Equals(fp?.Backend, "AsioExperimental", StringComparison.OrdinalIgnoreCase) &&
         !string.IsNullOrWhiteSpace(fp?.AsioDriverName));

    public static bool Matches(MeasurementIoFingerprint? stored, MeasurementIoFingerprint current)
    {
        if (stored is null || current is null)
            return false;

        // Backend names compare case-insensitively, so "WASAPI" matches "wasapi".
        if (!string.Equals(stored.Backend, current.Backend, StringComparison.OrdinalIgnoreCase))
            return false;

        if (stored.SampleRateHz != current.SampleRateHz)
            return false;

        // Buffers are trimmed and compared ordinally, so " 256 " matches "256". Null and blank
        // both normalize to empty and match each other.
        if (!string.Equals(NormalizeBuffer(stored.Buffer), NormalizeBuffer(current.Buffer), StringComparison.Ordinal))
            return false;

        if (!string.Equals(NormalizeSetup(stored.MeasurementSetup), NormalizeSetup(current.MeasurementSetup), StringComparison.OrdinalIgnoreCase))
            return false;

        // If either side is Smaart ASIO, the driver name replaces the device IDs in the
        // comparison.
        if (IsSmaartAsioFingerprint(stored) || IsSmaartAsioFingerprint(current))
        {
            // Both sides need a driver name here; a blank one on either side fails the match.
            if (string.IsNullOrWhiteSpace(stored.AsioDriverName) ||
                string.IsNullOrWhiteSpace(current.AsioDriverName))
            {
                return false;
            }

            return string.Equals(stored.AsioDriverName, current.AsioDriverName, StringComparison.OrdinalIgnoreCase) &&
                   ChannelIndicesMatch(stored, current);
        }

        // Device IDs must match exactly, case included; two null IDs compare equal.
        return string.Equals(stored.OutputDeviceId, current.OutputDeviceId, StringComparison.Ordinal) &&
               string.Equals(stored.InputDeviceId, current.InputDeviceId, StringComparison.Ordinal) &&
               ChannelIndicesMatch(stored, current);
    }

    public static bool MatchesAnyStored(MeasurementReadinessState state, MeasurementIoFingerprint current)
    {
        // Either stored fingerprint matching is enough; the check order does not change the
        // result.
        MeasurementIoFingerprint? elfp = state.ElectricalLoopback.IoFingerprint;
        if (elfp is not null && Matches(elfp, current))
            return true;

        MeasurementIoFingerprint? dfp = state.DspPath.IoFingerprint;
        if (dfp is not null && Matches(dfp, current))
            return true;

        return false;
    }

    public static string DescribeFingerprint(MeasurementIoFingerprint fp)
    {
        System.Text.StringBuilder sb = new();
        // Missing string values print as "—".
        sb.Append(CultureInfo.InvariantCulture, $"backend={fp.Backend ?? "—"}");
        sb.Append(CultureInfo.InvariantCulture, $", setup={fp.MeasurementSetup ?? "—"}");
        sb.Append(CultureInfo.InvariantCulture, $", SR={fp.SampleRateHz} Hz");
        sb.Append(CultureInfo.InvariantCulture, $", buffer={fp.Buffer ?? "—"}");
        if (!string.IsNullOrWhiteSpace(fp.AsioDriverName))
            sb.Append(CultureInfo.InvariantCulture, $", ASIO={fp.AsioDriverName}");
        // Channel indices are stored zero-based and shown one-based: index 0 prints "OUT exc=1".
        if (fp.AsioExcitationOutputChannelIndex is { } excIdx)
            sb.Append(CultureInfo.InvariantCulture, $", OUT exc={excIdx + 1}");
        if (fp.AsioReferenceOutputChannelIndex is { } refOutIdx)
            sb.Append(CultureInfo.InvariantCulture, $", OUT ref={refOutIdx + 1}");
        if (fp.AsioRefInputChannelIndex is { } refInIdx)
            sb.Append(CultureInfo.InvariantCulture, $", IN ref={refInIdx + 1}");
        if (fp.AsioMicInputChannelIndex is { } micIdx)
            sb.Append(CultureInfo.InvariantCulture, $", IN mic={micIdx + 1}");
        // Device IDs are listed only for non-ASIO fingerprints, matching what Matches compares.
        if (!IsSmaartAsioFingerprint(fp))
        {
            sb.Append(CultureInfo.InvariantCulture, $", out={fp.OutputDeviceId ?? "—"}");
            sb.Append(CultureInfo.InvariantCulture, $", in={fp.InputDeviceId ?? "—"}");
        }
        return sb.ToString();
    }

    private static bool ChannelIndicesMatch(MeasurementIoFingerprint stored, MeasurementIoFingerprint current) =>
        ChannelIndexMatches(stored.AsioExcitationOutputChannelIndex, current.AsioExcitationOutputChannelIndex) &&
        ChannelIndexMatches(stored.AsioReferenceOutputChannelIndex, current.AsioReferenceOutputChannelIndex) &&
        ChannelIndexMatches(stored.AsioRefInputChannelIndex, current.AsioRefInputChannelIndex) &&
        ChannelIndexMatches(stored.AsioMicInputChannelIndex, current.AsioMicInputChannelIndex);

    /// <summary>
    /// An index mismatch counts only when both sides are set: null vs 3 matches, and 2 vs 3 does
    /// not.
    /// </summary>
    private static bool ChannelIndexMatches(int? stored, int? current)
    {
        if (stored is null && current is null)
            return true;
        if (stored is null || current is null)
            return true;
        return stored == current;
    }

    /// <summary>
    /// Trimming lets buffer text with stray spaces compare equal.
    /// </summary>
    private static string NormalizeBuffer(string? buffer) =>
        string.IsNullOrWhiteSpace(buffer) ? string.Empty : buffer.Trim();

    private static string NormalizeSetup(string? setup) =>
        string.IsNullOrWhiteSpace(setup) ? string.Empty : setup.Trim();
}
