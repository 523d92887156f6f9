/*
 * Derives FIR export file names. It tags a path with a lab or official route marker, and it builds
 * a default stem from the format, sample rate, tap count and region. Route markers are stripped
 * before a new one is added, so reapplying never stacks them, and the two Contains checks let
 * callers read the marker back from a path. All marker matching ignores case.
 */
using System.IO;
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Analysis;

public static class FirExportFilenameHelper
{
    public const string LabNotOfficialMarker = "_LAB_NOT_OFFICIAL";
    public const string OfficialVerifiedMarker = "_OFFICIAL_VERIFIED";
    /// <summary>
    /// This marker and the two below are never stripped by ApplyRouteMarker; they only stop it from
    /// adding the lab marker to a stem that already carries one of them.
    /// </summary>
    private const string UntrustedPreviewMarker = "_UNTRUSTED_PREVIEW_ONLY";
    internal const string PhaseFailedLabMarker = "_PHASE_FAILED_LAB_ONLY";
    internal const string LatencyTestMarker = "_LATENCY_TEST_ONLY";

    /// <summary>Apply route markers after stripping existing route markers from the file name.</summary>
    public static string ApplyRouteMarker(string filePath, bool isLabPreview, bool isOfficialVerified)
    {
        // Null, empty or whitespace paths come back unchanged instead of being renamed.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return filePath;
        }

        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
        var fileName = Path.GetFileName(filePath);
        var extension = Path.GetExtension(fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        // Only the lab and official markers are removed, so a path retagged from lab to official,
        // or back, ends with just the new marker. For example, Foo_OFFICIAL_VERIFIED.wav with
        // isLabPreview set becomes Foo_LAB_NOT_OFFICIAL.wav.
        stem = RemoveMarkers(stem);

        // Lab preview wins over official verified when both flags are set. With both false, the
        // result is the stem with its route markers removed and nothing added.
        if (isLabPreview)
        {
            if (!StemAlreadyMarkedAsLabPreview(stem))
            {
                stem += LabNotOfficialMarker;
            }
        }
        else if (isOfficialVerified)
        {
            stem += OfficialVerifiedMarker;
        }

        var renamed = stem + extension;
        // A bare file name with no directory is returned as is, without a leading separator.
        return string.IsNullOrEmpty(directory) ? renamed : Path.Combine(directory, renamed);
    }

    public static bool ContainsLabMarker(string path) =>
        Path.GetFileNameWithoutExtension(path).Contains(LabNotOfficialMarker, StringComparison.OrdinalIgnoreCase);

    public static bool ContainsOfficialMarker(string path) =>
        Path.GetFileNameWithoutExtension(path).Contains(OfficialVerifiedMarker, StringComparison.OrdinalIgnoreCase);

    public static string BuildDefaultStem(PhaseFirExportFormat format, double sampleRateHz, int taps, PhaseRegionBounds region, string sessionStem = "Session")
    {
        if (format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless)
        {
            return DalvevoGalbevelFirExportFormat.BuildDefaultFileName(sessionStem, sampleRateHz, taps);
        }

        // For 48000 Hz, 4096 taps and a 20–500 Hz region this gives
        // "Galbevel_PhaseCorrection_48k_4096taps_20Hz-500Hz". Invariant culture keeps the text the
        // same on every locale.
        return string.Create(CultureInfo.InvariantCulture,
            $"Galbevel_PhaseCorrection_{(int)Math.Round(sampleRateHz / 1000.0)}k_{taps}taps_{region.LowHz:0}Hz-{region.HighHz:0}Hz");
    }

    /// <summary>
    /// Replace removes every occurrence, so a stem that carries a marker twice is fully cleared.
    /// </summary>
    private static string RemoveMarkers(string stem) =>
        stem
            .Replace(LabNotOfficialMarker, string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(OfficialVerifiedMarker, string.Empty, StringComparison.OrdinalIgnoreCase);

    private static bool StemAlreadyMarkedAsLabPreview(string stem) =>
        stem.Contains(LabNotOfficialMarker, StringComparison.OrdinalIgnoreCase)
        || stem.Contains(UntrustedPreviewMarker, StringComparison.OrdinalIgnoreCase)
        || stem.Contains(PhaseFailedLabMarker, StringComparison.OrdinalIgnoreCase)
        || stem.Contains(LatencyTestMarker, StringComparison.OrdinalIgnoreCase);
}
