/*
 * Turns output and input channel levels from a cable test into a single status per channel, and
 * maps that status to the label and visual kind the smart meter chip shows. The output channel is
 * judged by level only. The input channel also has to show enough correlation with the reference
 * and enough SNR. Both evaluations test conditions in a fixed order, and the first match decides
 * the status. Helpers also scale RMS to a meter fill value and log a channel's status with its
 * levels.
 */
namespace MineLix.Services.CableTest;

using System;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Ui;
using MineLix.Services.Diagnostics;

/// <summary>
/// Maps cable test signal metrics to Operator Smart Meter chip labels.
/// </summary>
public static class CableTestSignalMeterHelper
{
    /// <summary>Threshold for &lt;missing&gt; style RMS (~-60 dBFS).</summary>
    public const double MissingRmsDbFs = -60.0;

    /// <summary>Clip when peak is above this level.</summary>
    public const double ClipPeakDbFs = -3.0;

    /// <summary>below -20 dB under plan → Low.</summary>
    public const double WeakMarginBelowPlaybackDb = 20.0;

    /// <summary>Reference correlation gate for Missing classification.</summary>
    public const double MinCorrelation = 0.12;

    /// <summary>Reference SNR gate for Noisy classification.</summary>
    public const double MinSnrDb = 15.0;

    /// <summary>
    /// The order is Missing, then Clipping, then Low, then Good, so a clipping signal is never
    /// reported as Low. Example: with a plan level of −12 dBFS the floor is −32, so RMS −35 with
    /// peak −20 gives Low. A NaN plan level makes both comparisons false, which skips the Low step.
    /// </summary>
    public static CableTestSignalChannelStatus EvaluateOut(
        double rmsDbFs,
        double peakDbFs,
        double planLevelDbFs)
    {
        if (!double.IsFinite(rmsDbFs) || rmsDbFs < MissingRmsDbFs)
            return CableTestSignalChannelStatus.Missing;

        if (double.IsFinite(peakDbFs) && peakDbFs > ClipPeakDbFs)
            return CableTestSignalChannelStatus.Clipping;

        var minAcceptable = planLevelDbFs - WeakMarginBelowPlaybackDb;
        if (rmsDbFs < minAcceptable || (double.IsFinite(peakDbFs) && peakDbFs < minAcceptable))
            return CableTestSignalChannelStatus.Low;

        return CableTestSignalChannelStatus.Good;
    }

    /// <inheritdoc cref="EvaluateIn(double,double,double,double,double,double)"/>
    public static CableTestSignalChannelStatus EvaluateIn(
        double rmsDbFs,
        double peakDbFs,
        double planLevelDbFs,
        double snrDb,
        double correlation)
    {
        // Passes NaN as the output RMS, so the weak check runs without a measured output level.
        return EvaluateIn(rmsDbFs, peakDbFs, double.NaN, planLevelDbFs, snrDb, correlation);
    }

    public static CableTestSignalChannelStatus EvaluateIn(
        double rmsDbFs,
        double peakDbFs,
        double outRmsDbFs,
        double planLevelDbFs,
        double snrDb,
        double correlation)
    {
        // The absolute value of the correlation is gated, so an inverted signal still counts as
        // present. A NaN correlation does not trigger Missing, because every comparison with NaN
        // is false.
        if (!double.IsFinite(rmsDbFs) || rmsDbFs < MissingRmsDbFs
            || Math.Abs(correlation) < MinCorrelation)
        {
            return CableTestSignalChannelStatus.Missing;
        }

        if (double.IsFinite(peakDbFs) && peakDbFs > ClipPeakDbFs)
            return CableTestSignalChannelStatus.Clipping;

        // The Low decision is delegated to CableTestLevelHelper.IsInWeak, which receives the input
        // RMS, the output RMS and the plan level.
        if (CableTestLevelHelper.IsInWeak(rmsDbFs, outRmsDbFs, planLevelDbFs))
            return CableTestSignalChannelStatus.Low;

        // A NaN SNR skips this step, and the channel is then reported Good.
        if (double.IsFinite(snrDb) && snrDb < MinSnrDb)
            return CableTestSignalChannelStatus.Noisy;

        return CableTestSignalChannelStatus.Good;
    }

    public static OperatorAutoPanelUiHelper.SmartMeterDisplay ToSmartMeterDisplay(
        CableTestSignalChannelStatus status)
    {
        // Any status without an arm of its own, including Idle, falls to the Idle display.
        return status switch
        {
            CableTestSignalChannelStatus.Testing =>
                new OperatorAutoPanelUiHelper.SmartMeterDisplay(
                    "Testing", OperatorSmartMeterVisualKind.Testing),
            CableTestSignalChannelStatus.Clipping =>
                new OperatorAutoPanelUiHelper.SmartMeterDisplay(
                    "Clipping", OperatorSmartMeterVisualKind.Clip),
            CableTestSignalChannelStatus.Noisy =>
                new OperatorAutoPanelUiHelper.SmartMeterDisplay(
                    "Noisy", OperatorSmartMeterVisualKind.Hot),
            CableTestSignalChannelStatus.Low =>
                new OperatorAutoPanelUiHelper.SmartMeterDisplay(
                    "Low", OperatorSmartMeterVisualKind.Low),
            CableTestSignalChannelStatus.Missing =>
                new OperatorAutoPanelUiHelper.SmartMeterDisplay(
                    "Missing", OperatorSmartMeterVisualKind.Missing),
            CableTestSignalChannelStatus.Good =>
                new OperatorAutoPanelUiHelper.SmartMeterDisplay(
                    "Good", OperatorSmartMeterVisualKind.Good),
            _ =>
                new OperatorAutoPanelUiHelper.SmartMeterDisplay(
                    "Idle", OperatorSmartMeterVisualKind.Idle)
        };
    }

    /// <summary>Map dBFS RMS to 0..1 meter fill (floor -72 dBFS).</summary>
    public static double NormalizeMeter(double rmsDbFs)
    {
        // −72 dBFS is passed as the floor of the meter scale.
        return InputChannelLevelHelper.NormalizeDbfsMeter(rmsDbFs, -72.0);
    }

    public static void LogChannelStatus(
        string channel,
        CableTestSignalChannelStatus status,
        double rmsDbFs,
        double peakDbFs)
    {
        // Calls channel.ToLowerInvariant(), so channel must not be null. Non-finite levels are
        // logged as NaN.
        DiagnosticLog.CableTest(
            $"signal_{channel.ToLowerInvariant()} status={status} " +
            $"rms={(double.IsFinite(rmsDbFs) ? rmsDbFs : double.NaN):F1} " +
            $"peak={(double.IsFinite(peakDbFs) ? peakDbFs : double.NaN):F1}");
    }
}
