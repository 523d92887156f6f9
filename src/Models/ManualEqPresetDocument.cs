/*
 * Plain settable classes for a named manual EQ preset and its list of bands; new bands default to
 * enabled "PEQ" with Q 1.0.
 */
using System.Collections.Generic;

namespace MineLix.Models;

public sealed class ManualEqBandDto
{
    public double Freq { get; set; }
    public double GainDb { get; set; }
    public bool Enabled { get; set; } = true;
    public string Type { get; set; } = "PEQ";
    public double Q { get; set; } = 1.0;
}

public sealed class ManualEqPresetDocument
{
    public string Name { get; set; } = "Manual EQ";
    public List<ManualEqBandDto> Bands { get; set; } = new();
}
