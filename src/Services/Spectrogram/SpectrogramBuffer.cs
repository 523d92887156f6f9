using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MineLix.Services.Spectrogram;

/// <summary>
/// Scrolling live spectrogram: every frame shifts the image one column to the left and paints the
/// newest spectrum in the right-most column. Rows run on a log scale from 20 kHz at the top to
/// 20 Hz at the bottom. Create and use it on the UI thread; Image stays the same bitmap.
/// </summary>
public sealed class SpectrogramBuffer
{
    private const double MinHz = 20.0;
    private const double MaxHz = 20000.0;

    private readonly int _width;
    private readonly int _height;
    private readonly byte[] _pixels;
    private readonly double[] _column;
    private readonly WriteableBitmap _bitmap;
    private bool _hasColumn;

    public SpectrogramBuffer(int width, int height)
    {
        _width = Math.Max(2, width);
        _height = Math.Max(2, height);
        _pixels = new byte[_width * _height * 4];
        _column = new double[_height];
        _bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgra32, null);
        Clear();
    }

    public ImageSource Image => _bitmap;

    /// <summary>
    /// Adds one spectrum (frequencies in Hz, ascending, with their levels in dB). Each row takes the
    /// highest level among the bins inside its band, or the nearest bin when the band holds none.
    /// smoothing (0..0.95) is the share of the previous column kept in the new one. Levels from
    /// minDb to maxDb span the colour map. Empty or mismatched input is ignored.
    /// </summary>
    public void AddFrame(double[] freqs, double[] mags, double minDb, double maxDb, double smoothing)
    {
        if (freqs.Length == 0 || freqs.Length != mags.Length)
            return;

        var keep = double.IsFinite(smoothing) ? Math.Clamp(smoothing, 0.0, 0.95) : 0.0;
        var span = maxDb > minDb ? maxDb - minDb : 1.0;
        var rowRatio = Math.Pow(MaxHz / MinHz, 1.0 / (_height - 1));

        // Scroll every row one pixel to the left.
        var stride = _width * 4;
        for (var row = 0; row < _height; row++)
            Buffer.BlockCopy(_pixels, row * stride + 4, _pixels, row * stride, stride - 4);

        for (var row = 0; row < _height; row++)
        {
            var centerHz = MinHz * Math.Pow(MaxHz / MinHz, 1.0 - (double)row / (_height - 1));
            var level = BandLevel(freqs, mags, centerHz / Math.Sqrt(rowRatio), centerHz * Math.Sqrt(rowRatio));
            if (_hasColumn && double.IsFinite(_column[row]) && double.IsFinite(level))
                level = keep * _column[row] + (1.0 - keep) * level;
            _column[row] = level;

            var v = double.IsFinite(level) ? Math.Clamp((level - minDb) / span, 0.0, 1.0) : 0.0;
            WriteHeat(row * stride + (_width - 1) * 4, v);
        }

        _hasColumn = true;
        _bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), _pixels, stride, 0);
    }

    /// <summary>Blanks the image and forgets the smoothing history.</summary>
    public void Clear()
    {
        Array.Clear(_pixels);
        for (var i = 3; i < _pixels.Length; i += 4)
            _pixels[i] = 255;
        Array.Fill(_column, double.NaN);
        _hasColumn = false;
        _bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), _pixels, _width * 4, 0);
    }

    private static double BandLevel(double[] freqs, double[] mags, double lowHz, double highHz)
    {
        var i = Array.BinarySearch(freqs, lowHz);
        if (i < 0)
            i = ~i;
        var best = double.NegativeInfinity;
        for (var k = i; k < freqs.Length && freqs[k] < highHz; k++)
        {
            if (double.IsFinite(mags[k]))
                best = Math.Max(best, mags[k]);
        }

        if (double.IsFinite(best))
            return best;

        // No bin inside the band: take the nearer neighbour on a log scale.
        var center = Math.Sqrt(lowHz * highHz);
        var below = Math.Min(i, freqs.Length) - 1;
        var above = Math.Min(i, freqs.Length - 1);
        var pick = below >= 0 && freqs[below] > 0
                   && (freqs[above] <= 0 || Math.Abs(Math.Log(center / freqs[below])) < Math.Abs(Math.Log(freqs[above] / center)))
            ? below
            : above;
        return freqs[pick] > 0 ? mags[pick] : double.NaN;
    }

    /// <summary>Blue for quiet, through green and yellow, to red for loud (BGRA byte order).</summary>
    private void WriteHeat(int offset, double v)
    {
        var r = Math.Clamp(255 * (1.5 * v - 0.4), 0, 255);
        var g = Math.Clamp(255 * (1.8 * (1 - Math.Abs(v - 0.55) * 2)), 0, 255);
        var b = Math.Clamp(255 * (1.4 - 1.5 * v), 0, 255);
        // Silence stays dark instead of full blue.
        var fade = Math.Clamp(v * 4.0, 0.0, 1.0);
        _pixels[offset] = (byte)(b * fade);
        _pixels[offset + 1] = (byte)(g * fade);
        _pixels[offset + 2] = (byte)(r * fade);
        _pixels[offset + 3] = 255;
    }
}
