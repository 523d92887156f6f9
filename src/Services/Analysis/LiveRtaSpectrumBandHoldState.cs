/*
 * Keeps per-band peak-hold and max-hold levels across Live RTA frames. Apply replaces non-finite
 * levels, updates both holds for every band, and returns the cleaned levels. A cap value of NaN
 * means there is no cap to draw for that band. Whenever the band count changes, the four arrays
 * are reallocated and any held values are dropped.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Peak / Max hold state per analysis band for Live RTA chart rendering. Bar caps are per-band only.
/// </summary>
public sealed class LiveRtaSpectrumBandHoldState
{
    /// <summary>
    /// Peak-hold bar caps decay slowly after the live band level falls.
    /// </summary>
    public const double PeakHoldDecayDbPerFrame = 0.1;

    /// <summary>
    /// Hold arrays use negative infinity to mean "nothing held yet". Cap arrays mirror the holds
    /// for drawing and are NaN whenever a hold is off.
    /// </summary>
    private double[] _peakHoldDb = [];
    private double[] _maxHoldDb = [];
    private double[] _peakCapDb = [];
    private double[] _maxCapDb = [];

    /// <summary>
    /// Exposes the live arrays, not copies, so the values a caller reads change on the next Apply.
    /// </summary>
    public IReadOnlyList<double> PeakCapDb => _peakCapDb;

    public IReadOnlyList<double> MaxCapDb => _maxCapDb;

    /// <summary>
    /// Clears only the max-hold values. The caps keep their old values until the next Apply
    /// rewrites them.
    /// </summary>
    public void ResetMaxHold()
    {
        for (var i = 0; i < _maxHoldDb.Length; i++)
        {
            _maxHoldDb[i] = double.NegativeInfinity;
        }
    }

    /// <summary>
    /// Empty arrays force EnsureSize to reallocate and re-initialise everything on the next Apply.
    /// </summary>
    public void ResetAll()
    {
        _peakHoldDb = [];
        _maxHoldDb = [];
        _peakCapDb = [];
        _maxCapDb = [];
    }

    public double[] Apply(
        IReadOnlyList<double> bandCenterHz,
        IReadOnlyList<double> bandDb,
        bool peakHoldEnabled,
        bool maxHoldEnabled)
    {
        // Mismatched or empty input returns an empty result and leaves all held state untouched.
        if (bandCenterHz.Count == 0 || bandCenterHz.Count != bandDb.Count)
        {
            return [];
        }

        EnsureSize(bandCenterHz.Count);

        var averaged = new double[bandDb.Count];
        for (var i = 0; i < bandDb.Count; i++)
        {
            var b = bandDb[i];
            if (!double.IsFinite(b))
            {
                // NaN or infinite levels are replaced with -84 dB, so the holds and the returned
                // levels stay finite.
                b = -84.0;
            }

            averaged[i] = b;

            if (peakHoldEnabled)
            {
                var held = _peakHoldDb[i];
                if (!double.IsFinite(held) || b > held)
                {
                    held = b;
                }
                else
                {
                    // A rise is taken at once; a fall is followed at 0.1 dB per frame at most. For
                    // example, a hold of -10 with a new level of -20 becomes -10.1, and it needs
                    // 100 frames to reach -20.
                    held = Math.Max(b, held - PeakHoldDecayDbPerFrame);
                }

                _peakHoldDb[i] = held;
                _peakCapDb[i] = held;
            }
            else
            {
                // Turning peak hold off discards its value, so turning it back on starts again
                // from the current level.
                _peakHoldDb[i] = double.NegativeInfinity;
                _peakCapDb[i] = double.NaN;
            }

            if (maxHoldEnabled)
            {
                // The max hold only ever rises. Turning it off blanks the cap but keeps
                // _maxHoldDb, so turning it back on resumes the old maximum unless ResetMaxHold
                // ran in between.
                _maxHoldDb[i] = double.IsFinite(_maxHoldDb[i])
                    ? Math.Max(_maxHoldDb[i], b)
                    : b;
                _maxCapDb[i] = _maxHoldDb[i];
            }
            else
            {
                _maxCapDb[i] = double.NaN;
            }
        }

        return averaged;
    }

    private void EnsureSize(int count)
    {
        // If any one of the lengths differs, all four arrays are replaced together, which keeps
        // the arrays index-aligned.
        if (_peakHoldDb.Length == count && _maxHoldDb.Length == count
            && _peakCapDb.Length == count && _maxCapDb.Length == count)
        {
            return;
        }

        _peakHoldDb = new double[count];
        _maxHoldDb = new double[count];
        _peakCapDb = new double[count];
        _maxCapDb = new double[count];
        for (var i = 0; i < count; i++)
        {
            _peakHoldDb[i] = double.NegativeInfinity;
            _maxHoldDb[i] = double.NegativeInfinity;
            _peakCapDb[i] = double.NaN;
            _maxCapDb[i] = double.NaN;
        }
    }
}
