/*
 * Classifies an error region as Peak (0) or Broad (1).
 */
using System.Numerics;

namespace MineLix.Services.Analysis;

public enum ErrorRegionKind { Peak, Broad }
