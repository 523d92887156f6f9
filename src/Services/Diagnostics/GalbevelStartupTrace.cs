using System.Diagnostics;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// Times one named startup stage. Disposing the scope returned by <see cref="Measure"/> writes
/// "[Startup] stage=NAME ms=12.3" to the UI log; a second dispose writes nothing.
/// </summary>
public static class GalbevelStartupTrace
{
    public static IDisposable Measure(string stage) => new Scope(stage);

    private sealed class Scope : IDisposable
    {
        private readonly string _stage;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private int _disposed;

        public Scope(string stage) => _stage = stage;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            _watch.Stop();
            DiagnosticLog.Ui($"[Startup] stage={_stage} ms={_watch.Elapsed.TotalMilliseconds:0.0}");
        }
    }
}
