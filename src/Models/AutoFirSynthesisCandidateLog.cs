/*
 * Holds one synthesis candidate's settings, check results, metrics, score and reject reason as a
 * value-equal record.
 */
namespace MineLix.Models;

public sealed record AutoFirSynthesisCandidateLog(
    double Strength,
    int Taps,
    bool MagSafe,
    bool Meaningful,
    double PhaseDiff,
    double ImprovementPercent,
    double RippleDb,
    double TrebleMinDb,
    double MaxCoeff,
    double Score,
    string RejectReason);
