namespace MineLix.Services.Delay;

using MineLix.Models;
using MineLix.Services.Analysis;

/// <summary>
/// Tracks a short history of inserted-mode candidate-delay estimates and decides which one to
/// show to the user. The insertion card shows a HELD candidate (not the raw live one) so a
/// transient delay jump can't blank the display or overwrite the value the user is about to
/// insert. State lives here, not in the mutable <see cref="NoiseTfDelayEstimate"/> model.
/// Per Phase 3 policy:
///   - Trusted requires recent delay jitter ≤ <see cref="MaxTrustedJitterMs"/>, stable
///     confidence ≥ <see cref="StableConfUpToTrusted"/>, and a high enough valid-candidate
///     ratio in the history window.
///   - Preview can be displayed even when the window has high jitter ("Preview unstable").
///   - Hold-last-valid window: a single low-confidence or out-of-range frame doesn't blank
///     the card; the last valid display candidate is held for up to ~1500 ms.
/// </summary>
public sealed class CandidateStabilityTracker
{
    /// <summary>
    /// Frame counts turn into time only at the 200 ms call rate: 15 × 200 = 3000 ms of history, and
    /// 8 × 200 = 1600 ms to reach Trusted.
    /// </summary>
    public const int HistoryCapacity = 15;                          // ~3s at 200 ms timer
    public const double ClusterToleranceMs = 0.35;                  // "same 0.3 ms bucket"
    public const double MaxTrustedJitterMs = 0.35;                  // "window delay range ≤ 0.3-0.4 ms"
    public const double MinValidRatioForTrusted = 0.7;              // "valid candidate ≥ 70 %"
    public const double StableConfUpToTrusted = 0.7;                // stable confidence threshold
    public const double StableConfDownToPreview = 0.5;              // hysteresis lower
    public const double StableConfDownToUntrusted = 0.25;           // dropout threshold
    public const int FramesUpToTrusted = 8;                         // ~1.5 s at 200 ms
    public const int FramesDownToPreview = 15;                      // ~3 s — slower drop hysteresis
    /// <summary>
    /// Also bounds how long a held candidate survives without a fresh eligible frame.
    /// </summary>
    public const int UntrustedHoldMs = 1500;                        // how long to hold before dropping to Untrusted
    public const int CandidateHoldMs = 1500;                        // hold last valid display candidate

    private readonly Queue<(long UtcTicks, double DelayMs, double Score, bool IsValid)> _history =
        new(capacity: HistoryCapacity);
    private NoiseTfDelayEstimate? _heldEligible;
    private long _lastValidUtcTicks;
    private long _lowConfUntrustedSinceTicks;                       // <=0 when not in that state
    private readonly CandidateStabilityState _state = new();

    public CandidateStabilityState State => _state;
    public NoiseTfDelayEstimate? HeldEligible => _heldEligible;

    /// <summary>
    /// Zero ticks mean "no valid frame yet", which the hold branch checks before computing an age.
    /// </summary>
    public void Reset()
    {
        _history.Clear();
        _state.Reset();
        _heldEligible = null;
        _lastValidUtcTicks = 0;
        _lowConfUntrustedSinceTicks = 0;
    }

