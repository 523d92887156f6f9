/*
 * Converts measurement data between package DTOs and in-app snapshots. Live sweep results and
 * Noise TF arrays become measurement DTOs, and MeasurementToSnapshotDto turns those into snapshot
 * DTOs. ToMeasurementSnapshot and FromMeasurementSnapshot then convert between snapshot DTOs and
 * MeasurementSnapshot. Every array is cloned or newly built on the way through, so a result shares
 * no arrays with its source. MatchesProfileFilter decides which snapshot DTOs an export keeps, and
 * GetApplicationVersion supplies the header version text.
 */
using System;
using System.Linq;
using MineLix.Models;
using MineLix.Models.MeasurementPackage;

namespace MineLix.Services.MeasurementPackage;

/// <summary>Maps JSON/NOISETF package DTOs to <see cref="MeasurementSnapshot"/>.</summary>
public static class GalbevelMeasurementSessionMapper
{
    /// <summary>Executable version for export/import headers.</summary>
    public static string GetApplicationVersion()
    {
        // A missing version or any failure reading it yields "0.0.0" instead of an exception.
        try
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }

    public static MeasurementSnapshot ToMeasurementSnapshot(GalbevelSnapshotDto dto)
    {
        // FullSub has no snapshot counterpart and is shown as Full, so a round trip through
        // FromMeasurementSnapshot turns FullSub into Full. Unlisted values become Unknown.
        var profile = dto.MeasurementProfile switch
        {
            GalbevelMeasurementProfileDto.Full => SnapshotMeasurementProfile.Full,
            GalbevelMeasurementProfileDto.Sub => SnapshotMeasurementProfile.Sub,
            GalbevelMeasurementProfileDto.FullSub => SnapshotMeasurementProfile.Full,
            _ => SnapshotMeasurementProfile.Unknown
        };
        var role = dto.SnapshotRole switch
        {
            GalbevelSnapshotRoleDto.FullReference => SnapshotDisplayRole.FullReference,
            GalbevelSnapshotRoleDto.SubAdjust => SnapshotDisplayRole.SubAdjust,
            _ => SnapshotDisplayRole.None
        };

        // The id is read first as 32 hex digits without hyphens, the form FromMeasurementSnapshot
        // writes, then in any format Guid.TryParse accepts. An unreadable id gets a fresh Guid, so
        // repeated imports of the same DTO get different ids.
        if (!Guid.TryParseExact(dto.SnapshotId, "N", out var gid) && !Guid.TryParse(dto.SnapshotId, out gid))
            gid = Guid.NewGuid();

        // Blank mode text falls back to the type's enum name, or to "Noise TF" when the type is
        // Unknown. For example, a NoiseTf type gives "NoiseTf", which FromMeasurementSnapshot
        // still maps back. Delay prefers the effective delay over the found one. Phase values
        // without their own grid reuse the magnitude grid. RawPointCount uses the display count
        // only when RawMagnitudeDb is null; an empty raw array gives 0.
        var snap = new MeasurementSnapshot
        {
            Id = gid,
            Name = dto.DisplayName,
            TimestampUtc = dto.TimestampUtc,
            ColorArgb = dto.ColorArgb,
            IsVisible = dto.IsVisible,
            MeasurementMode = !string.IsNullOrWhiteSpace(dto.MeasurementMode)
                ? dto.MeasurementMode
                : (dto.MeasurementType != GalbevelMeasurementTypeDto.Unknown ? dto.MeasurementType.ToString() : "Noise TF"),
            DelayMs = dto.Delay.EffectiveDelayMs ?? dto.Delay.FoundDelayMs,
            PolarityLine = dto.PolarityResult ?? "",
            Correlation = dto.Correlation,
            MagnitudeFrequenciesHz = (double[])dto.FrequencyHz.Clone(),
            MagnitudeDb = (double[])dto.MagnitudeDb.Clone(),
            PhaseFrequenciesHz = dto.PhaseFrequencyHz is { Length: > 0 } pf
                ? (double[])pf.Clone()
                : dto.PhaseDeg is { Length: > 0 }
                    ? (double[])dto.FrequencyHz.Clone()
                    : null,
            PhaseDegrees = dto.PhaseDeg is { Length: > 0 } ph ? (double[])ph.Clone() : null,
            RawPhaseDegrees = dto.RawPhaseDeg is { Length: > 0 } rawPh ? (double[])rawPh.Clone() : null,
            CoherenceGamma2 = dto.Coherence01 is { Length: > 0 } gam ? (double[])gam.Clone() : null,
            RawMagnitudeFrequenciesHz = dto.RawMagnitudeFrequencyHz is { Length: > 0 } rf ? (double[])rf.Clone() : null,
            RawMagnitudeDb = dto.RawMagnitudeDb is { Length: > 0 } rdb ? (double[])rdb.Clone() : null,
            MeasurementProfile = profile,
            DisplayRole = role,
            NoiseTfGenerationId = dto.NoiseTfGenerationId,
            NoiseTfSessionId = dto.NoiseTfSessionId,
            MicDigitalTrimDbAtCapture = dto.MicDigitalTrimDbAtCapture,
            RefDigitalTrimDbAtCapture = dto.RefDigitalTrimDbAtCapture,
            NoiseTfEffectiveDelayMsAtCapture = dto.Delay.EffectiveDelayMs,
            NoiseTfPhaseDisplayModeAtCapture = Enum.TryParse<NoiseTfPhaseDisplayMode>(dto.NoiseTfPhaseDisplayModeAtCapture, out var pdm) ? pdm : null,
            NoiseTfLockedPhaseConventionAtCapture = Enum.TryParse<Services.Analysis.PhaseCompensationConvention>(dto.NoiseTfLockedPhaseConventionAtCapture, out var pcc) ? pcc : null,
            DisplayPointCount = dto.FrequencyHz.Length,
            RawPointCount = dto.RawMagnitudeDb?.Length ?? dto.FrequencyHz.Length
        };
        return snap;
    }

