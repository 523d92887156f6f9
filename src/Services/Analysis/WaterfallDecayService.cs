/*
 * Renders a spectral-decay image from a gated impulse response by taking Hann-windowed 1024-point
 * FFTs of successive slices and painting each slice as a column of heat colours.
 * WaterfallDecayService holds one shared WaterfallFrameBuffer, so its builds reuse the same pixel
 * array and return the same bitmap object, overwritten each time. EnsureGeometry reallocates only
 * when the size or FFT length changes. AnalyzeSliceMagnitude fills _mag, and the row loop in Build
 * reads from it.
 */
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;
using System.Windows.Media.Imaging;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis;

public static class WaterfallDecayService
{
    /// <summary>
    /// Every caller of BuildWaterfallImage shares this buffer, so an image returned earlier is
    /// repainted by the next call.
    /// </summary>
    private static readonly WaterfallFrameBuffer SharedBuffer = new();

    public static System.Windows.Media.ImageSource BuildWaterfallImage(double[] gatedImpulseResponse, double sampleRate, int width = 700, int height = 320)
        => SharedBuffer.Build(gatedImpulseResponse, sampleRate, width, height);

    /// <summary>Gọi khi session đo mới bắt đầu (tránh giữ buffer bitmap lớn giữa các lần đo).</summary>
    public static void ReleaseSharedBufferForNewSession()
        => SharedBuffer.ReleaseForNewSession();

    /// <summary>
    /// This returns an independent buffer for callers that need a bitmap the shared path will not
    /// overwrite.
    /// </summary>
    public static WaterfallFrameBuffer CreateBuffer() => new();
}

/// <summary>Giữ pixel/bitmap giữa các frame waterfall — giảm allocation sustained.</summary>
public sealed class WaterfallFrameBuffer
{
    private byte[]? _pixels;
    private Complex[]? _fft;
    private double[]? _mag;
    private WriteableBitmap? _bitmap;
    private int _width;
    private int _height;
    private int _fftSize;

