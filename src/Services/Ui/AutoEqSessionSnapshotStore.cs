using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Ui;

/// <summary>
/// The stored measurement snapshot of each Auto EQ wizard step (at most one a step), and the
/// session fingerprint built from them.
/// </summary>
public sealed class AutoEqSessionSnapshotStore
{
    private readonly Dictionary<AutoEqWizardStep, AutoEqMeasurementSnapshot> _snapshots = new();

    public AutoEqMeasurementSnapshot? GetStepSnapshot(AutoEqWizardStep step) =>
        _snapshots.TryGetValue(step, out var snapshot) ? snapshot : null;

    public bool HasStepSnapshot(AutoEqWizardStep step) => _snapshots.ContainsKey(step);

    /// <summary>Replaces any snapshot stored for the snapshot's own step.</summary>
    public void SaveStepSnapshot(AutoEqMeasurementSnapshot snapshot) => _snapshots[snapshot.Step] = snapshot;

    public void ClearStepSnapshot(AutoEqWizardStep step) => _snapshots.Remove(step);

    /// <summary>Removes the snapshot of this step and of every later step.</summary>
    public void InvalidateFromStep(AutoEqWizardStep step)
    {
        foreach (var stored in _snapshots.Keys.Where(s => s >= step).ToList())
            _snapshots.Remove(stored);
    }

    /// <summary>Does nothing when the step has no snapshot.</summary>
    public void SetStepWarningAccepted(AutoEqWizardStep step, bool accepted)
    {
        if (_snapshots.TryGetValue(step, out var snapshot))
            _snapshots[step] = snapshot with { WarningAccepted = accepted };
    }

    /// <summary>
    /// Hash of the inputs and of every step's snapshot fingerprint in step order (a missing step
    /// counts as "none"), so a retake, a new target, calibration or FIR state changes it. 16 hex
    /// characters.
    /// </summary>
    public string BuildSessionFingerprint(AutoEqSessionFingerprintInputs inputs)
    {
        var sb = new StringBuilder(256);
        sb.Append("target=").Append(inputs.TargetCurveFingerprint ?? "none").Append('|');
        sb.Append("mic=").Append(inputs.MicCalibrationFingerprint ?? "none").Append('|');
        sb.Append("micBypass=").Append(inputs.MicCalibrationBypassed).Append('|');
        sb.Append("fir=").Append(inputs.FirVerifyFingerprint ?? "none").Append('|');
        sb.Append("firBypass=").Append(inputs.FirBypassed).Append('|');
        sb.Append("smoothing=").Append(inputs.Smoothing).Append('|');
        sb.Append("avg=").Append(inputs.AverageSeconds.ToString("R", CultureInfo.InvariantCulture)).Append('|');
        foreach (var step in Enum.GetValues<AutoEqWizardStep>())
        {
            var snapshot = GetStepSnapshot(step);
            sb.Append(step).Append('=').Append(snapshot?.Fingerprint ?? "none").Append(';');
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(hash.AsSpan(0, 8));
    }
}
