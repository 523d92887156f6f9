/*
 * Exposes the effective RTA analysis profile and the FFT size and display point count from its
 * spec. Each read looks the spec up again through RtaAnalysisProfileHelper.GetSpec, so the values
 * always follow the current _effectiveRtaAnalysisProfile.
 */
using System.Numerics;
using System.Windows.Threading;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Models;
using OxyPlot.Series;
using MineLix.Services.Analysis;

namespace MineLix.ViewModels
{
    /// <summary>RTA analysis profile and FFT display resolution.</summary>
    public partial class MainViewModel
    {
        public int EffectiveRtaFftSize =>
            Services.Analysis.RtaAnalysisProfileHelper.GetSpec(_effectiveRtaAnalysisProfile).FftSize;

        public RtaAnalysisProfile EffectiveRtaAnalysisProfile => _effectiveRtaAnalysisProfile;

        internal Services.Analysis.RtaAnalysisProfileHelper.ProfileSpec EffectiveRtaProfileSpec =>
            Services.Analysis.RtaAnalysisProfileHelper.GetSpec(_effectiveRtaAnalysisProfile);

        internal int CurrentRtaDisplayPointCount =>
            Services.Analysis.RtaAnalysisProfileHelper.GetSpec(_effectiveRtaAnalysisProfile).DisplayPointCount;

    }
}