    public System.Windows.Media.ImageSource Build(
        double[] gatedImpulseResponse,
        double sampleRate,
        int width = 700,
        int height = 320)
    {
        width = Math.Clamp(width, 320, 2200);
        height = Math.Clamp(height, 180, 1200);
        // An impulse response shorter than 256 samples, or a sample rate of 1000 Hz or less, gives
        // a blank all-zero image of the clamped size.
        if (gatedImpulseResponse.Length < 256 || sampleRate <= 1000)
        {
            return EnsureEmpty(width, height);
        }

        EnsureGeometry(width, height, fftSize: 1024);

        // There are at most 180 slices, with a hop of at least 4 samples. For example, a
        // 48000-sample response at width 700 gives hop 266 and (48000 - 1024) / 266 = 176 slices.
        var slices = Math.Min(width, 180);
        var hop = Math.Max(4, gatedImpulseResponse.Length / Math.Max(1, slices));
        var actualSlices = Math.Min(slices, Math.Max(1, (gatedImpulseResponse.Length - 1024) / hop));
        // If the response is too short for more than one full slice, 24 slices are used. Their
        // starts are clamped to the last sample, and the tail is zero-padded.
        if (actualSlices <= 1)
        {
            actualSlices = Math.Min(slices, 24);
        }

        Array.Clear(_pixels!, 0, _pixels!.Length);
        const double minDb = -95;
        const double maxDb = 5;
        for (var slice = 0; slice < actualSlices; slice++)
        {
            var start = Math.Min(gatedImpulseResponse.Length - 1, slice * hop);
            AnalyzeSliceMagnitude(gatedImpulseResponse, start, 1024);
            for (var row = 0; row < height; row++)
            {
                // Row 0 maps to 20 × 1000 = 20 kHz and the bottom row maps to 20 Hz, spaced
                // logarithmically.
                var logY = 1.0 - (double)row / Math.Max(1, height - 1);
                var freq = 20.0 * Math.Pow(1000.0, logY);
                // For example, at 48 kHz, 1 kHz maps to bin round(21.33) = 21. The clamp to 1..511
                // skips DC and keeps the index inside _mag.
                var bin = (int)Math.Round(freq * 1024 / sampleRate);
                bin = Math.Clamp(bin, 1, _mag!.Length - 1);
                // The unscaled FFT magnitude in dB is mapped linearly from the range -95..+5 to
                // 0..1.
                var value = Math.Clamp((20.0 * Math.Log10(Math.Max(1e-12, _mag![bin])) - minDb) / (maxDb - minDb), 0, 1);
                // Slice 0 is drawn at the right edge, and later slices move toward the left.
                var x = width - 1 - (int)Math.Round((double)slice / Math.Max(1, actualSlices - 1) * (width - 1));
                var offset = (row * width + x) * 4;
                WriteHeat(_pixels, offset, value);
            }
        }

        _bitmap!.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), _pixels, width * 4, 0);
        return _bitmap;
    }

    public void ReleaseForNewSession()
    {
        _pixels = null;
        _fft = null;
        _mag = null;
        _bitmap = null;
        // Resetting the sizes forces the next Build to reallocate every array and the bitmap.
        _width = _height = _fftSize = 0;
    }

    private System.Windows.Media.ImageSource EnsureEmpty(int width, int height)
    {
        // An fftSize of 0 leaves the FFT arrays as they are and allocates only pixels and the
        // bitmap.
        EnsureGeometry(width, height, fftSize: 0);
        Array.Clear(_pixels!, 0, _pixels!.Length);
        _bitmap!.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), _pixels, width * 4, 0);
        return _bitmap;
    }

    private void EnsureGeometry(int width, int height, int fftSize)
    {
        var needsPixels = _bitmap is null || _width != width || _height != height;
        var needsFft = fftSize > 0 && _fftSize != fftSize;
        if (!needsPixels && !needsFft)
        {
            MineLix.Services.Ui.UiPerformanceCounters.RecordWaterfallFrameBufferReuse();
            return;
        }

        // This is an approximate size for the performance counter: 4 bytes per pixel, plus 16 per
        // complex FFT slot and 8 per magnitude.
        var approxBytes = (long)width * height * 4;
        _width = width;
        _height = height;
        _pixels = new byte[width * height * 4];
        _bitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);

        if (fftSize > 0)
        {
            _fftSize = fftSize;
            _fft = new Complex[fftSize];
            _mag = new double[fftSize / 2];
            approxBytes += fftSize * 16L + (fftSize / 2) * 8L;
        }

        MineLix.Services.Ui.UiPerformanceCounters.RecordWaterfallFrameBufferCreate(approxBytes);
    }

    private void AnalyzeSliceMagnitude(double[] ir, int start, int fftSize)
    {
        Array.Clear(_fft!, 0, _fft!.Length);
        // Near the end of the response fewer than fftSize samples remain. The cleared slots then
        // act as zero padding.
        var count = Math.Min(fftSize, Math.Max(0, ir.Length - start));
        for (var i = 0; i < count; i++)
        {
            var window = 0.5 - (0.5 * Math.Cos(2.0 * Math.PI * i / Math.Max(1, fftSize - 1)));
            _fft[i] = new Complex(ir[start + i] * window, 0);
        }

        // NoScaling leaves the magnitudes as raw sums, and the fixed -95..+5 dB range in Build is
        // set against that scale.
        Fourier.Forward(_fft!, FourierOptions.NoScaling);
        for (var i = 0; i < _mag!.Length; i++)
        {
            _mag![i] = _fft![i].Magnitude;
        }
    }

    /// <summary>
    /// For example, v = 0 gives (r, g, b) = (255, 0, 0) and v = 1 gives (0, 45, 255). The byte at
    /// offset + 3 is always 255.
    /// </summary>
    private static void WriteHeat(byte[] px, int offset, double v)
    {
        var b = (byte)Math.Clamp(255 * (1.5 * v - 0.4), 0, 255);
        var g = (byte)Math.Clamp(255 * (1.8 * (1 - Math.Abs(v - 0.55) * 2)), 0, 255);
        var r = (byte)Math.Clamp(255 * (1.4 - 1.5 * v), 0, 255);
        px[offset] = r;
        px[offset + 1] = g;
        px[offset + 2] = b;
        px[offset + 3] = 255;
    }
}
