/*
 * Debounces the meter band across successive Update calls: a new band must repeat on consecutive
 * calls (default 3) before it replaces StableBand. Separately, a clip latch set at a peak of -3
 * dBFS or more and cleared only at -6 dBFS or less forces Clip in between. All state lives in
 * plain fields, and Reset returns to NoSignal with the latch off.
 */
using System;
using MineLix.Models;

namespace MineLix.Services.Audio;

/// <summary>
/// UI-thread tracker: band must hold for N frames before promoting. Clip latches until peak is safe.
/// </summary>
public sealed class LiveSignalHysteresisTracker
{
    public const int DefaultRequiredFrames = 3;

    private const double ClipEnterPeakDbfs = -3.0;
    private const double ClipClearPeakDbfs = -6.0;
    private const double LowEnterDbfs = -60.0;
    private const double LowClearDbfs = -57.0;

    private readonly int _requiredFrames;
    private LiveSignalBand _stableBand;
    private LiveSignalBand _candidateBand;
    private int _candidateCount;
    private bool _clipLatched;

    public LiveSignalHysteresisTracker(int requiredFrames = DefaultRequiredFrames)
    {
        // Zero or negative counts become 1.
        _requiredFrames = Math.Max(1, requiredFrames);
    }

    public LiveSignalBand StableBand => _stableBand;

    /// <param name="fastTrack">When true, promote on first matching frame (level just dropped vs tone).</param>
    public LiveSignalBand Update(double dbfs, float peakAbs, bool fastTrack = false)
    {
        // A zero, negative or non-finite peak yields NaN, which leaves the clip latch as it was.
        var peakDb = peakAbs > 0f && float.IsFinite(peakAbs)
            ? 20.0 * Math.Log10(peakAbs)
            : double.NaN;

        _clipLatched = ResolveClipLatch(peakDb, _clipLatched);

        var instant = ClassifyInstant(dbfs, peakAbs, _clipLatched);
        // Falling back to the stable band discards any partly counted candidate.
        if (instant == _stableBand)
        {
            _candidateBand = instant;
            _candidateCount = 0;
            return _stableBand;
        }

        // A new candidate starts at count 1, so with 3 required frames the third consecutive call
        // promotes it. With fastTrack the second consecutive call promotes it, because the count
        // then reaches 2, which is at least 1.
        if (instant != _candidateBand)
        {
            _candidateBand = instant;
            _candidateCount = 1;
            return _stableBand;
        }

        _candidateCount++;
        var needed = fastTrack ? 1 : _requiredFrames;
        if (_candidateCount >= needed)
        {
            _stableBand = instant;
            _candidateCount = 0;
        }

        return _stableBand;
    }

    public void Reset()
    {
        _stableBand = LiveSignalBand.NoSignal;
        _candidateBand = LiveSignalBand.NoSignal;
        _candidateCount = 0;
        _clipLatched = false;
    }

    private static bool ResolveClipLatch(double peakDbfs, bool previous)
    {
        if (!double.IsFinite(peakDbfs))
        {
            return previous;
        }

        // Peaks strictly between -6 and -3 dBFS keep the previous latch state, so the band does
        // not flicker around the clip level.
        if (peakDbfs >= ClipEnterPeakDbfs)
        {
            return true;
        }

        if (peakDbfs <= ClipClearPeakDbfs)
        {
            return false;
        }

        return previous;
    }

    private static LiveSignalBand ClassifyInstant(double dbfs, float peakAbs, bool clipLatched)
    {
        if (clipLatched || (float.IsFinite(peakAbs) && peakAbs >= 0.985f))
        {
            return LiveSignalBand.Clip;
        }

        if (!double.IsFinite(dbfs))
        {
            return LiveSignalBand.NoSignal;
        }

        // Levels at or below -60 are NoSignal and levels in (-60, -57] are Low; anything above
        // goes to ClassifyCold, which also gives Low up to -30.
        if (dbfs <= LowEnterDbfs)
        {
            return LiveSignalBand.NoSignal;
        }

        if (dbfs <= LowClearDbfs)
        {
            return LiveSignalBand.Low;
        }

        return LiveSignalClassifier.ClassifyCold(dbfs, peakAbs);
    }
}
