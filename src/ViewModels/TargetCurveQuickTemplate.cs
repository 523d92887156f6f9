namespace MineLix.ViewModels;

/// <summary>
/// Quick templates for reference target curve drawing (Noise TF panel).
/// </summary>
public enum TargetCurveQuickTemplate
{
    /// <summary>
    /// Flat is the zero default, and the templates take values 0 to 3 in order.
    /// </summary>
    Flat,
    Warm,
    Vocal,
    Smile
}
