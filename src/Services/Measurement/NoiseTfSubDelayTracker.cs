/*
 * Keeps a rolling window of recent (delay, score) observations and a locked delay cluster, so the
 * chosen sub-sample delay moves to another cluster only when that cluster is clearly better or
 * more stable. SelectWithHysteresis picks among ranked peak candidates using the current lock.
 * Observe records a measured delay, then either extends the lock or replaces it. EstimateStability
 * measures how much of the history fell within ClusterToleranceMs of a delay. Reset clears both
 * history and lock, and no state is guarded by a lock.
 */
using MineLix.Models;

namespace MineLix.Services.Measurement;

/// <summary>
/// Giữ cụm sub-sample ổn định qua nhiều lần đo, tránh nhảy giữa cụm tốt/xấu.
/// </summary>
public sealed class NoiseTfSubDelayTracker
{
    public const int HistoryCapacity = 12;
    public const double ClusterToleranceMs = 0.75;
    /// <summary>
    /// A challenger must score at least 12% above the locked value to win; for example, a locked
    /// score of 0.50 needs 0.56 or more.
    /// </summary>
    public const double SwitchScoreRatio = 1.12;
    public const int MinStableFrames = 3;

    /// <summary>
    /// Oldest entries come out first; Observe trims the queue to HistoryCapacity entries after each
    /// enqueue.
    /// </summary>
    private readonly Queue<(double DelayMs, double Score)> _history = new();
    private double? _lockedDelayMs;
    /// <summary>
    /// Holds the highest score seen while the current lock kept getting hits, not the latest score.
    /// </summary>
    private double _lockedScore;
    private int _lockedHits;
    /// <summary>
    /// Updated on every Observe call, even when the delay is non-finite and nothing else changes.
    /// </summary>
    private NoiseTfDelayTrust _lastTrust;

    public double? LockedDelayMs => _lockedDelayMs;
    public int LockedHits => _lockedHits;
    public NoiseTfDelayTrust LastTrust => _lastTrust;

    public void Reset()
    {
        _history.Clear();
        _lockedDelayMs = null;
        _lockedScore = 0;
        _lockedHits = 0;
        _lastTrust = NoiseTfDelayTrust.Untrusted;
    }

    /// <summary>
    /// Tỷ lệ frame gần đây thuộc cụm [delayMs] ± <see cref="ClusterToleranceMs"/>.
    /// </summary>
    public double EstimateStability(double delayMs)
    {
        // A non-finite delay or an empty history yields 0 rather than dividing by zero.
        if (!double.IsFinite(delayMs) || _history.Count == 0)
        {
            return 0;
        }

        var hits = 0;
        foreach (var (d, _) in _history)
        {
            if (SameCluster(d, delayMs))
            {
                hits++;
            }
        }

        // For example, if 9 of 12 stored delays lie within 0.75 ms, the result is 0.75.
        return (double)hits / _history.Count;
    }

    public AcousticSubTfDelayFinder.PeakCandidate SelectWithHysteresis(
        IReadOnlyList<AcousticSubTfDelayFinder.PeakCandidate> ranked)
    {
        if (ranked.Count == 0)
        {
            throw new ArgumentException("ranked candidates required.", nameof(ranked));
        }

        var best = ranked[0];
        // With no lock yet, the top-ranked candidate wins unconditionally.
        if (!_lockedDelayMs.HasValue || !double.IsFinite(_lockedDelayMs.Value))
        {
            return best;
        }

        var locked = _lockedDelayMs.Value;
        AcousticSubTfDelayFinder.PeakCandidate? sameClusterCandidate = null;
        // The first match in ranked order stands for the locked cluster; later matches are
        // ignored.
        foreach (var candidate in ranked)
        {
            if (SameCluster(candidate.DelayMs, locked))
            {
                sameClusterCandidate = candidate;
                break;
            }
        }

        if (sameClusterCandidate == null)
        {
            return best;
        }

        var scoreLocked = sameClusterCandidate.CombinedScore;
        // Hysteresis step: with a locked-cluster score of 0.80, a best score of 0.88 is below
        // 0.896, so the lock is kept.
        if (best.CombinedScore < scoreLocked * SwitchScoreRatio)
        {
            return sameClusterCandidate;
        }

        var bestStability = EstimateStability(best.DelayMs);
        // Even a clearly higher-scoring best is rejected if its delay appeared in under 35% of
        // history while the lock has at least 3 hits.
        if (bestStability < 0.35 && _lockedHits >= 3)
        {
            return sameClusterCandidate;
        }

        return best;
    }

    public void Observe(double delayMs, double score, NoiseTfDelayTrust trust)
    {
        _lastTrust = trust;
        if (!double.IsFinite(delayMs))
        {
            return;
        }

        _history.Enqueue((delayMs, score));
        while (_history.Count > HistoryCapacity)
        {
            _history.Dequeue();
        }

        // A hit re-centres the lock on the newest delay, so the lock can drift across several
        // steps of up to 0.75 ms each.
        if (_lockedDelayMs is double locked && SameCluster(locked, delayMs))
        {
            _lockedHits++;
            _lockedScore = Math.Max(_lockedScore, score);
            _lockedDelayMs = delayMs;
            return;
        }

        // History already contains the new delay here. For example, with stabilities 0.50 for the
        // new delay and 0.33 for the lock, 0.50 ≥ 0.48 forces a switch, and the hit count restarts
        // at 1.
        if (!_lockedDelayMs.HasValue
            || score >= _lockedScore * SwitchScoreRatio
            || EstimateStability(delayMs) >= EstimateStability(_lockedDelayMs.Value) + 0.15)
        {
            _lockedDelayMs = delayMs;
            _lockedScore = score;
            _lockedHits = 1;
        }
    }

    /// <summary>
    /// The tolerance is inclusive, and NaN or infinity never matches any cluster.
    /// </summary>
    public static bool SameCluster(double aMs, double bMs) =>
        double.IsFinite(aMs) && double.IsFinite(bMs) && Math.Abs(aMs - bMs) <= ClusterToleranceMs;
}
