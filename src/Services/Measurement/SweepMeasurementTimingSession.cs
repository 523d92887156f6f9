/*
 * Times the phases of a sweep with a stopwatch started on construction, logging a START line and
 * then each Phase name with its elapsed milliseconds; Dispose stops the stopwatch, so ElapsedMs
 * stops advancing afterwards.
 */
using System.Diagnostics;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

/// <summary>
/// High-resolution timing for diagnostics — sweep phases only (<see cref="DiagnosticLog.SweepTiming"/>).
/// </summary>
public sealed class SweepMeasurementTimingSession : IDisposable
{
    private readonly string _label;
    private readonly Stopwatch _sw;

    public SweepMeasurementTimingSession(string label)
    {
        _label = label;
        _sw = Stopwatch.StartNew();
        DiagnosticLog.SweepTiming(_label + " START t=0 ms");
    }

    public void Phase(string name)
    {
        // Read once so both log lines carry the same time.
        var ms = _sw.ElapsedMilliseconds;
        DiagnosticLog.SweepTiming($"{_label} | {name} | t={ms} ms");
        Trace.WriteLine($"[SweepTiming] {_label} | {name} | t={ms} ms");
    }

    public long ElapsedMs => _sw.ElapsedMilliseconds;

    public void Dispose() => _sw.Stop();
}
