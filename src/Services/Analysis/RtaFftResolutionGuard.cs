namespace MineLix.Services.Analysis;

/// <summary>Kiểm tra độ phân giải tần số đáy vs dải mục tiêu (không tự đổi cấu hình).</summary>
public static class RtaFftResolutionGuard
{
    public static double EstimateReliableMinHz(int fftSize, double sampleRateHz, int octaveFraction)
    {
        if (fftSize < 64 || sampleRateHz <= 0 || octaveFraction < 1)
            return double.PositiveInfinity;
        var binHz = sampleRateHz / fftSize;
        var loEdge = binHz * Math.Pow(2, 1.0 / octaveFraction);
        // The larger of three bins and twice the band's low edge. At 48 kHz with an 8192 FFT at
        // 1/3 octave, one bin is 5.86 Hz and twice the low edge is 14.76 Hz, so the result is
        // 17.58 Hz.
        return Math.Max(binHz * 3, loEdge * 2);
    }

    public static bool IsResolutionAcceptable(
        int fftSize,
        double sampleRateHz,
        int octaveFraction,
        double targetMinHz = 20.0)
    {
        var estimated = EstimateReliableMinHz(fftSize, sampleRateHz, octaveFraction);
        // Allows 50% margin, so a 20 Hz target accepts up to 30 Hz. Invalid inputs return infinity
        // and always fail.
        return estimated <= targetMinHz * 1.5;
    }
}
