/*
 * Holds two validation records, electrical loopback and DSP path, and turns their statuses into an
 * acoustic readiness level and a reason text for the user. A caller first runs
 * ExpireIfFingerprintMismatch with the current I/O fingerprint so that stale verdicts become
 * Expired. It then reads ComputeAcousticReadiness or BuildAcousticReadinessReason, and both treat
 * Expired the same as Unknown. ClearAllValidations resets both records to Unknown and drops their
 * fingerprint, time and verdict text.
 */
using MineLix.Services.Ui;

namespace MineLix.Models;

public sealed class MeasurementReadinessState
{
    public ElectricalLoopbackValidationRecord ElectricalLoopback { get; set; } = new();
    public DspPathValidationRecord DspPath { get; set; } = new();

    /// <summary>
    /// Only finished verdicts are expired: Pass or Fail, plus LabPass on the DSP path. Records that
    /// are Unknown or already Expired are left as they are, so a record that was never validated
    /// stays Unknown.
    /// </summary>
    public void ExpireIfFingerprintMismatch(MeasurementIoFingerprint current)
    {
        if (ElectricalLoopback.Status is ValidationStatusKind.Pass or ValidationStatusKind.Fail &&
            !MeasurementReadinessFingerprintHelper.Matches(ElectricalLoopback.IoFingerprint, current))
            ElectricalLoopback.Status = ValidationStatusKind.Expired;

        if (DspPath.Status is ValidationStatusKind.Pass or ValidationStatusKind.Fail or ValidationStatusKind.LabPass &&
            !MeasurementReadinessFingerprintHelper.Matches(DspPath.IoFingerprint, current))
            DspPath.Status = ValidationStatusKind.Expired;
    }

    public void ClearAllValidations()
    {
        ElectricalLoopback.Status = ValidationStatusKind.Unknown;
        ElectricalLoopback.IoFingerprint = null;
        ElectricalLoopback.ValidatedAtUtc = null;
        ElectricalLoopback.VerdictSummary = null;
        DspPath.Status = ValidationStatusKind.Unknown;
        DspPath.IoFingerprint = null;
        DspPath.ValidatedAtUtc = null;
        DspPath.VerdictSummary = null;
        DspPath.FailureDetail = null;
    }

    /// <summary>
    /// Loopback gates everything, so any loopback status other than Pass gives Blocked. With
    /// loopback Pass, only DSP Pass gives Ready, while a DSP status of Unknown, Expired, Fail or
    /// LabPass gives Warning.
    /// </summary>
    public AcousticMeasurementReadinessKind ComputeAcousticReadiness()
    {
        var loopback = EffectiveStatus(ElectricalLoopback.Status);
        var dsp = EffectiveStatus(DspPath.Status);
        if (loopback != ValidationStatusKind.Pass)
            return AcousticMeasurementReadinessKind.Blocked;
        if (dsp == ValidationStatusKind.Pass)
            return AcousticMeasurementReadinessKind.Ready;
        return AcousticMeasurementReadinessKind.Warning;
    }

    /// <summary>
    /// Checks run in a fixed order so the first blocking cause wins: all loopback cases come first,
    /// then the DSP path cases. Statuses are read through EffectiveStatus, the same way
    /// ComputeAcousticReadiness reads them.
    /// </summary>
    public string BuildAcousticReadinessReason()
    {
        var lb = EffectiveStatus(ElectricalLoopback.Status);
        var dsp = EffectiveStatus(DspPath.Status);
        if (lb == ValidationStatusKind.Unknown)
            return dsp == ValidationStatusKind.Pass
                ? "DSP path OK. Acoustic blocked until Electrical Loopback PASS."
                : "Electrical loopback chưa được xác nhận — chạy Run Electrical Loopback trước.";
        if (lb == ValidationStatusKind.Expired)
            return "I/O config changed — validation EXPIRED; re-run Electrical loopback and DSP path.";
        if (lb == ValidationStatusKind.Fail)
            return "Electrical loopback FAIL — sửa soundcard/cable/capture trước khi đo mic.";
        if (dsp == ValidationStatusKind.Unknown)
            return "DSP path chưa được xác nhận — chạy Run DSP Path Validation.";
        if (dsp == ValidationStatusKind.Expired)
            return "I/O config changed — validation EXPIRED; re-run Electrical loopback and DSP path.";
        if (dsp == ValidationStatusKind.Fail)
            return "DSP path FAIL — sửa routing/TF qua processor trước khi đo mic trusted.";
        if (dsp == ValidationStatusKind.LabPass)
            return "DSP path LAB PASS — Lab FIR allowed; Official FIR/DALVEVO locked until level trusted.";
        if (lb == ValidationStatusKind.Pass && dsp == ValidationStatusKind.Pass)
            return "Electrical loopback và DSP path đều PASS — acoustic measurement có thể trusted.";
        return "Validation chưa đủ để đo mic trusted.";
    }

    /// <summary>
    /// Folds Expired into Unknown so an invalidated verdict counts the same as one that was never
    /// run.
    /// </summary>
    private static ValidationStatusKind EffectiveStatus(ValidationStatusKind status) =>
        status == ValidationStatusKind.Expired ? ValidationStatusKind.Unknown : status;
}