    /// <summary>
    /// Observe a fresh live candidate-delay estimate. Returns the display candidate the
    /// UI should show. The returned estimate may be a HELD copy of a previously-emitted
    /// eligible estimate (with <c>Trust</c> rewritten from the tracker's current trust).
    /// Returns null when no eligible estimate has been seen yet AND <paramref name="live"/>
    /// itself is not eligible — the caller should hide the insertion card in that case.
    /// </summary>
    public NoiseTfDelayEstimate? ObserveAndResolveDisplayCandidate(
        NoiseTfDelayEstimate? live, double stableConfidence01,
        long nowUtcTicks, bool isInserted)
    {
        // Inserted frames return early, leaving history, stats and trust frozen; they resume from
        // the pre-insert values afterwards.
        if (isInserted)
        {
            // Signal is already inserted — callers show "Aligned" instead.
            _state.IsHoldingWeakFrames = false;
            _state.StatusLine = "";
            return live;
        }

        // Eligibility also needs a finite delay above 0.05 ms, so zero or near-zero delays never
        // become the held candidate.
        bool liveEligible = live is not null
            && live.IsCandidateEligible
            && live.HasFiniteDelay && live.DelayMs > 0.05;

        if (liveEligible)
        {
            _heldEligible = live;
            _lastValidUtcTicks = nowUtcTicks;
            _state.IsHoldingWeakFrames = false;
        }
        else if (_heldEligible is not null && _lastValidUtcTicks > 0)
        {
            // TicksPerMillisecond is 10 000. For example, 12 000 000 ticks since the last valid
            // frame is 1200 ms, still within the 1500 ms hold.
            double heldAgeMs = (nowUtcTicks - _lastValidUtcTicks) / (double)TimeSpan.TicksPerMillisecond;
            if (heldAgeMs <= UntrustedHoldMs)
            {
                _state.IsHoldingWeakFrames = true;
            }
            else
            {
                // Past the hold the candidate is dropped, and the trust update then forces
                // Untrusted.
                _heldEligible = null;
                _state.IsHoldingWeakFrames = false;
            }
        }

        // Maintain the history window — every frame, eligible or not, up to 15 entries.
        _history.Enqueue((nowUtcTicks,
            liveEligible ? live!.DelayMs : double.NaN,
            liveEligible ? live!.Score : double.NaN,
            liveEligible));
        while (_history.Count > HistoryCapacity) _history.Dequeue();

        // Stats.
        UpdateStats();
        // Hysteresis-based trust update.
        UpdateTrustHysteresis(stableConfidence01, nowUtcTicks);

        // Pick the display candidate.
        UpdateStatusLine();
        if (_heldEligible is null)
        {
            // The caller decides how to render "no eligible estimate" — return null.
            return liveEligible ? live : null;
        }

        var held = liveEligible ? live! : _heldEligible;
        // The live instance is returned unchanged only when its trust already matches and nothing
        // is held. Otherwise `with` builds a copy, leaving the stored estimate's Trust and Reason
        // untouched.
        if (held.Trust == _state.DisplayTrust && liveEligible && !_state.IsHoldingWeakFrames)
        {
            return held;
        }
        // Held copy with the tracker's current trust + a hold-reason note when applicable.
        return held with
        {
            Trust = _state.DisplayTrust,
            Reason = AppendHoldReason(held.Reason),
        };
    }

    private string? AppendHoldReason(string? reason)
    {
        // _heldEligible keeps its original Reason, so the hold suffix goes onto each returned copy
        // once and never piles up across frames.
        if (!_state.IsHoldingWeakFrames) return reason;
        if (string.IsNullOrWhiteSpace(reason)) return "hold: signal fluctuating";
        return reason + " · hold";
    }

    /// <summary>
    /// Must run before UpdateTrustHysteresis, which reads the jitter and valid ratio set here.
    /// </summary>
    private void UpdateStats()
    {
        var cluster = new List<double>(capacity: _history.Count);
        int valid = 0;
        foreach (var (_, delay, _, ok) in _history)
        {
            if (ok && double.IsFinite(delay)) { cluster.Add(delay); valid++; }
        }

        // Ineligible frames stay in the window as NaN, so they lower the ratio without moving the
        // median or jitter. E.g. 11 valid of 15 gives 0.73 and passes the 0.7 floor; 10 gives 0.67
        // and fails.
        _state.ValidCandidateRatio = _history.Count == 0 ? 0 : (double)valid / _history.Count;
        if (cluster.Count == 0)
        {
            _state.CandidateMedianMs = double.NaN;
            _state.CandidateJitterMs = double.NaN;
            // With no valid frame in the window, the held estimate's own delay is reported instead
            // of a median.
            _state.HeldDelayMs = _heldEligible?.DelayMs ?? double.NaN;
            return;
        }

        cluster.Sort();
        int n = cluster.Count;
        // Median of eligible delays, with jitter as the full max−min range. E.g. 2.1, 2.2, 2.4 ms
        // gives median 2.2 and jitter 0.3, inside 0.35; 2.1, 2.2, 2.4, 2.5 gives median 2.3.
        double median = n % 2 == 1
            ? cluster[n / 2]
            : 0.5 * (cluster[n / 2 - 1] + cluster[n / 2]);
        _state.CandidateMedianMs = median;
        _state.CandidateJitterMs = cluster[n - 1] - cluster[0];
        _state.HeldDelayMs = median;
    }

