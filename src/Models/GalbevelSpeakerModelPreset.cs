namespace MineLix.Models;

/// <summary>Speaker model presets for the AutoEQ phase.</summary>
public enum GalbevelSpeakerModelPreset
{
    /// <summary>Classic Galbevel reference. Used when no specific model is selected.</summary>
    DefaultGalbevel = 0,

    /// <summary>Galbevel VF5.</summary>
    VF5 = 1,

    /// <summary>Galbevel VF4-PRO.</summary>
    VF4Pro = 2,

    /// <summary>Galbevel VF3.</summary>
    VF3 = 3,

    /// <summary>Galbevel F12-Monitor active.</summary>
    F12Monitor = 4,

    /// <summary>Galbevel SUB50 subwoofer.</summary>
    Sub50 = 5
}
