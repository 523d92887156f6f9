using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    private bool _spectrogramViewShown;

    /// <summary>
    /// Called by the spectrogram view when it is shown or hidden (its tab selected or left), so
    /// live frames are drawn into the spectrogram only while someone can see it.
    /// </summary>
    internal void SetSpectrogramViewShown(bool shown)
    {
        _spectrogramViewShown = shown;
        RefreshUiPanelActiveFlags();
    }

    /// <summary>
    /// Redraws the live RTA chart from the last published band frame, so an axis, offset or
    /// presentation change shows at once instead of with the next FFT frame. Without force this
    /// only happens while a live RTA chart consumer is active. Returns false when there is no
    /// plot or no frame yet, or when another render is in flight.
    /// </summary>
    internal bool TryRepaintLiveRtaChartFromLastFrame(bool force = false)
    {
        if (AnalysisPlot == null || (!force && !IsLiveRtaChartConsumerActive()))
            return false;

        if (!_liveRtaRenderFrameBuffer.TryPeekLatest(out var centerHz, out var levelDb, out _, out _))
            return false;

        if (!TryBeginLiveRtaRender(out var renderStartTicks, out var renderSession))
            return false;

        try
        {
            var plotModelRecreated = false;
            var axesRecreated = false;
            var barsRecreated = false;
            var ok = ApplyLiveRtaRenderedFrame(centerHz, levelDb,
                ref plotModelRecreated, ref axesRecreated, ref barsRecreated, out _);
            EndLiveRtaRender(renderStartTicks, renderSession);
            return ok;
        }
        catch
        {
            AbortLiveRtaRenderWithoutComplete(renderSession);
            throw;
        }
    }

    /// <summary>
    /// Puts the feedback peak label above its band on the OxyPlot chart, or removes it when no
    /// feedback peak is known. The fast bar canvas draws the label with its own frame, so the plot
    /// label is removed while the canvas paints.
    /// </summary>
    private void UpdateLiveRtaFeedbackPeakChartOverlay(double[] centerHz, double[] chartMags)
    {
        if (AnalysisPlot is null)
            return;

        var canvasPaints = IsLiveRtaBarOnlyChartPaint() && ShouldUseFastLiveRtaCanvasRenderer();
        if (!canvasPaints
            && TryBuildLiveRtaFeedbackPeakCallout(centerHz, chartMags, IsNoiseTfRtaUnderlayActive(),
                out var peakHz, out var peakDb, out var label))
        {
            LiveRtaFeedbackPeakAnnotationHelper.Upsert(AnalysisPlot, peakHz, peakDb, label);
            return;
        }

        LiveRtaFeedbackPeakAnnotationHelper.Clear(AnalysisPlot);
    }

    private void ClearLiveRtaFeedbackPeakChartOverlay() =>
        LiveRtaFeedbackPeakAnnotationHelper.Clear(AnalysisPlot);

    /// <summary>
    /// Called once the multi SPL display has settled: logs how each monitor's input channel maps
    /// onto the capture's channels, then refreshes the cards and RTA traces from the service.
    /// </summary>
    private void AnalyzeSplDemultiplexOutputs(string reason)
    {
        var maxCh = ResolveMultiSplMaxChannels();
        foreach (var p in _multiSpl.SnapshotProcessors())
        {
            var inputValid = maxCh <= 0 || (p.InputChannelIndex >= 0 && p.InputChannelIndex < maxCh);
            DiagnosticLog.LiveRta(
                $"[MultiSPL] demux reason={reason} id={p.Id:N} input={p.InputChannelIndex + 1}/{maxCh} " +
                $"running={p.IsRunning} mode={p.Mode} inputValid={inputValid}");
        }

        RefreshMultiSplUiAndRtaTraces();
    }
}