    private void UpdateTrustHysteresis(double stableConfidence01, long nowUtcTicks)
    {
        double conf = double.IsFinite(stableConfidence01) ? stableConfidence01 : 0.0;
        // NaN jitter (no valid frame) never blocks trust by itself; the ratio check still does.
        bool jitterTrustedOk = !double.IsFinite(_state.CandidateJitterMs)
            || _state.CandidateJitterMs <= MaxTrustedJitterMs;
        bool validRatioOk = _state.ValidCandidateRatio >= MinValidRatioForTrusted;
        bool hasEligible = _heldEligible is not null && _heldEligible.HasFiniteDelay;

        if (!hasEligible)
        {
            _state.DisplayTrust = NoiseTfDelayTrust.Untrusted;
            _state.TrustedUpStreak = 0;
            _state.TrustedDownStreak = 0;
            _lowConfUntrustedSinceTicks = 0;
            return;
        }

        // Confidence below 0.25 must persist for 1500 ms before it forces Untrusted, skipping the
        // 15-frame Trusted drop. Until then, evaluation falls through to the normal rules.
        if (conf < StableConfDownToUntrusted)
        {
            if (_lowConfUntrustedSinceTicks == 0)
            {
                _lowConfUntrustedSinceTicks = nowUtcTicks;
            }
            double elapsed = (nowUtcTicks - _lowConfUntrustedSinceTicks) / (double)TimeSpan.TicksPerMillisecond;
            if (elapsed >= UntrustedHoldMs)
            {
                _state.DisplayTrust = NoiseTfDelayTrust.Untrusted;
                _state.TrustedUpStreak = 0;
                _state.TrustedDownStreak = 0;
                return;
            }
        }
        else
        {
            _lowConfUntrustedSinceTicks = 0;
        }

        // Once Trusted, confidence between 0.5 and 0.7 keeps it there. Dropping needs 15
        // consecutive bad frames, and any good frame restarts that count.
        if (_state.DisplayTrust == NoiseTfDelayTrust.Trusted)
        {
            if (conf < StableConfDownToPreview || !jitterTrustedOk)
            {
                _state.TrustedDownStreak++;
            }
            else
            {
                _state.TrustedDownStreak = 0;
            }
            if (_state.TrustedDownStreak >= FramesDownToPreview)
            {
                _state.DisplayTrust = NoiseTfDelayTrust.Preview;
                _state.TrustedDownStreak = 0;
                _state.TrustedUpStreak = 0;
            }
            return;
        }

        // Promotion needs 8 consecutive frames meeting all three conditions; a single miss
        // restarts the count.
        if (conf >= StableConfUpToTrusted && jitterTrustedOk && validRatioOk)
        {
            _state.TrustedUpStreak++;
        }
        else
        {
            _state.TrustedUpStreak = 0;
        }

        if (_state.TrustedUpStreak >= FramesUpToTrusted)
        {
            _state.DisplayTrust = NoiseTfDelayTrust.Trusted;
            _state.TrustedUpStreak = 0;
            _state.TrustedDownStreak = 0;
        }
        else if (_state.DisplayTrust == NoiseTfDelayTrust.Untrusted
            && hasEligible && conf >= 0.35)
        {
            // Untrusted moves to Preview at once when confidence reaches 0.35. Preview returns to
            // Untrusted only through the low-confidence dwell or by losing the held candidate.
            _state.DisplayTrust = NoiseTfDelayTrust.Preview;
        }
    }

    private void UpdateStatusLine()
    {
        double delay = _heldEligible?.DelayMs ?? double.NaN;
        // Shows the held delay, not the window median, so the text matches the returned
        // candidate's delay.
        if (!double.IsFinite(delay) || delay <= 0.05)
        {
            _state.StatusLine = "Đang tìm delay…";
            return;
        }
        if (_state.IsHoldingWeakFrames)
        {
            // InvariantCulture keeps a decimal point whatever the locale; "0.##" prints 2.5 as
            // "2.5" and 3 as "3".
            _state.StatusLine = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Giữ kết quả {delay:0.##} ms — tín hiệu đang dao động");
            return;
        }
        switch (_state.DisplayTrust)
        {
            case NoiseTfDelayTrust.Trusted:
                _state.StatusLine = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Trusted {delay:0.##} ms");
                break;
            case NoiseTfDelayTrust.Preview:
                // A nonzero up-streak means Preview is partway to Trusted, so the candidate is
                // shown as being confirmed.
                _state.StatusLine = _state.TrustedUpStreak > 0
                    ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"Candidate {delay:0.##} ms — đang xác nhận")
                    : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"Preview {delay:0.##} ms — có thể Insert");
                break;
            default:
                _state.StatusLine = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Đang tìm… {delay:0.##} ms");
                break;
        }
    }
}
