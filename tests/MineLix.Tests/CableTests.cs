/*
 * Tests the cable sweep path from start to finish. Run builds the plan's log sweep, scales it,
 * passes it through a lambda that plays the cable, and lays it into a delayed stereo capture.
 * CableSweepTestService.Analyze then judges the reference against the mic channel. Other tests
 * cover the loopback calibration store (creation, session matching, settings round trip), the
 * delay enrichment that takes a stored offset off the raw delay, the verdict threshold for band
 * loss, and the external DSP delay measured between two captured channels.
 */
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.CableTest;

namespace MineLix.Tests;

/// <summary>Cable test, cable sweep test and its loopback calibration (job 17).</summary>
public class CableTests
{
    private const int Sr = 48000;
    /// <summary>
    /// Index of the mic within each interleaved stereo frame.
    /// </summary>
    private const int MicChannel = 1;

    /// <summary>
    /// Builds the plan's sweep the way the view model plays it and a stereo capture: channel 0 is a
    /// straight loopback, channel 1 (the mic) goes through the cable under test, delayed.
    /// </summary>
    private static (float[] Reference, float[] Mic, CableSweepTestService.SweepPlan Plan) Run(
        CableTestMode mode, Func<float[], float[]> cable, int delaySamples = 480)
    {
        var plan = CableSweepTestService.ResolvePlan(mode);
        // Generates a mono log sweep from the plan's start to end frequency over its duration,
        // then scales it in place so its peak sits at the plan's level.
        var sweep = new SignalGeneratorService(1).GenerateLogSweep(plan.StartHz, plan.EndHz, plan.DurationSeconds, Sr, 1);
        CableSweepTestService.ScaleInterleavedToPeakDbFs(sweep, plan.LevelDbFs);
        var through = cable(sweep);
        // Frames cover the lead-in delay, the sweep and the capture tail. The default 480 samples
        // give a 10 ms lead-in at 48 kHz.
        int frames = delaySamples + sweep.Length + (int)(Sr * CableSweepTestService.CaptureTailSeconds);
        // The array starts zeroed, so the lead-in and tail stay silent. Frame n occupies indices
        // 2n and 2n+1.
        var capture = new float[frames * 2];
        for (int i = 0; i < sweep.Length; i++)
        {
            capture[(delaySamples + i) * 2] = sweep[i];
            capture[(delaySamples + i) * 2 + MicChannel] = through[i];
        }

        // The reference returned is the unshifted sweep, so the delay the analysis finds is the
        // lead-in alone.
        return (sweep, InterleavedAudioDownmix.ExtractChannel(capture, 2, MicChannel), plan);
    }

    private static float[] LowPass(float[] x, double cutoffHz)
    {
        // Two cascaded one-pole low-passes: about -12 dB/octave above the cutoff.
        double a = Math.Exp(-2 * Math.PI * cutoffHz / Sr);
        // The coefficient above is a = exp(−2π·fc/Sr), so 1500 Hz at 48 kHz gives about 0.82. The
        // clone keeps the caller's sweep intact, because the passes overwrite in place.
        var y = (float[])x.Clone();
        for (int pass = 0; pass < 2; pass++)
        {
            // State restarts at zero for each pass, so the second pass filters the first pass's
            // output afresh.
            double s = 0;
            for (int i = 0; i < y.Length; i++)
                y[i] = (float)(s = (1 - a) * y[i] + a * s);
        }

        return y;
    }

    private static CableSweepTestResult Analyze(CableTestMode mode, Func<float[], float[]> cable, int delay = 480)
    {
        var (reference, mic, plan) = Run(mode, cable, delay);
        return CableSweepTestService.Analyze(mode, reference, mic, Sr, plan, includeRawDebug: true);
    }

