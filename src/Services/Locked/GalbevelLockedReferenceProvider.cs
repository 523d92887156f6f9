using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Locked;

/// <summary>Singleton read surface over the locked core references (no hardware).</summary>
internal sealed class GalbevelLockedReferenceProvider
{
    /// <summary>
    /// Lazy's default mode is thread-safe, so only one instance is ever created, on first access to
    /// Instance.
    /// </summary>
    private static readonly Lazy<GalbevelLockedReferenceProvider> Lazy = new(() => new GalbevelLockedReferenceProvider());

    private readonly TargetCurveService _verifyCurves = new();

    private GalbevelLockedReferenceProvider()
    {
    }

    public static GalbevelLockedReferenceProvider Instance => Lazy.Value;

    public int PresetVersion => GalbevelLockedInternalCatalog.PresetVersion;

    public double HpfFrequencyHz => GalbevelLockedInternalCatalog.DesignHpfHz;

    public IReadOnlyList<EqPeqBand> InternalBaseEqBands => GalbevelLockedInternalCatalog.InternalBaseEqBands;

    /// <summary>
    /// Interpolates the fixed anchors onto the caller's frequency grid, so the target lines up
    /// point-for-point with the measurement.
    /// </summary>
    public double[] GetHiddenTargetDb(IReadOnlyList<double> measureFreqHz) =>
        VocalTargetCurveBuilder.InterpolateAnchorsOntoGrid(
            measureFreqHz,
            GalbevelLockedInternalCatalog.HiddenTargetAnchors.Select(a => (a.FreqHz, a.GainDb)).ToArray());

    /// <summary>
    /// Returns false at the first anchor that differs from the public Galbevel preset by more than the
    /// tolerance at the same frequency.
    /// </summary>
    internal bool AnchorsMatchPublicGalbevelRoughly(double toleranceDb = 2.5)
    {
        foreach (var (hz, db) in GalbevelLockedInternalCatalog.HiddenTargetAnchors)
        {
            var pub = _verifyCurves.EvaluateDb(TargetCurvePreset.Galbevel, hz);
            if (Math.Abs(db - pub) > toleranceDb)
            {
                return false;
            }
        }

        return true;
    }
}
