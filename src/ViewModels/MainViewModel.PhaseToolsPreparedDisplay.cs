/*
 * Declares two nested records on MainViewModel: one bundling prepared phase-tools arrays, one
 * pairing a sweep polarity target mode with display text.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Record equality here compares array references, not array contents.
    /// </summary>
    private sealed record PhaseToolsPreparedDisplay(
        double[] Freq,
        double[] Mag,
        double[] Coh,
        double[] Relative,
        double[] PhaseDeg,
        double[] IrMs,
        double[] Ir,
        int IrSourceLength);

    /// <summary>
    /// Pairs a mode with its shown name.
    /// </summary>
    public sealed record SweepPolarityTargetModeUiItem(SweepPolarityTargetMode Mode, string DisplayName);
}
