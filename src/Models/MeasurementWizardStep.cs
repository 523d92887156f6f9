namespace MineLix.Models;

/// <summary>
/// Steps of the measurement wizard, as the int values CurrentWizardStep holds
/// (1 setup, 2 measure, 3 analyse, 4 suggest EQ).
/// </summary>
public static class MeasurementWizardStep
{
    public const int Measure = 2;
    public const int Result = 3;
}
