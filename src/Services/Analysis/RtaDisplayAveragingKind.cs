/*
 * RTA display averaging: None is 0, then Exponential 1 and Cumulative 2.
 */
namespace MineLix.Services.Analysis;

public enum RtaDisplayAveragingKind { None = 0, Exponential, Cumulative }
