/*
 * Runs a recursive filter one sample at a time. Input and output history is kept in ring buffers,
 * so filter state carries across successive Process calls until Reset clears it.
 */
namespace MineLix.Services.Measurement;

/// <summary>
/// Direct-form IIR filter (giữ trạng thái giữa các batch callback).
/// </summary>
public sealed class DirectFormIirFilter
{
    private readonly double[] _b;
    private readonly double[] _a;
    private readonly double[] _xHist;
    private readonly double[] _yHist;
    private readonly int _order;
    private int _pos;

    public DirectFormIirFilter(double[] b, double[] a)
    {
        if (b.Length == 0 || a.Length == 0)
            throw new ArgumentException("Hệ số IIR không hợp lệ.");

        _b = (double[])b.Clone();
        _a = (double[])a.Clone();

        // Chuẩn hóa a[0] = 1
        if (Math.Abs(_a[0] - 1.0) > 1e-9)
        {
            // Example: a = [2, -1], b = [1] becomes a = [1, -0.5], b = [0.5]. Process assumes a[0]
            // is 1.
            var a0 = _a[0];
            for (var i = 0; i < _a.Length; i++) _a[i] /= a0;
            for (var i = 0; i < _b.Length; i++) _b[i] /= a0;
        }

        // Each ring has order+1 slots, enough for the current sample plus order past samples.
        _order = Math.Max(_b.Length, _a.Length) - 1;
        _xHist = new double[_order + 1];
        _yHist = new double[_order + 1];
    }

    public void Reset()
    {
        Array.Clear(_xHist);
        Array.Clear(_yHist);
        _pos = 0;
    }

    public double Process(double x)
    {
        // Direct-form: y[n] = sum_k b[k]*x[n-k] - sum_{k>=1} a[k]*y[n-k]
        if (_order == 0)
            return _b[0] * x;

        _xHist[_pos] = x;
        var y = 0.0;
        var idx = _pos;

        for (var k = 0; k < _b.Length; k++)
        {
            y += _b[k] * _xHist[idx];
            idx--;
            if (idx < 0) idx = _order;
        }

        idx = _pos;
        // Feedback reads start one slot behind _pos, at y[n-1]. The stale value in _yHist[_pos] is
        // therefore never read before being overwritten.
        for (var k = 1; k < _a.Length; k++)
        {
            idx--;
            if (idx < 0) idx = _order;
            y -= _a[k] * _yHist[idx];
        }

        _yHist[_pos] = y;
        _pos = (_pos + 1) % (_order + 1);
        return y;
    }
}
