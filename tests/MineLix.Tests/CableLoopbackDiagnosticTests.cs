/*
 * Checks the OUT→IN diagnostic by giving CableLoopbackDiagnosticHelper.Analyze two synthetic
 * two-second channels, with channel 1 as the mic and channel 0 as the excitation output. Each row
 * asserts whether the baseline may be saved and which verdict text comes first.
 */
using MineLix.Services.CableTest;

namespace MineLix.Tests;

/// <summary>The OUT→IN diagnostic that must pass before the loopback calibration (job 17).</summary>
public class CableLoopbackDiagnosticTests
{
    private const int Sr = 48000;

    /// <summary>Two seconds at the diagnostic level (−18 dBFS): the 1 kHz tone, a 3 kHz tone, or silence.</summary>
    private static float[] Signal(string kind) => TestSignals.Sine(
        kind == "tone" ? CableLoopbackDiagnosticToneSpec.FrequencyHz : 3000,
        kind == "silent" ? 0 : Math.Pow(10, CableLoopbackDiagnosticToneSpec.LevelDbFs / 20), 2);

    [Theory]
    [InlineData("silent", "tone", true, CableLoopbackDiagnosticHelper.CleanToneVerdictVi)]
    [InlineData("tone", "silent", false, CableLoopbackDiagnosticHelper.LeftChannelHasToneHintVi)]
    [InlineData("silent", "tone3k", false, CableLoopbackDiagnosticHelper.SignalPresentButNo1kHintVi)]
    public void OnlyACleanToneOnTheMicChannelAllowsTheCalibration(string ch0Kind, string ch1Kind, bool allowed, string verdict)
    {
        // The amplitude is 10^(L/20) for the spec level L, so −18 dBFS gives about 0.126. "silent"
        // gets amplitude 0, and "tone3k" falls through to the 3 kHz branch.
        var ch0 = Signal(ch0Kind);
        var ch1 = Signal(ch1Kind);

        var result = CableLoopbackDiagnosticHelper.Analyze(
            ch0, ch1, Sr,
            CableLoopbackDiagnosticHelper.ComputePeakAbs(ch0),
            CableLoopbackDiagnosticHelper.ComputePeakAbs(ch1),
            selectedMicChannelIndex: 1,
            excitationOutputChannelIndex: 0);

        Assert.Equal(allowed, result.AllowsBaselineSave);
        Assert.Equal(verdict, result.PrimaryVerdict);
    }
}
