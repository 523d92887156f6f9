namespace MineLix.Models;

/// <summary>
/// Một đỉnh trong IR — Rank 0 là direct (peak mạnh nhất) hoặc echo lớn.
/// </summary>
public sealed record ImpulseReflectionPeak(
    int Rank,
    double TimeMs,
    double LevelDb,
    double DeltaMsFromDirect,
    double DeltaDbFromDirect,
    bool IsDirect);
