/*
 * Holds the single current Auto EQ target for a session, with its status and last error. Every way
 * of setting a curve goes through TrySetCurve: loading a file, the built-in default, or drawn
 * points. TrySetCurve validates with AutoEqTargetCurveValidator and on failure drops the current
 * target and marks it Invalid. On success it stores a new curve with a SHA-256 based fingerprint,
 * which changes whenever the name, source, smoothing hint or any point changes. Saving writes the
 * current points back through CustomTargetCurveService, and ClearTarget returns to the Missing
 * state.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
using MineLix.Models;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Session-level Auto EQ target selection and persistence helpers.</summary>
public sealed class AutoEqTargetCurveManager
{
    public const string DefaultCurveName = "Default gentle house curve";
    public const string DefaultCurveNotes = "Default gentle house curve — editable.";

    private readonly CustomTargetCurveService _fileService;
    private AutoEqTargetCurve? _currentTarget;
    private AutoEqTargetCurveStatus _status = AutoEqTargetCurveStatus.Missing;
    private string? _lastErrorMessage;

    public AutoEqTargetCurveManager(CustomTargetCurveService? fileService = null)
    {
        // A null argument gets a fresh default file service, so file reading and writing always
        // has somewhere to go.
        _fileService = fileService ?? new CustomTargetCurveService();
    }

    public AutoEqTargetCurve? CurrentTarget => _currentTarget;
    /// <summary>
    /// Revalidates the stored arrays on each read instead of relying on Status.
    /// </summary>
    public bool IsTargetReady => _currentTarget != null && AutoEqTargetCurveValidator.IsReady(_currentTarget);
    public AutoEqTargetCurveStatus Status => _status;
    public string? LastErrorMessage => _lastErrorMessage;

    public bool LoadTarget(string filePath)
    {
        // A failed load discards any previously held target, so a bad file leaves no curve rather
        // than the old one.
        if (!_fileService.TryLoadFromFile(filePath, out var curve, out var error, out _))
        {
            _currentTarget = null;
            _status = AutoEqTargetCurveStatus.Invalid;
            _lastErrorMessage = error ?? "Could not load target file.";
            return false;
        }

        // The extension is lower-cased, so ".CSV" and ".TXT" also map to Imported. Every other
        // extension (the JSON this manager saves) is recorded as Loaded.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        var source = ext is ".csv" or ".txt"
            ? AutoEqTargetCurveSourceType.Imported
            : AutoEqTargetCurveSourceType.Loaded;

        // The name stored in the file takes precedence over the file name. Anchors are split into
        // parallel frequency and gain arrays for validation.
        return TrySetCurve(
            curve!.Name ?? Path.GetFileNameWithoutExtension(filePath),
            curve.Anchors.Select(a => a.freq).ToArray(),
            curve.Anchors.Select(a => a.gainDb).ToArray(),
            source,
            notes: $"Loaded from {Path.GetFileName(filePath)}");
    }

    public bool SaveTarget(string filePath)
    {
        if (_currentTarget == null)
        {
            _lastErrorMessage = "No target curve to save.";
            return false;
        }

        // Zip stops at the shorter array, though a curve stored by TrySetCurve has already passed
        // the equal-length check.
        var points = _currentTarget.FrequencyHz.Zip(_currentTarget.TargetDb, (f, db) => (f, db)).ToList();
        if (!_fileService.TrySaveToFile(filePath, _currentTarget.Name, points, out var error))
        {
            _lastErrorMessage = error ?? "Could not save target file.";
            return false;
        }

        // A failed save leaves the target and Status untouched, and only the error message
        // changes.
        _lastErrorMessage = null;
        return true;
    }

    public bool SetDefaultTarget()
    {
        return TrySetCurve(
            DefaultCurveName,
            DefaultAnchors.Select(a => a.FrequencyHz).ToArray(),
            DefaultAnchors.Select(a => a.TargetDb).ToArray(),
            AutoEqTargetCurveSourceType.Default,
            notes: DefaultCurveNotes);
    }

    /// <summary>
    /// Points are not sorted here, so drawn points must already rise strictly in frequency or
    /// validation fails.
    /// </summary>
    public bool SetDrawnTarget(string name, IReadOnlyList<(double f, double db)> points)
    {
        return TrySetCurve(
            name,
            points.Select(p => p.f).ToArray(),
            points.Select(p => p.db).ToArray(),
            AutoEqTargetCurveSourceType.Drawn);
    }

    public void ClearTarget()
    {
        _currentTarget = null;
        _status = AutoEqTargetCurveStatus.Missing;
        _lastErrorMessage = null;
    }

    /// <summary>
    /// Returns null when no target is set, otherwise the hex fingerprint computed when the target
    /// was set.
    /// </summary>
    public string? BuildTargetFingerprint() => _currentTarget?.Fingerprint;

    private bool TrySetCurve(
        string name,
        double[] frequencyHz,
        double[] targetDb,
        AutoEqTargetCurveSourceType sourceType,
        string? notes = null,
        string smoothingHint = "1/6 oct")
    {
        if (!AutoEqTargetCurveValidator.TryValidate(frequencyHz, targetDb, out var error))
        {
            _currentTarget = null;
            _status = AutoEqTargetCurveStatus.Invalid;
            _lastErrorMessage = error;
            return false;
        }

        var now = DateTime.UtcNow;
        // Creation time carries over from whatever target was held before, so replacing a curve
        // keeps the earlier CreatedAtUtc and only ModifiedAtUtc moves. After a failed set there is
        // no previous target, so the time restarts.
        var created = _currentTarget?.CreatedAtUtc ?? now;
        var curve = new AutoEqTargetCurve
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Auto EQ Target" : name.Trim(),
            CreatedAtUtc = created,
            ModifiedAtUtc = now,
            FrequencyHz = frequencyHz,
            TargetDb = targetDb,
            SourceType = sourceType,
            SmoothingHint = smoothingHint,
            Fingerprint = ComputeFingerprint(name, sourceType, smoothingHint, frequencyHz, targetDb),
            Notes = notes,
        };

        _currentTarget = curve;
        _status = AutoEqTargetCurveStatus.Ready;
        _lastErrorMessage = null;
        return true;
    }

    /// <summary>
    /// Serialises name, source type, smoothing hint and every frequency:dB pair into one delimited
    /// string. The round-trip "R" format with invariant culture gives identical text for identical
    /// doubles on any locale. Only the first 8 bytes of the hash are kept, giving 16 hex
    /// characters. targetDb is indexed by the frequency count, so both lists must be the same
    /// length.
    /// </summary>
    internal static string ComputeFingerprint(
        string name,
        AutoEqTargetCurveSourceType sourceType,
        string smoothingHint,
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> targetDb)
    {
        var sb = new StringBuilder(256);
        sb.Append(name.Trim()).Append('|');
        sb.Append(sourceType).Append('|');
        sb.Append(smoothingHint).Append('|');
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            sb.Append(frequencyHz[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(':');
            sb.Append(targetDb[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(';');
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(hash.AsSpan(0, 8));
    }

    /// <summary>
    /// The seven anchors rise strictly from 80 Hz to 16 kHz and stay between −5 and 0 dB, so they
    /// pass every validator rule, including the 80 Hz to 12 kHz coverage check.
    /// </summary>
    private static readonly (double FrequencyHz, double TargetDb)[] DefaultAnchors =
    {
        (80, -3.0),
        (100, -1.5),
        (200, 0.0),
        (1000, 0.0),
        (4000, -1.0),
        (10000, -3.0),
        (16000, -5.0),
    };
}
