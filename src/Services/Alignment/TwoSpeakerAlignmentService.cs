/*
 * Runs a two-speaker delay and polarity alignment and turns the engine output into display, speech
 * and clipboard text. Align checks measurement readiness and the chosen band, then assigns speaker
 * 1 the full-reference role and speaker 2 the adjusted role. It runs
 * FullSubPhaseAlignService.Analyze and lets the anchor choice override which speaker gets the
 * delay. Each early check that fails returns Success = false with a message.
 */
using System;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Alignment;

public static class TwoSpeakerAlignmentService
{
    public static TwoSpeakerAlignResult Align(TwoSpeakerAlignRequest request)
    {
        var checklist = AlignmentValidationService.BuildChecklist(request.Speaker1, request.Speaker2);
        // The detail of the first failed checklist item becomes the error; a generic message is
        // used when no failed item is found.
        if (!AlignmentValidationService.IsReady(checklist))
        {
            var fail = checklist.FirstOrDefault(c => !c.Passed);
            return new TwoSpeakerAlignResult
            {
                Success = false,
                ErrorMessage = fail?.Detail ?? "Chưa thể căn hai loa. Hãy kiểm tra lại điều kiện phép đo."
            };
        }

        // A zero-width or inverted band (High ≤ Low) is rejected before TryCreate, and a null from
        // TryCreate gets the same message.
        if (request.Band.HighHz <= request.Band.LowHz)
        {
            return new TwoSpeakerAlignResult
            {
                Success = false,
                ErrorMessage = "Vùng chọn chưa phù hợp. Hãy chọn vùng hai loa cùng hoạt động."
            };
        }

        var selection = FullSubPhaseAlignSelection.TryCreate(request.Band.LowHz, request.Band.HighHz);
        if (selection == null)
        {
            return new TwoSpeakerAlignResult
            {
                Success = false,
                ErrorMessage = "Vùng chọn chưa phù hợp. Hãy chọn vùng hai loa cùng hoạt động."
            };
        }

        // Roles are assigned on the objects returned by CreateAnalysisCopy: speaker 1 as
        // FullReference, speaker 2 as SubAdjust.
        var s1 = CommonReferencePhaseService.CreateAnalysisCopy(request.Speaker1.Payload);
        var s2 = CommonReferencePhaseService.CreateAnalysisCopy(request.Speaker2.Payload);
        s1.DisplayRole = SnapshotDisplayRole.FullReference;
        s2.DisplayRole = SnapshotDisplayRole.SubAdjust;

        var engine = FullSubPhaseAlignService.Analyze(s1, s2, selection);
        if (!engine.Success)
        {
            return new TwoSpeakerAlignResult
            {
                Success = false,
                ErrorMessage = engine.ErrorMessage ?? "Không tìm được phương án delay ổn định trên vùng đã chọn.",
                EngineResult = engine
            };
        }

        // Each speaker's current delay is its effective delay, else its found delay, else NaN; NaN
        // shows as a dash in the copy text.
        double d1 = request.Speaker1.EffectiveDelayMs ?? request.Speaker1.FoundOrDelayMs ?? double.NaN;
        double d2 = request.Speaker2.EffectiveDelayMs ?? request.Speaker2.FoundOrDelayMs ?? double.NaN;

        double applyMs = engine.ApplyDelayMs;
        bool applyToS1 = engine.ApplyDelayToFullInstead;
        string adviceLine;
        // A fixed anchor overrides the engine's choice of side and uses the magnitude of
        // RecommendedDelayMs. For example, -1.5 ms with KeepSpeaker1 becomes +1.5 ms on speaker 2.
        // Below 0.001 ms the advice says no delay is needed.
        if (request.Anchor == TwoSpeakerAlignAnchor.KeepSpeaker1)
        {
            applyToS1 = false;
            applyMs = Math.Abs(engine.RecommendedDelayMs);
            adviceLine = applyMs >= 0.001
                ? $"THÊM DELAY LOA 2 +{applyMs:0.##} ms (giữ Loa 1)."
                : "Giữ Loa 1 — không cần thêm delay Loa 2 (trùng pha trong sai số).";
        }
        else if (request.Anchor == TwoSpeakerAlignAnchor.KeepSpeaker2)
        {
            applyToS1 = true;
            applyMs = Math.Abs(engine.RecommendedDelayMs);
            adviceLine = applyMs >= 0.001
                ? $"THÊM DELAY LOA 1 +{applyMs:0.##} ms (giữ Loa 2)."
                : "Giữ Loa 2 — không cần thêm delay Loa 1 (trùng pha trong sai số).";
        }
        else
        {
            // With no fixed anchor, the engine's side and ApplyDelayMs are used, and a non-blank
            // PracticalAdviceLine from the engine replaces the built line.
            adviceLine = !applyToS1
                ? $"THÊM DELAY LOA 2 +{engine.ApplyDelayMs:0.##} ms"
                : $"THÊM DELAY LOA 1 +{engine.ApplyDelayMs:0.##} ms";
            if (!string.IsNullOrWhiteSpace(engine.PracticalAdviceLine))
                adviceLine = engine.PracticalAdviceLine!;
        }

        string polarityLine = engine.Polarity switch
        {
            FullSubPolarityRecommendation.Keep => "Giữ nguyên",
            FullSubPolarityRecommendation.CheckInvert => "Kiểm tra polarity Loa 2 (Reverse tốt hơn rõ rệt)",
            _ => "Polarity chưa chắc — kiểm tra thủ công"
        };

        string confLabel = engine.ConfidenceTier switch
        {
            FullSubConfidenceTier.Trusted => "Rất tốt",
            FullSubConfidenceTier.Good => "Tốt",
            FullSubConfidenceTier.Low => "Thấp",
            _ => "Không đủ"
        };

        // Uses |d2 − d1| when both delays are known, for example 3.2 and 1.0 ms give 2.2 ms; if
        // either is NaN, it falls back to |RecommendedDelayMs|.
        double timeDeltaMs;
        if (double.IsFinite(d1) && double.IsFinite(d2))
            timeDeltaMs = Math.Abs(d2 - d1);
        else
            timeDeltaMs = Math.Abs(engine.RecommendedDelayMs);

        // applyToS1 is read after any anchor override, so the spoken speaker matches the one named
        // in the built advice.
        string speakName = applyToS1 ? request.Speaker1.DisplayName : request.Speaker2.DisplayName;
        string speakText =
            $"Phân tích hoàn tất. Khuyến nghị thêm delay cho {speakName} {applyMs:0.##} mili giây. " +
            $"Polarity: {polarityLine}. Độ tin cậy {engine.ConfidencePercent:0} phần trăm.";

        string copyText =
            $"AUTO ALIGN 2 LOA\r\n" +
            $"Loa 1: {request.Speaker1.DisplayName}\r\n" +
            $"Loa 2: {request.Speaker2.DisplayName}\r\n" +
            $"Vùng: {request.Band.Display}\r\n" +
            $"Delay Loa 1: {(double.IsFinite(d1) ? $"{d1:0.##} ms" : "—")}\r\n" +
            $"Delay Loa 2: {(double.IsFinite(d2) ? $"{d2:0.##} ms" : "—")}\r\n" +
            $"Chênh lệch: {timeDeltaMs:0.##} ms\r\n" +
            $"Khuyến nghị: {adviceLine}\r\n" +
            $"Polarity: {polarityLine}\r\n" +
            $"Residual trước: {engine.MeanAbsDiffBeforeDeg:0.#}°\r\n" +
            $"Residual dự đoán: {engine.MeanAbsDiffAfterDeg:0.#}°\r\n" +
            $"Confidence: {engine.ConfidencePercent:0.#}% — {confLabel}\r\n";

        // Copies at most five engine candidates, keeping the engine's order.
        var top = engine.TopCandidates.Take(5).Select(c => new DelayPolarityCandidate
        {
            DelayMs = c.DelayMs,
            InvertPolarity = c.InvertPolarity,
            MeanAbsDiffDeg = c.MeanAbsDiffDeg,
            Score = c.Score,
            Confidence01 = c.Confidence01
        }).ToArray();

        // StatusLine marks the result as a recommendation only; this method changes no DSP
        // settings.
        return new TwoSpeakerAlignResult
        {
            Success = true,
            Speaker1Name = request.Speaker1.DisplayName,
            Speaker2Name = request.Speaker2.DisplayName,
            Band = request.Band,
            Speaker1EffectiveDelayMs = d1,
            Speaker2EffectiveDelayMs = d2,
            TimeDeltaMs = timeDeltaMs,
            RecommendationLine = adviceLine,
            PolarityLine = polarityLine,
            ResidualBeforeDeg = engine.MeanAbsDiffBeforeDeg,
            ResidualAfterDeg = engine.MeanAbsDiffAfterDeg,
            ConfidencePercent = engine.ConfidencePercent,
            ConfidenceLabel = confLabel,
            StatusLine = "Sẵn sàng nhập vào DSP (khuyến nghị — chưa Apply).",
            SpeakText = speakText,
            CopyText = copyText,
            EngineResult = engine,
            TopCandidates = top
        };
    }
}
