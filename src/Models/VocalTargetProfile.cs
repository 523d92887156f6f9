namespace MineLix.Models;

/// <summary>Which vocal curve the vocal target tool uses.</summary>
public enum VocalTargetProfile
{
    /// <summary>
    /// CustomPoints is zero, so an unset profile uses custom points rather than Flat.
    /// </summary>
    CustomPoints = 0,
    Flat = 1,
    VocalWarm = 2,
    VocalClear = 3,
    /// <summary>Galbevel signature vocal curve.</summary>
    GalbevelSignatureVocal = 4
}