    [Fact]
    public void PerfectLoopbackPassesAndCalibrationTakesTheSoundcardDelayOut()
    {
        // 4800 samples at 48 kHz is 100 ms, which the assertions expect back both as the delay in
        // samples and as the raw delay in ms.
        var first = Analyze(CableTestMode.Xlr123, x => x, delay: 4800);

        Assert.Equal(CableOverallResult.Pass, first.Result);
        Assert.Equal(CablePhaseStatus.Normal, first.PhaseStatus);
        Assert.Equal(4800, first.DelaySamples);
        Assert.Equal(100.0, first.RawDelayMs, 3);

        // Loopback calibration stores the raw delay as this mode's interface offset; the next
        // result then shows a net cable delay of zero and keeps its Pass.
        var cal = CableTestCalibrationStore.CreateFromPlan(CableTestMode.Xlr123, first.RawDelayMs, Sr, "Wasapi", "out", "in");
        // The offset comes from the same 100 ms, so the net delay is 100 − 100 = 0 ms.
        var enriched = CableTestDelayCalibrationHelper.EnrichDelayPresentation(first, cal, "Wasapi", "out", "in", cal);

        Assert.True(enriched.IsCalibrationMatched);
        Assert.Equal(0.0, enriched.NetDelayMs!.Value, 3);
        Assert.Equal(CableOverallResult.Pass, enriched.Result);
    }

    [Theory]
    [InlineData("inverted")]
    [InlineData("silent")]
    [InlineData("lowpass")]
    public void FaultyCableFailsWithItsStatus(string fault)
    {
        // Each fault transforms the sweep: a polarity flip, all zeros, or the two-pole low-pass at
        // 1500 Hz that drops the top of the sweep.
        Func<float[], float[]> cable = fault switch
        {
            "inverted" => x => x.Select(v => -v).ToArray(),
            "silent" => x => new float[x.Length],
            _ => x => LowPass(x, 1500),
        };

        var r = Analyze(CableTestMode.Xlr123, cable);

        Assert.Equal(CableOverallResult.Fail, r.Result);
        switch (fault)
        {
            case "inverted":
                Assert.Equal(CablePhaseStatus.Reverse, r.PhaseStatus);
                break;
            case "silent":
                Assert.Equal(CableSignalStatus.NoSignal, r.SignalStatus);
                Assert.Equal(CableTestSignalChannelStatus.Missing, r.InSignalStatus);
                break;
            default:
                Assert.Equal(CableBandwidthStatus.Loss, r.BandwidthStatus);
                // The low-pass must pull the high band below −12 dB, deeper than the −10 dB that
                // the band-loss verdict test still rates as Check.
                Assert.True(r.HighBandDb < -12);
                break;
        }
    }

    [Fact]
    public void TooShortCaptureFailsWithoutAnalysis()
    {
        var plan = CableSweepTestService.ResolvePlan(CableTestMode.Signal2Wire);
        // 100 silent samples are far shorter than the plan's sweep, so Analyze returns Fail with
        // its note.
        var r = CableSweepTestService.Analyze(CableTestMode.Signal2Wire, new float[100], new float[100], Sr, plan);

        Assert.Equal(CableOverallResult.Fail, r.Result);
        Assert.Equal("Insufficient capture data.", r.Notes);
    }

    [Fact]
    public void SweepLongerThanTheLargestFftIsStillAnalysed()
    {
        // 3 s at 48 kHz is 144,000 samples, past the 131,072-point FFT cap.
        var sweep = new SignalGeneratorService(1).GenerateLogSweep(20, 20000, 3.0, Sr, 1);

        // The sweep is compared with itself, so every finite bin of the transfer should lie near 0
        // dB. Only non-finite bins are left out of the check.
        var t = CableSweepTransferAnalyzer.AnalyzeTransfer(sweep, sweep, Sr, 20, 20000);

        Assert.NotEmpty(t.FrequencyHz);
        Assert.All(t.MagnitudeDb.Where(double.IsFinite), m => Assert.InRange(m, -1.0, 1.0));
    }

    [Theory]
    [InlineData("Asio", "out", "in", Sr, false)]    // other backend
    [InlineData("Wasapi", "out2", "in", Sr, false)]  // other output device
    [InlineData("Wasapi", "out", "in", 44100, false)] // other sample rate
    [InlineData("WASAPI", "OUT", "IN", Sr, true)]     // names compare without case
    public void CalibrationAppliesOnlyToTheSessionItWasTakenIn(string backend, string output, string input, int sr, bool matches)
    {
        // The calibration is taken for Speaker12 at 48 kHz on Wasapi "out"→"in". Each row changes
        // one field, and only the row that differs in letter case still matches.
        var cal = CableTestCalibrationStore.CreateFromPlan(CableTestMode.Speaker12, 5.0, Sr, "Wasapi", "out", "in");

        Assert.Equal(matches, CableTestCalibrationStore.MatchesSession(cal, CableTestMode.Speaker12, backend, output, input, sr));
    }

