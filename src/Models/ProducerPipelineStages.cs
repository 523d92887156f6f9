namespace MineLix.Models;

/// <summary>Stages of the producer lane that AdvanceProducerPipeline steps through, in order.</summary>
public enum ProducerPipelineStages
{
    Idle,
    RunHandoff,
    PackageRevolt,
    ProcessRebirth,
    VisualRefresh,
    Complete
}
