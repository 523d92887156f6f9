/*
 * One measured transfer-function snapshot tagged by generation and session. It holds per-bin
 * frequency, raw magnitude, raw phase and coherence arrays, plus mean coherence, raw levels of the
 * mic and ref inputs, and the delay estimate made for it.
 */
using MineLix.Services.Analysis;

namespace MineLix.Models;

public sealed class NoiseTfFrame
{
    public required long GenerationId { get; init; }
    public required long SessionId { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    public required double[] FrequenciesHz { get; init; }
    public required double[] RawMagnitudeDb { get; init; }
    public required double[] RawPhaseDegrees { get; init; }
    public required double[] Coherence { get; init; }
    public required double CoherenceMean { get; init; }
    public required double MicRawLevelDbfs { get; init; }
    public required double RefRawLevelDbfs { get; init; }
    public required NoiseTfDelayEstimate CurrentDelayEstimate { get; init; }
}
