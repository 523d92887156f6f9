/*
 * Builds the operator hint text for the I/O CHECK workflow from the tone and validation flags, an
 * optional test-center snapshot and the MIC and REF meter badges. BuildPrimaryHint picks one
 * message by priority: validating first, then the running 1 kHz tone, then incomplete routing,
 * then a passed check, and finally the numbered steps. While the tone runs, LevelsLookGood decides
 * between the stop prompt and the gain advice from BuildAdjustHint.
 */
using System;
using System.Collections.Generic;
using MineLix.ViewModels;

namespace MineLix.Services.Ui;

/// <summary>Operator guidance while I/O CHECK tone and meters are running.</summary>
public static class IoIoCheckWorkflowUiHelper
{
    public const string RunningHintVi =
        "Đang phát 1 kHz — chỉnh gain OUT/MIC/REF, quan sát 3 meter nhảy lên xuống. Bấm STOP CHECK khi xong.";

    public const string OutDigitalHintVi =
        "OUT Digital = tone generator trong phần mềm (~-18 dBFS). OUT Physical OK = ASIO output stream đã mở đúng kênh Speaker.";

    public const string AsioRoutingIncompleteHintVi =
        "Chọn Speaker / Excitation trên tab Output → Apply Routing → rồi mới bật CHECK I/O.";

    public const string CalibrateTargetVi =
        "Mục tiêu: MIC và REF xanh (khoảng -45 đến -6 dBFS), không đỏ CLIP. Xong → STOP CHECK → READY YES.";

    public const string LevelsOkHintEn = "Levels OK — press Validate to set READY YES.";

    public static string BuildPrimaryHint(
        bool is1kHzRunning,
        bool isValidating,
        IoTestCenterSnapshot? snapshot,
        string micBadge,
        string refBadge,
        bool micClip,
        bool refClip)
    {
        if (isValidating)
            return "Đang kiểm tra I/O — đo mức và routing…";

        if (is1kHzRunning)
        {
            if (LevelsLookGood(micBadge, refBadge, micClip, refClip))
            {
                return RunningHintVi + " " + OutDigitalHintVi +
                       " Meter xanh → STOP CHECK (tự Validate rồi dừng).";
            }

            return RunningHintVi + " " + OutDigitalHintVi + " " + BuildAdjustHint(micBadge, refBadge, micClip, refClip);
        }

        // This is reached only when the code is neither validating nor running the tone. A null
        // snapshot skips both snapshot checks and falls through to the numbered steps.
        if (snapshot is not null && (!snapshot.RoutingValid || !snapshot.RoutingApplied))
            return AsioRoutingIncompleteHintVi + " " + CalibrateTargetVi;

        if (snapshot is not null && snapshot.CheckIoPassed && snapshot.MicUsableForMeasurement)
            return "Apply Routing → CHECK I/O → canh MIC/REF xanh → STOP CHECK.";

        return "1) Apply Routing  2) CHECK I/O  3) chỉnh gain MIC/REF xanh  4) STOP CHECK.";
    }

    public static string BuildAdjustHint(string micBadge, string refBadge, bool micClip, bool refClip)
    {
        var parts = new List<string>();
        // The clip part comes first and can be followed by MIC and REF parts. For example, MIC
        // "LOW" with REF "MISSING" and no clip gives "MIC thấp — tăng gain · REF thiếu tín hiệu."
        if (micClip || refClip ||
            string.Equals(micBadge, "CLIP", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(refBadge, "CLIP", StringComparison.OrdinalIgnoreCase))
            parts.Add("Clip — giảm gain");

        if (string.Equals(micBadge, "MISSING", StringComparison.OrdinalIgnoreCase))
            parts.Add("MIC thiếu tín hiệu");
        else if (string.Equals(micBadge, "LOW", StringComparison.OrdinalIgnoreCase))
            parts.Add("MIC thấp — tăng gain");

        if (string.Equals(refBadge, "MISSING", StringComparison.OrdinalIgnoreCase))
            parts.Add("REF thiếu tín hiệu");
        else if (string.Equals(refBadge, "LOW", StringComparison.OrdinalIgnoreCase))
            parts.Add("REF thấp — tăng gain");

        // When no badge matched, a general instruction keeps the hint from being empty.
        if (parts.Count == 0)
            parts.Add("Chỉnh gain đến khi MIC và REF xanh");

        return string.Join(" · ", parts) + ".";
    }

    public static bool LevelsLookGood(string micBadge, string refBadge, bool micClip, bool refClip)
    {
        // LOW counts as usable here, so a low but unclipped meter already gets the stop prompt.
        // Badges are compared with exact string matches.
        bool Usable(string badge) =>
            badge is "OK" or "HOT" or "LOW";

        // A clip flag overrides the badges: OK and OK with refClip true gives false.
        if (micClip || refClip)
            return false;

        return Usable(micBadge) && Usable(refBadge);
    }
}