    [Fact]
    public void MismatchedCalibrationTurnsAPassIntoCheck()
    {
        var pass = Analyze(CableTestMode.Xlr123, x => x);
        // This 10 ms offset is recorded on Asio, while the session passed below runs on Wasapi, so
        // the calibration cannot match.
        var otherCard = CableTestCalibrationStore.CreateFromPlan(CableTestMode.Xlr123, 10.0, Sr, "Asio", "out", "in");

        var r = CableTestDelayCalibrationHelper.EnrichDelayPresentation(pass, otherCard, "Wasapi", "out", "in");

        Assert.Equal(CableOverallResult.Check, r.Result);
        Assert.Equal(CableTestDelayCalibrationHelper.MismatchNote, r.DisplayDelayNote);
    }

    [Fact]
    public void CalibrationsSurviveTheSettingsRoundTripExceptDsp()
    {
        var byMode = new Dictionary<CableTestMode, CableTestInterfaceCalibration>
        {
            [CableTestMode.Xlr123] = CableTestCalibrationStore.CreateFromPlan(CableTestMode.Xlr123, 3.5, Sr, "Wasapi", "o", "i"),
            [CableTestMode.ExternalDsp] = CableTestCalibrationStore.CreateFromPlan(CableTestMode.ExternalDsp, 9.0, Sr, "Wasapi", "o", "i"),
        };
        var settings = new UserAppSettings();

        // WriteToSettings stores the per-mode map and also sets the single
        // CableTestInterfaceDelayOffsetMs value, here the Xlr123 offset of 3.5 ms.
        // LoadFromSettings then leaves out the ExternalDsp entry.
        CableTestCalibrationStore.WriteToSettings(settings, byMode);
        var loaded = CableTestCalibrationStore.LoadFromSettings(settings);

        Assert.Equal(new[] { CableTestMode.Xlr123 }, loaded.Keys.ToArray());
        Assert.Equal(3.5, loaded[CableTestMode.Xlr123].InterfaceDelayOffsetMs);
        Assert.Equal(3.5, settings.CableTestInterfaceDelayOffsetMs);
    }

    [Theory]
    [InlineData(-13.0, CableOverallResult.Fail)]
    [InlineData(-10.0, CableOverallResult.Check)]
    public void BandLossFailsOnlyWhenTheHighBandIsFarDown(double highBandDb, CableOverallResult expected)
    {
        // A real Pass result is reused, and only its bandwidth fields are replaced through the
        // record's with expression, so the verdict turns on HighBandDb alone.
        var pass = Analyze(CableTestMode.Signal2Wire, x => x);

        var r = CableTestVerdict.ComputeOverallVerdict(pass with { BandwidthStatus = CableBandwidthStatus.Loss, HighBandDb = highBandDb });

        Assert.Equal(expected, r.Overall);
    }

    [Fact]
    public void DspModeMeasuresTheDelayBetweenRefAndMicChannels()
    {
        var plan = CableSweepTestService.ResolvePlan(CableTestMode.ExternalDsp);
        // Both runs pass the sweep unchanged. The first run's mic channel serves as the captured
        // reference at 4800 samples, and the second run's mic channel sits at 5040.
        var (reference, refChannel, _) = Run(CableTestMode.ExternalDsp, x => x, delaySamples: 4800);
        var (_, micChannel, _) = Run(CableTestMode.ExternalDsp, x => x, delaySamples: 4800 + 240); // DSP adds 5 ms

        var r = CableSweepTestService.Analyze(CableTestMode.ExternalDsp, reference, micChannel, Sr, plan,
            capturedRefMono: refChannel);

        Assert.Equal(CableTestDspBaselineWorkflowHelper.SweepDspMethod, r.DspDelayMethod);
        // 240 samples at 48 kHz is 5 ms, and the range allows ±0.2 ms around it.
        Assert.InRange(r.IncrementalDspDelayMs!.Value, 4.8, 5.2);
    }
}