    /// <summary>
    /// Inverse of <see cref="ToMeasurementSnapshot"/>: clones every array into a package DTO. The
    /// type comes from the mode text ("Noise TF", "Sweep" or an enum name), else Unknown.
    /// </summary>
    public static GalbevelSnapshotDto FromMeasurementSnapshot(MeasurementSnapshot snap)
    {
        // Removing spaces and ignoring case lets "Noise TF", "NoiseTF" and "noisetf" all map to
        // NoiseTf. Any other text, such as "Sweep", must match an enum name ignoring case, or the
        // type is Unknown.
        var mode = snap.MeasurementMode ?? "";
        var type = mode.Replace(" ", "", StringComparison.Ordinal) switch
        {
            var m when m.Equals("NoiseTF", StringComparison.OrdinalIgnoreCase) => GalbevelMeasurementTypeDto.NoiseTf,
            var m when Enum.TryParse<GalbevelMeasurementTypeDto>(m, true, out var parsed) => parsed,
            _ => GalbevelMeasurementTypeDto.Unknown
        };
        // Blank mode and empty polarity text are stored as null. The effective delay prefers the
        // value recorded at capture and falls back to DelayMs, which is also written as the found
        // delay.
        return new GalbevelSnapshotDto
        {
            SnapshotId = snap.Id.ToString("N"),
            DisplayName = snap.Name,
            TimestampUtc = snap.TimestampUtc,
            MeasurementType = type,
            MeasurementMode = string.IsNullOrWhiteSpace(mode) ? null : mode,
            MeasurementProfile = snap.MeasurementProfile switch
            {
                SnapshotMeasurementProfile.Full => GalbevelMeasurementProfileDto.Full,
                SnapshotMeasurementProfile.Sub => GalbevelMeasurementProfileDto.Sub,
                _ => GalbevelMeasurementProfileDto.Unknown
            },
            SnapshotRole = snap.DisplayRole switch
            {
                SnapshotDisplayRole.FullReference => GalbevelSnapshotRoleDto.FullReference,
                SnapshotDisplayRole.SubAdjust => GalbevelSnapshotRoleDto.SubAdjust,
                _ => GalbevelSnapshotRoleDto.None
            },
            ColorArgb = snap.ColorArgb,
            IsVisible = snap.IsVisible,
            FrequencyHz = (double[])snap.MagnitudeFrequenciesHz.Clone(),
            MagnitudeDb = (double[])snap.MagnitudeDb.Clone(),
            PhaseFrequencyHz = snap.PhaseFrequenciesHz is { Length: > 0 } pf ? (double[])pf.Clone() : null,
            PhaseDeg = snap.PhaseDegrees is { Length: > 0 } ph ? (double[])ph.Clone() : null,
            RawPhaseDeg = snap.RawPhaseDegrees is { Length: > 0 } rawPh ? (double[])rawPh.Clone() : null,
            Coherence01 = snap.CoherenceGamma2 is { Length: > 0 } gam ? (double[])gam.Clone() : null,
            RawMagnitudeFrequencyHz = snap.RawMagnitudeFrequenciesHz is { Length: > 0 } rf ? (double[])rf.Clone() : null,
            RawMagnitudeDb = snap.RawMagnitudeDb is { Length: > 0 } rdb ? (double[])rdb.Clone() : null,
            PolarityResult = string.IsNullOrEmpty(snap.PolarityLine) ? null : snap.PolarityLine,
            Correlation = snap.Correlation,
            NoiseTfGenerationId = snap.NoiseTfGenerationId,
            NoiseTfSessionId = snap.NoiseTfSessionId,
            MicDigitalTrimDbAtCapture = snap.MicDigitalTrimDbAtCapture,
            RefDigitalTrimDbAtCapture = snap.RefDigitalTrimDbAtCapture,
            NoiseTfPhaseDisplayModeAtCapture = snap.NoiseTfPhaseDisplayModeAtCapture?.ToString(),
            NoiseTfLockedPhaseConventionAtCapture = snap.NoiseTfLockedPhaseConventionAtCapture?.ToString(),
            Delay = new GalbevelDelayMetadataDto
            {
                FoundDelayMs = snap.DelayMs,
                EffectiveDelayMs = snap.NoiseTfEffectiveDelayMsAtCapture ?? snap.DelayMs
            }
        };
    }

