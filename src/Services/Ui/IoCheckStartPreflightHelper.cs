/*
 * Decides whether Check I/O may start. It runs ordered checks against the main view model and
 * returns the first failure as a Result with a machine reason code and a user message, or a pass
 * with empty strings. Cheap state flags are tested before any endpoint resolution. Non-ASIO setups
 * stop after endpoint checks, while ASIO setups continue through driver, routing and snapshot
 * checks. LogResult writes outcomes to the diagnostic log.
 */
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;

namespace MineLix.Services.Ui;

/// <summary>
/// CX3 — Beta I/O: ASIO Check I/O preflight AND gate + diagnostics (Phase 5).
/// Does not start or stop sessions; callers branch on Pass.
/// </summary>
public static class IoCheckStartPreflightHelper
{
    public sealed record Result(bool Pass, string ReasonCode, string ReasonVi);

    public static Result Evaluate(
        MainViewModel host,
        bool ioRefreshInFlight,
        bool sessionAlreadyRunning,
        bool audioBusy,
        bool ioCheckTransitioning)
    {
        // A pending transition fails even if a session is already running, because this check
        // comes first.
        if (ioCheckTransitioning)
            return Fail("io_check_transitioning", "đang chuyển trạng thái Check I/O");

        // An already running session passes at once, skipping the busy, refresh, sweep and routing
        // checks below.
        if (sessionAlreadyRunning)
            return Pass();

        if (audioBusy)
            return Fail("session_already_running", "audio đang bận test khác");

        if (ioRefreshInFlight)
            return Fail("io_refresh_in_flight", "đang refresh danh sách I/O");

        if (host.IsMeasuring)
            return Fail("measurement_running", "đang đo sweep");

        try
        {
            // Endpoint items are resolved before any selection check reads them.
            host.EnsureOperatorIoEndpointItemsResolved();

            // Outside the ASIO measurement setup, a chosen input and output that resolve are
            // enough to pass.
            if (!host.IsSmaartAsioMeasurementSetup)
            {
                if (!host.IsOperatorIoSelectionReadyForCheckIo())
                    return Fail("no_selected_endpoints", "chưa chọn input và output");
                if (!host.TryResolveCheckIoEndpoints(out var endpointErr))
                    return Fail("endpoint_resolve_failed", endpointErr);
                return Pass();
            }

            // The selected driver name must belong to the known driver list before its current
            // availability is queried.
            if (!MineLix.Services.Audio.OperatorIoDeviceCatalog.HasValidAsioDriverSelection(
                    host.AsioDriverNames,
                    host.SelectedAsioDriverName))
            {
                return Fail("no_selected_driver", "chưa chọn ASIO driver khả dụng");
            }

            if (!host.IsCurrentAsioDriverAvailable())
                return Fail("asio_driver_not_available", "ASIO driver không còn khả dụng");

            // In ASIO mode, endpoint resolution runs only after the driver checks, and the input
            // and output must share one driver.
            if (!host.TryResolveCheckIoEndpoints(out var endpointErrDriver))
                return Fail("endpoint_resolve_failed", endpointErrDriver);

            if (!host.TryValidateAsioInputOutputSameDriver(out var driverErr))
                return Fail("driver_mismatch", driverErr);

            // Channel validation below assumes routing has been applied; without it the check
            // stops here.
            if (!host.IsIoTestCenterRoutingApplied)
                return Fail("no_applied_routing", "Apply Routing trước khi bật 1 kHz CHECK.");

            // Each validator's own message is preferred, and the fixed text is used only when that
            // message is null.
            var ioInputs = IoConfigChannelRoutingHelper.ValidateInputRouting(
                host.BuildIoConfigChannelListForValidation(isInput: true),
                host);
            if (!ioInputs.IsValid)
            {
                return Fail(
                    "mic_or_ref_channel_missing",
                    ioInputs.MessageVi ?? "Chưa chọn ASIO MIC Input");
            }

            var ioOutputs = IoConfigChannelRoutingHelper.ValidateOutputRouting(
                host.BuildIoConfigChannelListForValidation(isInput: false),
                host);
            if (!ioOutputs.IsValid)
            {
                return Fail(
                    "speaker_output_missing",
                    ioOutputs.MessageVi ?? "Chưa chọn ASIO Speaker Output");
            }

            // Staleness is checked only when a committed snapshot exists. It compares the driver,
            // apply generation and all four applied channel indices against the snapshot.
            if (host.CommittedIoRoutingSnapshot != null
                && !IoReadySnapshotValidator.IsSnapshotCurrent(
                    host.CommittedIoRoutingSnapshot,
                    host.SelectedAsioDriverName,
                    host.IoRoutingApplyGeneration,
                    host.ResolveAppliedMicInputChannelIndex(),
                    host.ResolveAppliedRefInputChannelIndex(),
                    host.ResolveAppliedExcitationOutputChannelIndex(),
                    host.ResolveAppliedRefSendOutputChannelIndex(),
                    host.IsCurrentAsioDriverAvailable(),
                    isAsioMode: true))
            {
                return Fail("stale_generation", "bấm Apply routing lại trước khi Check I/O");
            }

            return Pass();
        }
        catch (Exception ex)
        {
            // An exception is logged here with its message and also turned into a failed Result,
            // so callers never see it thrown.
            DiagnosticLog.IoTestCenter($"[IO-CHECK-PREFLIGHT] pass=false reason=exception detail=\"{ex.Message}\"");
            return Fail("exception", ex.Message);
        }
    }

    /// <summary>
    /// A pass logs only the flag, while a failure logs its reason code and message.
    /// </summary>
    public static void LogResult(Result result)
    {
        if (result.Pass)
        {
            DiagnosticLog.IoTestCenter("[IO-CHECK-PREFLIGHT] pass=true");
            return;
        }

        DiagnosticLog.IoTestCenter(
            $"[IO-CHECK-PREFLIGHT] pass=false reason={result.ReasonCode} detail=\"{result.ReasonVi}\"");
    }

    /// <summary>
    /// A passing Result carries empty strings, so callers should branch on Pass rather than on
    /// ReasonCode.
    /// </summary>
    private static Result Pass() => new(true, string.Empty, string.Empty);

    private static Result Fail(string code, string vi) => new(false, code, vi);
}
