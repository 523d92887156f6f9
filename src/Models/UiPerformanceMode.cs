namespace MineLix.Models;

/// <summary>
/// Standard is zero, so a default-initialized field selects full rendering rather than Lite.
/// </summary>
public enum UiPerformanceMode
{
    /// <summary>
    /// Standard Mode: Full decorative themes and smooth curve rendering.
    /// </summary>
    Standard = 0,

    /// <summary>
    /// Lite Mode / Measurement Mode: Lightweight, high-efficiency rendering
    /// to keep CPU headroom during active measurement.
    /// </summary>
    Lite = 1
}
