namespace MineLix.Services.Ui;

/// <summary>Semantic tone for status LEDs (UI maps to brushes).</summary>
public enum IoTestCenterLedTone
{
    /// <summary>
    /// Ok is zero, so an unset tone maps to Ok.
    /// </summary>
    Ok,
    Warning,
    Fail,
}
