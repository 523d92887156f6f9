/*
 * Picks a driver way type and its safe frequency band by priority: an explicit non-Auto way, then
 * a recognized preset, then a way inferred from phase region bounds. If none of these applies, it
 * falls back to 80–18000 Hz fullrange, flagged as the default profile. Each result records the
 * band, a label, a source note and a source kind. The formatting helpers turn that record into a
 * display line.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Resolves Driver Way Profile safe frequency range for FIR export and region preview.</summary>
public static class FirDriverProfileSafeRangeHelper
{
    public const string MissingProfileNote = "Driver profile missing, default safe range used.";

    public static DriverSafeRange Resolve(
        GalbevelSpeakerModelPreset? preset = null,
        FirSpeakerWayType? explicitWay = null,
        PhaseRegionBounds? regionHint = null)
    {
        // Auto counts as no choice and falls through to the preset.
        if (explicitWay.HasValue && explicitWay.Value != FirSpeakerWayType.Auto)
            return ResolveFromWay(explicitWay.Value, $"explicit:{explicitWay.Value}", FirWaySourceKind.Explicit);

        // Only a null or unlisted preset sets UsesDefaultProfile, so any listed preset wins over
        // the region hint.
        var fromPreset = ResolveFromPreset(preset);
        if (!fromPreset.UsesDefaultProfile)
            return fromPreset;

        var inferred = TryInferWayFromRegion(regionHint);
        if (inferred.HasValue && inferred.Value != FirSpeakerWayType.Auto)
            return ResolveFromWay(inferred.Value, $"inferred:{inferred.Value}", FirWaySourceKind.Region);

        // This fallback keeps the default band and MissingProfileNote, and marks the source kind
        // Default.
        return fromPreset with { WaySourceKind = FirWaySourceKind.Default };
    }

    public static DriverSafeRange ResolveFromWay(
        FirSpeakerWayType way,
        string sourceNote,
        FirWaySourceKind waySourceKind = FirWaySourceKind.Explicit)
    {
        // High, Treble and Horn share 800–20000 Hz but keep their own way and label. Any other
        // value, including Auto, gets the default fullrange band, and the given sourceNote and
        // waySourceKind are ignored.
        return way switch
        {
            FirSpeakerWayType.Sub => new DriverSafeRange(25, 160, FirSpeakerWayType.Sub, "Sub", sourceNote, false, waySourceKind),
            FirSpeakerWayType.Low => new DriverSafeRange(50, 500, FirSpeakerWayType.Low, "Low", sourceNote, false, waySourceKind),
            FirSpeakerWayType.Mid => new DriverSafeRange(200, 6000, FirSpeakerWayType.Mid, "Mid", sourceNote, false, waySourceKind),
            FirSpeakerWayType.High or FirSpeakerWayType.Treble or FirSpeakerWayType.Horn =>
                new DriverSafeRange(800, 20000, way, way.ToString(), sourceNote, false, waySourceKind),
            FirSpeakerWayType.Fullrange => new DriverSafeRange(80, 18000, FirSpeakerWayType.Fullrange, "Fullrange", sourceNote, false, waySourceKind),
            _ => new DriverSafeRange(80, 18000, FirSpeakerWayType.Fullrange, "Fullrange", MissingProfileNote, true, FirWaySourceKind.Default)
        };
    }

    public static DriverSafeRange ResolveFromPreset(GalbevelSpeakerModelPreset? preset)
    {
        // Sub50 maps to the Sub band of 25–160 Hz. The F12Monitor and VF models map to the
        // Fullrange band of 80–18000 Hz.
        return preset switch
        {
            GalbevelSpeakerModelPreset.Sub50 => ResolveFromWay(FirSpeakerWayType.Sub, "profile:Sub50", FirWaySourceKind.Preset),
            GalbevelSpeakerModelPreset.F12Monitor => ResolveFromWay(FirSpeakerWayType.Fullrange, "profile:F12Monitor", FirWaySourceKind.Preset),
            GalbevelSpeakerModelPreset.VF5 => ResolveFromWay(FirSpeakerWayType.Fullrange, "profile:VF5", FirWaySourceKind.Preset),
            GalbevelSpeakerModelPreset.VF4Pro => ResolveFromWay(FirSpeakerWayType.Fullrange, "profile:VF4Pro", FirWaySourceKind.Preset),
            GalbevelSpeakerModelPreset.VF3 => ResolveFromWay(FirSpeakerWayType.Fullrange, "profile:VF3", FirWaySourceKind.Preset),
            _ => new DriverSafeRange(80, 18000, FirSpeakerWayType.Fullrange, "Fullrange", MissingProfileNote, true, FirWaySourceKind.Default)
        };
    }

    /// <summary>
    /// The bands overlap, so test order decides and the first match wins. A region of 300–3000 Hz
    /// gives Mid. A region of 100–400 Hz fails Mid (its low edge is under 200) and gives Low. A
    /// region of 60–10000 Hz matches nothing and gives null. Sub looks only at the high edge, so
    /// 10–150 Hz gives Sub.
    /// </summary>
    public static FirSpeakerWayType? TryInferWayFromRegion(PhaseRegionBounds? region)
    {
        // A missing or invalid region yields null, which sends Resolve to the default band.
        if (region == null || !region.IsValid)
            return null;

        if (region.HighHz <= 200)
            return FirSpeakerWayType.Sub;
        if (region.LowHz >= 800)
            return FirSpeakerWayType.High;
        if (region.LowHz >= 200 && region.HighHz <= 6500)
            return FirSpeakerWayType.Mid;
        if (region.LowHz >= 50 && region.HighHz <= 550)
            return FirSpeakerWayType.Low;
        if (region.LowHz >= 80 && region.HighHz >= 5000)
            return FirSpeakerWayType.Fullrange;

        return null;
    }

    public static string FormatWaySafeRangeSource(DriverSafeRange range)
    {
        var source = FormatWaySourceKind(range.WaySourceKind);
        // The note is appended only for the default profile. Bounds are rounded to whole Hz, as in
        // "Way type source: Preset · Sub 25–160 Hz".
        var suffix = range.UsesDefaultProfile ? " · " + MissingProfileNote : string.Empty;
        return $"Way type source: {source} · {range.WayLabel} {range.LowHz:0}–{range.HighHz:0} Hz{suffix}";
    }

    public static string FormatWaySourceKind(FirWaySourceKind kind)
    {
        // Any kind value not listed here is shown as "Auto".
        return kind switch
        {
            FirWaySourceKind.Explicit => "Explicit",
            FirWaySourceKind.Preset => "Preset",
            FirWaySourceKind.Region => "Region",
            FirWaySourceKind.Default => "Default",
            _ => "Auto"
        };
    }

    /// <summary>
    /// LowHz and HighHz are the safe band in Hz. UsesDefaultProfile is true only from the default
    /// branches of ResolveFromWay and ResolveFromPreset.
    /// </summary>
    public sealed record DriverSafeRange(
        double LowHz,
        double HighHz,
        FirSpeakerWayType WayType,
        string WayLabel,
        string SourceNote,
        bool UsesDefaultProfile,
        FirWaySourceKind WaySourceKind);
}
