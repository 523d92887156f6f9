/*
 * Checks an analyzer frame against a capture profile: the FFT size must equal the profile's, then
 * the bin count must equal its expected input bins. A size mismatch is reported before a bin
 * mismatch. On failure it returns false with a reason string that callers can pass to
 * LogFrameDropped for the diagnostic log.
 */
using MineLix.Models.AutoEq;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Validates raw analyzer frames against the capture grid contract.</summary>
public static class AutoEqCaptureGridGate
{
    public static bool TryValidateFrame(
        AutoEqCaptureProfile profile,
        IReadOnlyList<double> frequencyHz,
        int fftSize,
        out string dropReason)
    {
        // Cleared first so a passing frame always leaves an empty reason.
        dropReason = string.Empty;
        if (fftSize != profile.FftSize)
        {
            dropReason = $"FftSizeMismatch actual={fftSize} expected={profile.FftSize}";
            return false;
        }

        if (frequencyHz.Count != profile.ExpectedInputBins)
        {
            dropReason = $"GridNotReady inputBins={frequencyHz.Count} expectedBins={profile.ExpectedInputBins}";
            return false;
        }

        return true;
    }

    public static void LogFrameDropped(string reason, int inputBins, int expectedBins)
    {
        ZenveTecDiag.Log($"[AutoEQ] AutoEQ_FRAME_DROPPED reason={reason} inputBins={inputBins} expectedBins={expectedBins}");
    }
}
