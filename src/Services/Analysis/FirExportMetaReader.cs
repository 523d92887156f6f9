/*
 * Reads the JSON sidecar stored next to a FIR file and reduces it to the few flags used for route
 * gating. A missing path, a missing sidecar, or any read or parse failure yields null, so callers
 * must treat null as no metadata. Absent fields default to false or null rather than causing a
 * failure.
 */
using System.IO;
using System.Text.Json;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Reads Galbevel export sidecar metadata for route gating.</summary>
public static class FirExportMetaReader
{
    public sealed record ExportMeta(
        string? ExportMode,
        bool NearIdentity,
        bool UsefulForPhaseCorrection,
        FirEffectStatus? EffectStatus,
        bool ExpectPhaseImprovement);

    public static ExportMeta? TryRead(string? firFilePath)
    {
        if (string.IsNullOrWhiteSpace(firFilePath))
        {
            return null;
        }

        // For Foo.wav the sidecar is Foo.fir.meta.json in the same folder; only the last extension
        // is replaced.
        var metaPath = Path.ChangeExtension(firFilePath, ".fir.meta.json");
        if (!File.Exists(metaPath))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
            var root = doc.RootElement;
            var exportMode = root.TryGetProperty("exportMode", out var modeEl) ? modeEl.GetString() : null;
            var nearIdentity = root.TryGetProperty("nearIdentity", out var niEl) && niEl.GetBoolean();
            var useful = root.TryGetProperty("firEffect", out var effectEl)
                         && effectEl.TryGetProperty("usefulForPhaseCorrection", out var usefulEl)
                         && usefulEl.GetBoolean();

            FirEffectStatus? effectStatus = null;
            // The status parses ignoring case, and an unrecognised status string leaves
            // effectStatus null.
            if (root.TryGetProperty("firEffect", out effectEl)
                && effectEl.TryGetProperty("effectStatus", out var statusEl)
                && Enum.TryParse<FirEffectStatus>(statusEl.GetString(), ignoreCase: true, out var parsedStatus))
            {
                effectStatus = parsedStatus;
            }

            // exportMode is compared case-sensitively, so a differently cased latency-test mode
            // does not count as a no-change signal here.
            var expectNoPhaseChange = exportMode == "LAB_LATENCY_TEST_ONLY"
                                      || effectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly
                                      || nearIdentity;
            var expectPhaseImprovement = !expectNoPhaseChange && useful;

            // NearIdentity is widened to cover any no-change signal. For example, exportMode
            // LAB_LATENCY_TEST_ONLY with usefulForPhaseCorrection true gives NearIdentity true and
            // ExpectPhaseImprovement false.
            return new ExportMeta(exportMode, nearIdentity || expectNoPhaseChange, useful, effectStatus, expectPhaseImprovement);
        }
        catch
        {
            // GetBoolean throws on a non-boolean value, so a wrongly typed field also ends here as
            // null.
            return null;
        }
    }
}
