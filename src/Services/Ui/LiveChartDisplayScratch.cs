/*
 * Holds six process-wide ReusableXyBuffer instances shared by the live chart paint code. Because
 * the properties are static, every caller shares one set of buffers.
 */
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>Reusable live chart buffers for non-audio-thread paint.</summary>
public static class LiveChartDisplayScratch
{
    public static ReusableXyBuffer SpectrumFilter { get; } = new();
    public static ReusableXyBuffer SpectrumDisplay { get; } = new();
    public static ReusableXyBuffer CoherenceOverlay { get; } = new();
    public static ReusableXyBuffer CoherenceGamma2 { get; } = new();
    public static ReusableXyBuffer NoiseTfMag { get; } = new();
    public static ReusableXyBuffer NoiseTfPhase { get; } = new();

    /// <summary>
    /// This resets each buffer in turn; any buffer property added above has to be added here too,
    /// or it will keep its contents into the next session.
    /// </summary>
    public static void ReleaseForNewSession()
    {
        SpectrumFilter.ReleaseForNewSession();
        SpectrumDisplay.ReleaseForNewSession();
        CoherenceOverlay.ReleaseForNewSession();
        CoherenceGamma2.ReleaseForNewSession();
        NoiseTfMag.ReleaseForNewSession();
        NoiseTfPhase.ReleaseForNewSession();
    }
}
