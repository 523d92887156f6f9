/*
 * Builds a pass/fail checklist that decides whether two AlignTraceSnapshot traces may be compared.
 * BuildChecklist runs each check in a fixed order, and IsReady collapses the list into one
 * readiness flag, so callers build the list first and then pass it to IsReady.
 * TrySameTimeReference and HasUsableFrequencyGrid each feed one item, and TrySameTimeReference can
 * also be called on its own. Nothing is stored between calls.
 */
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Alignment;

/// <summary>Điều kiện so sánh submarine (v1.8.0) — không đổi DSP / compensation.</summary>
public static class AlignmentValidationService
{
    /// <summary>Ngưỡng correlation tối thiểu cho READY (bổ sung sau dây điều kiện).</summary>
    public const double MinCorrelation = 0.55;

    /// <summary>Tolerance lưới tần số (Hz) khi kiểm tra grid nội suy.</summary>
    public const double FreqGridToleranceHz = 0.5;

    public static IReadOnlyList<AlignmentChecklistItem> BuildChecklist(
        AlignTraceSnapshot? a,
        AlignTraceSnapshot? b)
    {
        var items = new List<AlignmentChecklistItem>(10);

        // With either side missing, the later checks would dereference null, so a single failed
        // item is returned and IsReady then reports not ready.
        if (a == null || b == null)
        {
            items.Add(new AlignmentChecklistItem
            {
                Label = "Đủ hai Snapshot",
                Passed = false,
                Detail = "Chọn Loa 1 và Loa 2.",
            });
            return items;
        }

        items.Add(new AlignmentChecklistItem
        {
            Label = "Đủ hai Snapshot",
            Passed = true,
        });

        // Identity is judged only by SourceId, so two different payloads carrying the same
        // SourceId also fail here.
        items.Add(new AlignmentChecklistItem
        {
            Label = "Hai Snapshot khác nhau",
            Passed = a.SourceId != b.SourceId,
            Detail = a.SourceId == b.SourceId ? "Không chọn trùng một Snapshot." : null,
        });

        var aNoise = NoiseTfSnapshotFactory.IsNoiseTfSnapshot(a.Payload);
        var bNoise = NoiseTfSnapshotFactory.IsNoiseTfSnapshot(b.Payload);
        items.Add(new AlignmentChecklistItem
        {
            Label = "Snapshot Noise TF",
            Passed = aNoise && bNoise,
            Detail = !(aNoise && bNoise)
                ? "Chỉ hỗ trợ Snapshot Noise TF."
                : null,
        });

        items.Add(new AlignmentChecklistItem
        {
            Label = "Dữ liệu Phase hợp lệ",
            Passed = a.HasPhase && b.HasPhase,
        });
        items.Add(new AlignmentChecklistItem
        {
            Label = "Dữ liệu Magnitude hợp lệ",
            Passed = a.HasMagnitude && b.HasMagnitude,
        });

        // Each side passes if either delay value is a finite number; NaN or infinity counts as
        // missing, so a snapshot holding only EffectiveDelayMs = NaN and FoundOrDelayMs = null
        // fails.
        var okDelayA = a.EffectiveDelayMs is double da0 && double.IsFinite(da0)
            || a.FoundOrDelayMs is double df0 && double.IsFinite(df0);
        var okDelayB = b.EffectiveDelayMs is double db0 && double.IsFinite(db0)
            || b.FoundOrDelayMs is double df1 && double.IsFinite(df1);
        items.Add(new AlignmentChecklistItem
        {
            Label = "Delay metadata hợp lệ",
            Passed = okDelayA && okDelayB,
            Detail = !(okDelayA && okDelayB)
                ? "Thiếu Found/Effective Delay trên Snapshot."
                : null,
        });

        // The detail text is kept on the item in every case, pass or fail, so the user sees which
        // rule matched.
        var sameRef = TrySameTimeReference(a, b, out var refDetail);
        items.Add(new AlignmentChecklistItem
        {
            Label = "Reference / Session hợp lệ",
            Passed = sameRef,
            Detail = refDetail,
        });

        var gridA = HasUsableFrequencyGrid(a.Payload);
        var gridB = HasUsableFrequencyGrid(b.Payload);
        items.Add(new AlignmentChecklistItem
        {
            Label = "Frequency grid có thể nội suy",
            Passed = gridA && gridB,
        });

        // A missing correlation passes; only a present value below MinCorrelation fails, for
        // example 0.54 fails while null or 0.55 passes.
        var corrOk = (a.Payload.Correlation is not double ca || ca >= MinCorrelation)
                     && (b.Payload.Correlation is not double cb || cb >= MinCorrelation);
        items.Add(new AlignmentChecklistItem
        {
            Label = "Signal quality / Correlation",
            Passed = corrOk,
            Detail = corrOk ? null : $"Correlation dưới ngưỡng {MinCorrelation:0.00}.",
        });

        return items;
    }

    public static bool IsReady(IReadOnlyList<AlignmentChecklistItem> checklist)
    {
        // All() is true for an empty list, so the Count guard stops an empty checklist from
        // reading as ready.
        return checklist.Count > 0 && checklist.All(static c => c.Passed);
    }

    /// <summary>
    /// Hai Snapshot phải cùng thời gian đo mới đáng so sánh submarine (v1.8.0).
    /// </summary>
    public static bool TrySameTimeReference(
        AlignTraceSnapshot a,
        AlignTraceSnapshot b,
        out string? detail)
    {
        detail = null;

        // When both session IDs exist they alone decide the result, so different sessions fail
        // even if both sides carry delay metadata.
        if (a.SessionId is { } sa && b.SessionId is { } sb)
        {
            if (sa == sb)
            {
                detail = $"Cùng Measurement Session #{sa}.";
                return true;
            }

            detail = "Không xác nhận được mốc thời gian chung (Session khác nhau).";
            return false;
        }

        // This fallback runs when at least one session ID is missing; here any delay value passes,
        // including NaN, unlike the finiteness test in BuildChecklist.
        if (a.EffectiveDelayMs is double || a.FoundOrDelayMs is double)
        {
            if (b.EffectiveDelayMs is double || b.FoundOrDelayMs is double)
            {
                detail = "Session ID thiếu — dùng Delay metadata (kiểm tra cùng REF/setup).";
                return true;
            }
        }

        detail = "Không xác nhận được mốc thời gian chung.";
        return false;
    }

    private static bool HasUsableFrequencyGrid(MeasurementSnapshot s)
    {
        var f = s.PhaseFrequenciesHz;
        // && binds tighter than ||, so the axis passes if phase frequencies have at least 8
        // points, or otherwise if magnitude frequencies do.
        if (!(f != null && f.Length >= 8 || s.MagnitudeFrequenciesHz.Length >= 8))
            return false;
        // Display phase is tried first, and raw phase is the fallback only when display phase is
        // null or shorter than 8.
        var p = s.PhaseDegrees;
        if (p == null || p.Length < 8)
        {
            p = s.RawPhaseDegrees;
            if (p == null || p.Length < 8)
                return false;
        }
        return s.MagnitudeDb.Length >= 8;
    }
}
