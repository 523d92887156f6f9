using System.Collections.Concurrent;
using System.Runtime;

namespace MineLix.Services.Audio
{
    /// <summary>Snapshot of engine-level audio I/O diagnostics.</summary>
    public readonly record struct AudioIoDiagnosticsSnapshot(
        string Backend,
        string DeviceName,
        int InputSampleRateHz,
        int OutputSampleRateHz,
        string NegotiatedCaptureFormat,
        string NegotiatedPlaybackFormat,
        int BufferFrames,
        double BufferDurationMs,
        double CallbackIntervalAvgMs,
        double CallbackIntervalMaxMs,
        double CallbackDurationMaxMs,
        double CallbackJitterMs,
        long CallbackCount,
        long InputOverruns,
        long OutputUnderruns,
        long DroppedBuffers,
        long DroppedDiagEvents,
        long LateCallbacks,
        bool ResamplerActive,
        double ResamplerRatio,
        int CaptureQueueDepth,
        int CaptureQueueDepthMax,
        int CaptureQueueCapacity,
        int AnalysisWorkerBacklog,
        int AnalysisWorkerBacklogMax,
        double DspDeadlinePercent,
        long Gen0Collections,
        long Gen1Collections,
        long Gen2Collections,
        AudioIoHealthState Health);
}