    public static GalbevelSnapshotDto MeasurementToSnapshotDto(GalbevelMeasurementDto m)
    {
        // A blank id gets a new Guid in the hyphen-free "N" form, a blank name becomes
        // "Measurement", and a missing colour takes a fixed default ARGB value. The NoiseTf and
        // Sweep types get the spaced mode texts "Noise TF" and "Sweep", and other types keep their
        // enum names. When phase exists, the phase grid is a copy of the magnitude grid, because a
        // measurement DTO carries one grid. Raw arrays and capture trims are not carried over.
        var color = m.SnapshotColorArgb ?? 0xFF3366FFu;
        var snap = new GalbevelSnapshotDto
        {
            SnapshotId = string.IsNullOrWhiteSpace(m.MeasurementId) ? Guid.NewGuid().ToString("N") : m.MeasurementId,
            DisplayName = string.IsNullOrWhiteSpace(m.DisplayName) ? "Measurement" : m.DisplayName,
            TimestampUtc = m.TimestampUtc,
            MeasurementType = m.MeasurementType,
            MeasurementMode = m.MeasurementType switch
            {
                GalbevelMeasurementTypeDto.NoiseTf => "Noise TF",
                GalbevelMeasurementTypeDto.Sweep => "Sweep",
                _ => m.MeasurementType.ToString()
            },
            MeasurementProfile = m.MeasurementProfile,
            SnapshotRole = m.SnapshotRole,
            ColorArgb = color,
            IsVisible = m.SnapshotVisibleDefault,
            FrequencyHz = (double[])m.FrequencyHz.Clone(),
            MagnitudeDb = (double[])m.MagnitudeDb.Clone(),
            PhaseFrequencyHz = m.PhaseDeg is { Length: > 0 } ? (double[])m.FrequencyHz.Clone() : null,
            PhaseDeg = m.PhaseDeg is { Length: > 0 } ? (double[])m.PhaseDeg.Clone() : null,
            Coherence01 = m.Coherence01 is { Length: > 0 } ? (double[])m.Coherence01.Clone() : null,
            PolarityResult = m.PolarityResult,
            Delay = m.Delay,
            SmoothingSetting = m.SmoothingSetting
        };
        return snap;
    }

