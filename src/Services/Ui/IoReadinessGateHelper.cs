/*
 * Decides from an I/O test snapshot whether a measurement may start, and turns the same snapshot
 * into the main status line, a list of unmet items and a diagnostic log entry. IsReadyToMeasure is
 * a chain of early-returning checks. BuildMissingItems repeats each of those checks as a
 * user-facing item, so any snapshot that fails readiness yields at least one item.
 * ResolveMainStatusLine does not check readiness itself; it trusts the flag the caller passes and
 * falls back to BuildMeasureBlockMessage when that flag is false.
 */
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;

namespace MineLix.Services.Ui;

/// <summary>
/// Snapshot readiness evaluation for Main I/O display.
/// </summary>
public static class IoReadinessGateHelper
{
    public static bool IsReadyToMeasure(IoTestCenterSnapshot snapshot)
    {
        // Each check returns false on the first unmet condition. The order only decides which
        // check stops evaluation, since every check must pass to reach true.
        if (!snapshot.RoutingApplied || !snapshot.RoutingValid)
        {
            return false;
        }

        if (snapshot.ClipDetected)
        {
            return false;
        }

        if (!snapshot.OutOk)
        {
            return false;
        }

        if (!snapshot.MicUsableForMeasurement)
        {
            return false;
        }

        if (snapshot.MicIsHardFail)
        {
            return false;
        }

        // Physical and internal reference modes share one RefOk flag, so a failed reference blocks
        // either mode.
        if (snapshot.RequiresPhysicalRef && !snapshot.RefOk)
        {
            return false;
        }

        if (snapshot.UsesInternalRef && !snapshot.RefOk)
        {
            return false;
        }

        if (snapshot.BaselineRequiredForMeasure && !snapshot.OutInPassed)
        {
            return false;
        }

        if (snapshot.BaselineBlocksMeasure && !snapshot.BaselineCalibrated)
        {
            return false;
        }

        return true;
    }

    public static string ResolveMainStatusLine(IoTestCenterSnapshot snapshot, bool ready)
    {
        if (!ready)
        {
            return BuildMeasureBlockMessage(snapshot);
        }

        // The match is ordinal and case-sensitive, so only the exact text "WARNING" selects the
        // warning-only line; any other status, null included, gives the plain ready line.
        return !string.Equals(snapshot.LastMicTestStatus, "WARNING", StringComparison.Ordinal)
            ? "I/O READY — bấm Measure để đo."
            : "MIC usable — warning only. Measurement allowed.";
    }

    public static string BuildMeasureBlockMessage(IoTestCenterSnapshot snapshot)
    {
        var missing = BuildMissingItems(snapshot);
        // This list is empty only when the caller reports not ready for a snapshot that passes
        // every check, so a generic hint is shown instead.
        if (missing.Count == 0)
        {
            return "I/O chưa sẵn sàng — mở I/O Config để Test.";
        }

        // This case replaces the whole list, so any other missing items are not shown alongside
        // it.
        if (!snapshot.MicUsableForMeasurement
            && string.Equals(snapshot.LastMicTestStatus, "WARNING", StringComparison.Ordinal))
        {
            return "MIC đang Warning nhưng usable = false. Vào I/O Config bấm Test MIC hoặc chọn đúng kênh MIC.";
        }

        // Items are joined with single spaces in the order they were added. That order differs
        // from the check order in IsReadyToMeasure, for example clipping comes last here.
        return string.Join(" ", missing);
    }

    public static IReadOnlyList<string> BuildMissingItems(IoTestCenterSnapshot snapshot)
    {
        var list = new List<string>();
        if (!snapshot.RoutingApplied || !snapshot.RoutingValid)
        {
            list.Add("Routing chưa apply / thiếu kênh ASIO");
        }

        if (!snapshot.OutOk)
        {
            // The physical label is used only when a physical reference is required and routing is
            // valid; otherwise the generic OUT text is used.
            list.Add(snapshot.RequiresPhysicalRef && snapshot.RoutingValid
                ? "OUT Physical chưa OK"
                : "OUT chưa đạt");
        }

        if (!snapshot.RefOk && (snapshot.RequiresPhysicalRef || snapshot.UsesInternalRef))
        {
            list.Add("REF chưa đạt");
        }

        if (snapshot.BaselineRequiredForMeasure && !snapshot.OutInPassed)
        {
            list.Add("OUT→IN chưa PASS");
        }

        if (snapshot.BaselineBlocksMeasure && !snapshot.BaselineCalibrated)
        {
            list.Add("Baseline chưa calibrate");
        }

        // A non-blank MicReadinessMessage is preferred; null, empty or whitespace falls back to
        // the fixed text.
        if (!snapshot.MicUsableForMeasurement || snapshot.MicIsHardFail)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.MicReadinessMessage))
            {
                list.Add(snapshot.MicReadinessMessage);
            }
            else
            {
                list.Add("MIC chưa đạt");
            }
        }

        if (snapshot.ClipDetected)
        {
            list.Add("Clipping detected — giảm gain");
        }

        return list;
    }

    public static void LogIoReady(IoTestCenterSnapshot snapshot, bool ready)
    {
        // Booleans are lowercased so the entry reads as key=true/false. micStatus is written as it
        // stands.
        DiagnosticLog.IoTestCenter(
            $"[IO-READY] outOk={snapshot.OutOk.ToString().ToLowerInvariant()} " +
            $"refOk={snapshot.RefOk.ToString().ToLowerInvariant()} " +
            $"micUsable={snapshot.MicUsableForMeasurement.ToString().ToLowerInvariant()} " +
            $"micStatus={snapshot.LastMicTestStatus} " +
            $"outInPass={snapshot.OutInPassed.ToString().ToLowerInvariant()} " +
            $"baselineOk={snapshot.BaselineCalibrated.ToString().ToLowerInvariant()} " +
            $"ready={ready.ToString().ToLowerInvariant()}");
    }
}
