using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Ui;

/// <summary>
/// Keeps the armed state for the next capture and builds the quick-look snapshots. Every snapshot
/// holds its own copies of the arrays it was given.
/// </summary>
public sealed class PreArmedMeasurementDisplayPipeline
{
    private RtaSpectrumService? _pipelineRtaService;
    private double[]? _tffForMagnitude;
    private double[]? _armadilloSweep;
    private Task? _pipelineTask;

    public bool UsePipelinedDualRtaCore { get; set; }

    public bool IsArmed { get; private set; }

    public void Arm(double[]? tffForMagnitude, double[]? armadilloSweep)
    {
        _tffForMagnitude = tffForMagnitude;
        // The sweep is copied, so later changes by the caller do not reach the armed state. The TF
        // array is kept by reference.
        _armadilloSweep = armadilloSweep != null ? (double[])armadilloSweep.Clone() : null;
        IsArmed = true;
    }

    public void Clear()
    {
        IsArmed = false;
        _tffForMagnitude = null;
        _armadilloSweep = null;
        _pipelineTask = null;
    }

    public FastDisplaySnapshot BuildFastMagnitudeDisplay(double[] frequenciesHz, double[] magnitudeDb)
    {
        // Empty or mismatched input gives Empty, whose HasPoints is false, so callers can test one
        // flag.
        if (frequenciesHz.Length == 0 || frequenciesHz.Length != magnitudeDb.Length)
            return FastDisplaySnapshot.Empty;

        return new FastDisplaySnapshot(
            (double[])frequenciesHz.Clone(),
            (double[])magnitudeDb.Clone(),
            new List<double>(),
            fastMagnitudeDisplayApplied: true,
            fastPhaseDisplayApplied: false);
    }

    public FastDisplaySnapshot BuildFastMagnitudeWithCoherence(
        double[] frequenciesHz,
        double[] magnitudeDb,
        IReadOnlyList<double> coherenceGamma2)
    {
        if (frequenciesHz.Length == 0 || frequenciesHz.Length != magnitudeDb.Length)
            return FastDisplaySnapshot.Empty;

        // Coherence is kept only with exactly one value per frequency. Otherwise an empty list is
        // used and the plot is drawn without coherence.
        var gamma = coherenceGamma2.Count == frequenciesHz.Length
            ? new List<double>(coherenceGamma2)
            : new List<double>();

        return new FastDisplaySnapshot(
            (double[])frequenciesHz.Clone(),
            (double[])magnitudeDb.Clone(),
            gamma,
            fastMagnitudeDisplayApplied: true,
            fastPhaseDisplayApplied: false);
    }

    public FastPhaseSnapshot BuildFastWrappedPhase(double[] frequenciesHz, double[] phaseRadians)
    {
        if (frequenciesHz.Length == 0 || frequenciesHz.Length != phaseRadians.Length)
            return FastPhaseSnapshot.Empty;

        var freq = (double[])frequenciesHz.Clone();
        var phaseDeg = new double[freq.Length];
        for (var i = 0; i < freq.Length; i++)
            phaseDeg[i] = RadianToDegree(Math.IEEERemainder(phaseRadians[i], Math.PI * 2d));

        return new FastPhaseSnapshot(freq, phaseDeg);
    }

    /// <summary>
    /// Static and independent of IsArmed. The arrays are copied even when their lengths differ, and
    /// then the magnitude flag is false.
    /// </summary>
    public static FastDisplaySnapshot FromPreparedDisplay(
        double[] displayFreq,
        double[] displayDb,
        IReadOnlyList<double>? coherenceGamma2)
    {
        var magnitude = displayFreq.Length > 0 && displayDb.Length == displayFreq.Length;
        // A null list compares as not equal to the length, so it gives an empty coherence list.
        var gamma = coherenceGamma2?.Count == displayFreq.Length
            ? new List<double>(coherenceGamma2)
            : new List<double>();

        return new FastDisplaySnapshot(
            (double[])(displayFreq.Clone() ?? Array.Empty<double>()),
            (double[])(displayDb.Clone() ?? Array.Empty<double>()),
            gamma,
            magnitude,
            fastPhaseDisplayApplied: false);
    }

    private static double RadianToDegree(double radians) => radians * (180d / Math.PI);

    public sealed class FastDisplaySnapshot
    {
        public static FastDisplaySnapshot Empty { get; } = new(
            Array.Empty<double>(),
            Array.Empty<double>(),
            new List<double>(),
            fastMagnitudeDisplayApplied: false,
            fastPhaseDisplayApplied: false);

        public FastDisplaySnapshot(
            double[] frequenciesHz,
            double[] magnitudeDb,
            IReadOnlyList<double> coherenceGamma2,
            bool fastMagnitudeDisplayApplied,
            bool fastPhaseDisplayApplied)
        {
            FrequenciesHz = frequenciesHz;
            MagnitudeDb = magnitudeDb;
            CoherenceGamma2 = coherenceGamma2;
            FastMagnitudeDisplayApplied = fastMagnitudeDisplayApplied;
            FastPhaseDisplayApplied = fastPhaseDisplayApplied;
        }

        public double[] FrequenciesHz { get; }

        public double[] MagnitudeDb { get; }

        public IReadOnlyList<double> CoherenceGamma2 { get; }

        public bool FastMagnitudeDisplayApplied { get; }

        public bool FastPhaseDisplayApplied { get; }

        /// <summary>
        /// Lengths are checked again because FromPreparedDisplay can carry a frequency/magnitude
        /// pair of different lengths.
        /// </summary>
        public bool HasPoints => FrequenciesHz.Length > 0 && FrequenciesHz.Length == MagnitudeDb.Length;
    }

    public sealed record FastPhaseSnapshot(double[] FrequenciesHz, double[] PhaseDegrees)
    {
        public static FastPhaseSnapshot Empty { get; } =
            new(Array.Empty<double>(), Array.Empty<double>());

        public bool HasPoints => FrequenciesHz.Length > 0 && FrequenciesHz.Length == PhaseDegrees.Length;
    }
}
