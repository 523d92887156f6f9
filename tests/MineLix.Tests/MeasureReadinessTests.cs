/*
 * Checks that measurement readiness survives a round trip through the user settings, and that
 * acoustic readiness depends on both the electrical loopback pass and the DSP path pass.
 * CaptureToSettings writes the state into settings, and ApplyFromSettings reads it back into a
 * target state.
 */
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Tests;

public class MeasureReadinessTests
{
    [Fact]
    public void ReadinessSurvivesSettingsRoundTripAndNeedsBothPasses()
    {
        var fp = new MeasurementIoFingerprint("WASAPI", "out", "in", 48000, "Auto");
        var state = new MeasurementReadinessState();
        state.ElectricalLoopback.Status = ValidationStatusKind.Pass;
        state.ElectricalLoopback.IoFingerprint = fp;
        state.DspPath.Status = ValidationStatusKind.LabPass;
        state.DspPath.IrPeakDelayMs = 4.25;
        // A full Pass on the loopback with only a LabPass on the DSP path gives Warning, not a
        // ready state.
        Assert.Equal(AcousticMeasurementReadinessKind.Warning, state.ComputeAcousticReadiness());

        var settings = new UserAppSettings();
        MeasurementReadinessPersistence.CaptureToSettings(state, settings);
        var restored = new MeasurementReadinessState();
        MeasurementReadinessPersistence.ApplyFromSettings(settings, restored);
        Assert.Equal(ValidationStatusKind.Pass, restored.ElectricalLoopback.Status);
        Assert.Equal(fp, restored.ElectricalLoopback.IoFingerprint);
        Assert.Equal(ValidationStatusKind.LabPass, restored.DspPath.Status);
        Assert.Equal(4.25, restored.DspPath.IrPeakDelayMs);

        // Unreadable saved JSON leaves nothing validated, so acoustic measurement stays blocked.
        settings.MeasurementReadinessJson = "{ not json";
        // This is applied onto the already restored state, so Blocked shows that the corrupt JSON
        // drops the passes that were restored earlier.
        MeasurementReadinessPersistence.ApplyFromSettings(settings, restored);
        Assert.Equal(AcousticMeasurementReadinessKind.Blocked, restored.ComputeAcousticReadiness());
    }
}
