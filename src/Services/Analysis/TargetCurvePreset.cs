namespace MineLix.Services.Analysis;

/// <summary>
/// Preset target curve (chỉ để so sánh — không can thiệp pipeline FIR).
/// </summary>
public enum TargetCurvePreset { Flat = 0, House = 1, Vocal = 2, Galbevel = 3, Custom = 4 }
