/*
 * Picks a FIR tap count and an operator-facing outcome from up to three exported effect reports,
 * one per tap count. SelectFromEffects walks a fixed priority list and returns the first rule that
 * matches. SelectForDalvevoLabExport either runs that same list and then pins the result to 1024
 * taps, or applies its own shorter list that always lands on 512 taps. Every result sets TapCount
 * and TapCountIndex together through TapCountToIndex, so the two stay in step.
 * FormatFirSummaryLine builds the one-line FIR text on its own and shares no state with the
 * selectors.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Operator quick mode: choose best available tap count from exported 512/1024/2048 effect reports.
/// </summary>
public static class OperatorAutoTapSelector
{
    /// <summary>Selector order: 1024 → 512 → 2048 (2048 only in Technician Mode).</summary>
    public static MineLix.Models.OperatorAutoTapSelection SelectFromEffects(
        ExportedFirEffectReport? effect512,
        ExportedFirEffectReport? effect1024,
        ExportedFirEffectReport? effect2048,
        bool technicianMode,
        double regionLowHz)
    {
        // Meaningful reports are tried first, in the order 1024, 512, then 2048. A null report
        // just skips its rule.
        if (effect1024 is not null && FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(effect1024))
        {
            return new OperatorAutoTapSelection
            {
                TapCount = 1024,
                TapCountIndex = TapCountToIndex(1024),
                Outcome = OperatorFirOutcomeKind.Meaningful,
                Message = "Auto selected 1024 taps for this region.",
            };
        }

        if (effect512 is not null && FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(effect512))
        {
            return new OperatorAutoTapSelection
            {
                TapCount = 512,
                TapCountIndex = TapCountToIndex(512),
                Outcome = OperatorFirOutcomeKind.Meaningful,
                Message = "Auto selected 512 taps for this region.",
            };
        }

        // A 2048 report is only considered when technicianMode is true. With it off, a meaningful
        // 2048 report is passed over and the later rules decide.
        if (technicianMode && effect2048 is not null &&
            FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(effect2048))
        {
            return new OperatorAutoTapSelection
            {
                TapCount = 2048,
                TapCountIndex = TapCountToIndex(2048),
                Outcome = OperatorFirOutcomeKind.Meaningful,
                Message = "Auto selected 2048 taps (Technician Mode).",
            };
        }

        // The latency-test check looks only at the 1024 report. A 512 or 2048 report that is near
        // identity falls through to the region and fallback rules.
        if (effect1024 is not null && FirVerifyStrongerRebuildPolicy.IsLatencyTestOrNearIdentity(effect1024))
        {
            return new OperatorAutoTapSelection
            {
                TapCount = 1024,
                TapCountIndex = TapCountToIndex(1024),
                Outcome = OperatorFirOutcomeKind.LatencyTestOnly,
                Message = "FIR Latency Test Only — phase may not improve.",
            };
        }

        // This is reached only when no report is meaningful and the 1024 report is not a latency
        // test. Example: regionLowHz 300 returns TryNarrowerRegion with 1024 taps, even when
        // effect1024 is null.
        if (regionLowHz < 500)
        {
            return new OperatorAutoTapSelection
            {
                TapCount = 1024,
                TapCountIndex = TapCountToIndex(1024),
                Outcome = OperatorFirOutcomeKind.TryNarrowerRegion,
                Message = "Low region edge — try a narrower band or remeasure.",
            };
        }

        // As a fallback, 1024 taps are chosen whenever a 1024 report exists at all, meaningful or
        // not; otherwise 512, with outcome NoUsefulFir.
        return new OperatorAutoTapSelection
        {
            TapCount = effect1024 is not null ? 1024 : 512,
            TapCountIndex = effect1024 is not null ? TapCountToIndex(1024) : TapCountToIndex(512),
            Outcome = OperatorFirOutcomeKind.NoUsefulFir,
            Message = "No useful FIR found. Try narrower region or improve measurement.",
        };
    }

    /// <summary>
    /// Exact sizes map to 0–3. Any other value rounds up to the next bucket, and anything above
    /// 2048 lands on 3. Examples: 700 gives 1, 3000 gives 3, and 100 or a negative count gives 0.
    /// </summary>
    public static int TapCountToIndex(int taps) => taps switch
    {
        512 => 0,
        1024 => 1,
        2048 => 2,
        4096 => 3,
        _ => taps <= 512 ? 0 : taps <= 1024 ? 1 : taps <= 2048 ? 2 : 3,
    };

    /// <summary>
    /// Hidden Lab: default DALVEVO tap profile for export/verify. Pins 48 kHz · 512 taps.
    /// </summary>
    public static bool SelectForDalvevoLabExport(
        ExportedFirEffectReport? effect512,
        ExportedFirEffectReport? effect1024,
        ExportedFirEffectReport? effect2048,
        double regionLowHz,
        bool allowAdvanced1024,
        out MineLix.Models.OperatorAutoTapSelection selection)
    {
        // With allowAdvanced1024 the shared selector runs with Technician Mode forced off, so 2048
        // is never chosen here. The result is then pinned to 1024 taps.
        if (allowAdvanced1024)
        {
            selection = SelectFromEffects(effect512, effect1024, effect2048, technicianMode: false, regionLowHz);
            // When the shared rules settled on 512, the count and index are rewritten to 1024. The
            // outcome is kept, and the fixed DALVEVO note is appended, or used alone if the
            // message is blank.
            if (selection.TapCount != 1024)
            {
                selection = new OperatorAutoTapSelection
                {
                    TapCount = 1024,
                    TapCountIndex = TapCountToIndex(1024),
                    Outcome = selection.Outcome,
                    Message = string.IsNullOrWhiteSpace(selection.Message)
                        ? "DALVEVO hiện tại đang nhận 512 taps. 1024 taps có thể báo file format wrong."
                        : selection.Message +
                          " DALVEVO hiện tại đang nhận 512 taps. 1024 taps có thể báo file format wrong.",
                };
            }
            else if (!selection.Message.Contains("512 taps", StringComparison.OrdinalIgnoreCase))
            {
                // The result is already 1024, so the DALVEVO note is appended unless the message
                // already mentions "512 taps" (case-insensitive).
                selection = new OperatorAutoTapSelection
                {
                    TapCount = selection.TapCount,
                    TapCountIndex = selection.TapCountIndex,
                    Outcome = selection.Outcome,
                    Message = selection.Message +
                              " DALVEVO hiện tại đang nhận 512 taps. 1024 taps có thể báo file format wrong.",
                };
            }

            // The method returns true on every path; callers read the decision from selection.
            return true;
        }

        // Without the advanced flag only the 512 report is consulted, and every branch below
        // returns 512 taps. The 1024 and 2048 reports play no part on this path.
        if (effect512 is not null && FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(effect512))
        {
            selection = new OperatorAutoTapSelection
            {
                TapCount = 512,
                TapCountIndex = TapCountToIndex(512),
                Outcome = OperatorFirOutcomeKind.Meaningful,
                Message = "DALVEVO 48 kHz 512-tap profile selected for Lab export.",
            };
            return true;
        }

        if (effect512 is not null && FirVerifyStrongerRebuildPolicy.IsLatencyTestOrNearIdentity(effect512))
        {
            selection = new OperatorAutoTapSelection
            {
                TapCount = 512,
                TapCountIndex = TapCountToIndex(512),
                Outcome = OperatorFirOutcomeKind.LatencyTestOnly,
                Message = "FIR Latency Test Only — DALVEVO 512-tap Lab profile.",
            };
            return true;
        }

        // This is the same 500 Hz low-edge rule as in SelectFromEffects, but it answers with 512
        // taps.
        if (regionLowHz < 500)
        {
            selection = new OperatorAutoTapSelection
            {
                TapCount = 512,
                TapCountIndex = TapCountToIndex(512),
                Outcome = OperatorFirOutcomeKind.TryNarrowerRegion,
                Message = "Low region edge — try a narrower band or remeasure (DALVEVO 512-tap).",
            };
            return true;
        }

        selection = new OperatorAutoTapSelection
        {
            TapCount = 512,
            TapCountIndex = TapCountToIndex(512),
            Outcome = OperatorFirOutcomeKind.NoUsefulFir,
            Message = "No useful FIR found. Try narrower region or improve measurement (DALVEVO 512-tap).",
        };
        return true;
    }

    /// <summary>
    /// Latency is shown with two decimals, or as a dash when latencyMs is NaN or infinite.
    /// sampleRateHz is printed rounded to a whole number.
    /// </summary>
    public static string FormatFirSummaryLine(int taps, double sampleRateHz, double latencyMs) =>
        $"FIR: {taps} taps · {sampleRateHz:0} kHz · latency {(double.IsFinite(latencyMs) ? $"{latencyMs:0.00} ms" : "—")}";
}
