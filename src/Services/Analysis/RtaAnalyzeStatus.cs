/*
 * Result of an RTA analysis; NotEnoughSamples is 0, so it is the default.
 */
namespace MineLix.Services.Analysis;

public enum RtaAnalyzeStatus
{
    NotEnoughSamples = 0,
    Silent = 1,
    Ok = 2
}
