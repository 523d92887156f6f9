/*
 * Keeps the live display centred near −24 dBFS. TryComputeViewOffsetUpdate turns the display-band
 * median into a target offset, clamps it, smooths it from the previous offset, and returns both
 * the new offset and a result record for logging. ApplyViewOffsetToVisualBuffer then adds that
 * offset to each finite band, writing into a separate buffer.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Live spectroscope only: maintain a bounded visual view offset so displayed levels
/// center around -24 dBFS without affecting analysis or EQ export.
/// </summary>
public static class LiveRtaAutoFitViewHelper
{
    /// <summary>
    /// Offset magnitude limit in dB, also printed as the clamp in warning logs.
    /// </summary>
    public const double MaxOffsetDb = 80.0;
    /// <summary>
    /// Step limit passed to SmoothOffset, so the view offset eases toward its target over several
    /// updates.
    /// </summary>
    public const double MaxOffsetStepDb = 2.5;

    public static LiveRtaAutoFitUpdateResult TryComputeViewOffsetUpdate(
        IReadOnlyList<double> preOffsetDisplayDb,
        IReadOnlyList<double> freqHz,
        double previousOffsetDb,
        out double newOffsetDb)
    {
        // The out value is set first, so every early return below still hands back a clamped
        // offset.
        newOffsetDb = LiveRtaAutoFitInvariantGuard.EnforceOffsetAssignment(previousOffsetDb, "read_previous");

        var previousClamped = LiveRtaDisplayBandLevelPolicy.ClampAutoFitOffset(previousOffsetDb);
        // A previous offset that is non-finite or outside the clamp range is replaced by its
        // clamped form, and this update is skipped. The next call then starts from a valid value.
        if (!LiveRtaDisplayBandLevelPolicy.IsFiniteDb(previousOffsetDb) ||
            Math.Abs(previousOffsetDb - previousClamped) > 1e-9)
        {
            newOffsetDb = LiveRtaAutoFitInvariantGuard.EnforceOffsetAssignment(previousClamped, "offset_sanitized");
            return new LiveRtaAutoFitUpdateResult
            {
                Skipped = true,
                SkipReason = "offset_sanitized",
                PreviousOffsetDb = previousOffsetDb,
                AppliedOffsetDb = newOffsetDb,
                WarnLargeOffset = Math.Abs(previousOffsetDb) > MaxOffsetDb
            };
        }

        // Empty or unpaired inputs keep the previous offset unchanged.
        if (preOffsetDisplayDb.Count == 0 || preOffsetDisplayDb.Count != freqHz.Count)
        {
            return new LiveRtaAutoFitUpdateResult
            {
                Skipped = true,
                SkipReason = "length_mismatch",
                PreviousOffsetDb = previousClamped,
                AppliedOffsetDb = previousClamped
            };
        }

        if (!LiveRtaDisplayBandLevelPolicy.TryComputeAutoFitMedianDb(
                preOffsetDisplayDb,
                freqHz,
                out var medianDb,
                out var validCount))
        {
            // Fewer than 5 valid bands is reported as too few. Otherwise the policy rejected the
            // median value itself.
            var skipReason = validCount < 5
                ? "insufficient_valid_bands"
                : "invalid_median";
            LiveRtaAutoFitInvariantGuard.LogRejectedMedian(medianDb, validCount, skipReason);
            return new LiveRtaAutoFitUpdateResult
            {
                Skipped = true,
                SkipReason = skipReason,
                ValidBandCount = validCount,
                MedianDb = medianDb,
                PreviousOffsetDb = previousClamped,
                AppliedOffsetDb = previousClamped
            };
        }

        // Example: median −40 dB gives a raw offset of +16, which would lift the median to −24.
        var rawDesired = -24.0 - medianDb;
        var desired = LiveRtaDisplayBandLevelPolicy.ClampAutoFitOffset(rawDesired);
        var applied = LiveRtaDisplayBandLevelPolicy.SmoothOffset(previousClamped, desired, MaxOffsetStepDb);
        newOffsetDb = LiveRtaAutoFitInvariantGuard.EnforceOffsetAssignment(applied, "auto_fit_update");

        return new LiveRtaAutoFitUpdateResult
        {
            Updated = true,
            ValidBandCount = validCount,
            MedianDb = medianDb,
            RawDesiredOffsetDb = rawDesired,
            DesiredOffsetDb = desired,
            AppliedOffsetDb = newOffsetDb,
            PreviousOffsetDb = previousClamped,
            WarnLargeOffset = Math.Abs(rawDesired) > MaxOffsetDb
        };
    }

    /// <summary>
    /// Throws when lengths differ. Non-finite bands become NaN so they are not drawn at a shifted
    /// level.
    /// </summary>
    public static void ApplyViewOffsetToVisualBuffer(
        IReadOnlyList<double> preOffsetDisplayDb,
        double[] visualDest,
        double viewOffsetDb)
    {
        if (preOffsetDisplayDb.Count != visualDest.Length)
        {
            throw new ArgumentException("Live RTA visual buffer length mismatch.");
        }

        var offset = LiveRtaDisplayBandLevelPolicy.ClampAutoFitOffset(viewOffsetDb);
        for (var i = 0; i < preOffsetDisplayDb.Count; i++)
        {
            var base_ = preOffsetDisplayDb[i];
            if (!LiveRtaDisplayBandLevelPolicy.IsFiniteDb(base_))
            {
                visualDest[i] = double.NaN;
                continue;
            }

            // An offset under 1e-9 copies the input unchanged instead of adding a near-zero value.
            visualDest[i] = Math.Abs(offset) < 1e-9 ? base_ : base_ + offset;
        }
    }
}