    public static GalbevelMeasurementDto FromSweepResult(SweepMeasurementResult result, string displayName, GalbevelMeasurementSettingsDto? settings = null)
    {
        // Phase is converted from radians to degrees, so π/2 becomes 90. The absolute alignment
        // correlation serves as delay confidence and is labelled "LabTrusted" at 0.75 or more,
        // else "Preview"; for example, −0.8 gives 0.8 and LabTrusted. Found and effective delay
        // are the same value, and the default settings truncate the sample rate to an int. Profile
        // stays Unknown, so MatchesProfileFilter keeps it whenever any profile option is on.
        var dto = new GalbevelMeasurementDto
        {
            MeasurementId = Guid.NewGuid().ToString("N"),
            DisplayName = displayName,
            MeasurementType = GalbevelMeasurementTypeDto.Sweep,
            MeasurementProfile = GalbevelMeasurementProfileDto.Unknown,
            TimestampUtc = DateTime.UtcNow,
            FrequencyHz = (double[])result.FrequenciesHz.Clone(),
            MagnitudeDb = (double[])result.MagnitudeDb.Clone(),
            PhaseDeg = result.PhaseRadians is { Length: > 0 } pr
                ? pr.Select(r => r * 180.0 / Math.PI).ToArray()
                : null,
            Coherence01 = result.MagnitudeCoherenceGamma2 is { Length: > 0 } g ? (double[])g.Clone() : null,
            PolarityResult = null,
            Delay = new GalbevelDelayMetadataDto
            {
                FoundDelayMs = result.TotalMeasuredDelayMs,
                EffectiveDelayMs = result.TotalMeasuredDelayMs,
                CandidateConfidence01 = Math.Abs(result.AlignmentCorrelation),
                CandidateTrust = Math.Abs(result.AlignmentCorrelation) >= 0.75 ? "LabTrusted" : "Preview",
                DelayFinderType = GalbevelDelayFinderTypeDto.Sweep,
                WasDelayCompensated = true
            },
            Settings = settings ?? new GalbevelMeasurementSettingsDto
            {
                SampleRate = (int)result.SampleRate,
                FftSize = result.DeconvolutionFftSize,
                GeneratorType = "LogSweep"
            }
        };
        return dto;
    }

    /// <summary>
    /// Null or empty phase and coherence arrays both become null. Without explicit delay metadata,
    /// only Sub uses the Sub finder type; Full and FullSub use Full.
    /// </summary>
    public static GalbevelMeasurementDto FromLiveNoiseTfArrays(
        double[] freqHz,
        double[] magDb,
        double[] phaseDeg,
        double[] coherence,
        string displayName,
        GalbevelMeasurementProfileDto profile,
        GalbevelDelayMetadataDto? delay = null,
        GalbevelMeasurementSettingsDto? settings = null)
    {
        // freqHz and magDb are cloned without a null check, so both must be non-null. A
        // caller-supplied delay keeps its own finder type. Default settings record a pink noise
        // generator with the NoiseTf quality profile.
        var dto = new GalbevelMeasurementDto
        {
            MeasurementId = Guid.NewGuid().ToString("N"),
            DisplayName = displayName,
            MeasurementType = GalbevelMeasurementTypeDto.NoiseTf,
            MeasurementProfile = profile,
            TimestampUtc = DateTime.UtcNow,
            FrequencyHz = (double[])freqHz.Clone(),
            MagnitudeDb = (double[])magDb.Clone(),
            PhaseDeg = phaseDeg is { Length: > 0 } ? (double[])phaseDeg.Clone() : null,
            Coherence01 = coherence is { Length: > 0 } ? (double[])coherence.Clone() : null,
            Delay = delay ?? new GalbevelDelayMetadataDto
            {
                DelayFinderType = profile == GalbevelMeasurementProfileDto.Sub ? GalbevelDelayFinderTypeDto.Sub : GalbevelDelayFinderTypeDto.Full
            },
            Settings = settings ?? new GalbevelMeasurementSettingsDto
            {
                GeneratorType = "PinkNoise",
                QualityProfile = "NoiseTf"
            }
        };
        return dto;
    }

    /// <summary>
    /// Unknown or unlisted profiles are kept whenever any of the three profile options is on. For
    /// example, a sweep-derived snapshot with profile Unknown is still exported when only Sub
    /// snapshots are enabled.
    /// </summary>
    public static bool MatchesProfileFilter(GalbevelSnapshotDto snap, GalbevelMeasurementExportOptions options) =>
        snap.MeasurementProfile switch
        {
            GalbevelMeasurementProfileDto.Full => options.IncludeFullSnapshots,
            GalbevelMeasurementProfileDto.Sub => options.IncludeSubSnapshots,
            GalbevelMeasurementProfileDto.FullSub => options.IncludeFullSubSnapshots,
            _ => options.IncludeFullSnapshots || options.IncludeSubSnapshots || options.IncludeFullSubSnapshots
        };
}
