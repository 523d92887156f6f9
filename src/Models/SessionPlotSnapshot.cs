/*
 * Mutable holder of two double lists for a plot trace, both starting empty.
 */
namespace MineLix.Models;

public sealed class SessionPlotSnapshot
{
    public List<double> FrequenciesHz { get; set; } = new();

    public List<double> MagnitudeDb { get; set; } = new();
}
