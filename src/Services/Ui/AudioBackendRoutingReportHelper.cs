/*
 * Builds the plain-text backend and routing section of a copied report from one
 * AudioRoutingSnapshot. Lines are appended in a fixed order: setup and backend labels, a driver
 * line when ASIO is involved, the four one-based channel numbers, optional sample rate and buffer
 * size, then failure, parity and mismatch notices. A null snapshot yields an empty string, and the
 * finished text has its trailing newline trimmed. A separate method returns the parity warning on
 * its own, or null, using a looser rule than the report, which also requires IsWasapiBackend and
 * IsWasapiActive.
 */
using System.Globalization;
using System.Text;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Ui;

/// <summary>Copy-report backend/routing — main session only (no sweep state).</summary>
public static class AudioBackendRoutingReportHelper
{
    /// <summary>
    /// Appended to the report only for an active WASAPI backend under the SmaartAsioTf setup;
    /// BuildWasapiSmaartParityWarning returns the same text.
    /// </summary>
    public const string SmaartParityWarning =
        "Smaart is usually ASIO. Current measurement uses WASAPI; delay/routing may not be directly comparable. Use ASIO backend for Smaart parity.";

    public const string BackendComparisonNote =
        "Smaart comparison should use the same backend. WASAPI vs ASIO may differ in routing/latency.";

    /// <summary>
    /// Printed as the failure stage when selected and active backends disagree under the
    /// SmaartAsioTf setup.
    /// </summary>
    public const string BackendApplyFailureStage = "Backend apply";

    public static string FormatBackendRoutingSection(AudioRoutingSnapshot snapshot)
    {
        // A missing snapshot contributes no text at all, not even the section header.
        if (snapshot == null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("--- Backend / routing ---");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Setup: {MeasurementSetupHelper.FormatSetupLabel(snapshot.SetupKind)}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Selected backend: {AudioBackendDisplayHelper.FormatKindLabel(snapshot.SelectedBackendKind)}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Active backend: {snapshot.BackendLabel}");
        // Shown when either the active or the selected backend is ASIO, so an ASIO selection that
        // is not active still names its driver; a null name prints a dash.
        if (snapshot.IsAsioBackend || AudioBackendDisplayHelper.IsAsioKind(snapshot.SelectedBackendKind))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"ASIO driver: {snapshot.AsioDriverName ?? "—"}");
        }

        // Channel fields are zero-based indices printed one-based, e.g. ExcitationOutputChannel 0
        // prints "OUT 1".
        sb.AppendLine(CultureInfo.InvariantCulture, $"Excitation output: OUT {snapshot.ExcitationOutputChannel + 1}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Reference output: OUT {snapshot.ReferenceOutputChannel + 1}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Captured REF input: IN {snapshot.CapturedRefInputChannel + 1}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Captured MIC input: IN {snapshot.CapturedMicInputChannel + 1}");
        // Zero or negative rates are left out instead of printed; the buffer size below is
        // likewise skipped when null or not positive.
        if (snapshot.SampleRateHz > 0)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Sample rate: {snapshot.SampleRateHz} Hz");
        }

        if (snapshot.BufferSizeSamples is { } buffer && buffer > 0)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Buffer size: {buffer} samples");
        }

        // Adds the raw enum name beside the display label printed above, only for ASIO selections.
        if (AudioBackendDisplayHelper.IsAsioKind(snapshot.SelectedBackendKind))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Internal backend: {snapshot.SelectedBackendKind}");
        }

        // An ASIO init error takes precedence: when present, the channel-map failure line is not
        // printed even if the map is also invalid.
        if (!string.IsNullOrWhiteSpace(snapshot.AsioInitError))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"ASIO init: FAIL — {snapshot.AsioInitError}");
        }
        else if (!snapshot.ChannelMapValid)
        {
            sb.AppendLine("Channel map: FAIL — invalid routing map for current device.");
        }

        if (snapshot.IsWasapiBackend && snapshot.IsWasapiActive && snapshot.SetupKind == MeasurementSetupKind.SmaartAsioTf)
        {
            sb.AppendLine(SmaartParityWarning);
        }

        // Under SmaartAsioTf a mismatch becomes a failure-stage line; under any other setup it
        // becomes a line naming both backends.
        if (snapshot.IsBackendMismatch && snapshot.SetupKind == MeasurementSetupKind.SmaartAsioTf)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Failure stage: {BackendApplyFailureStage}");
        }
        else if (snapshot.IsBackendMismatch)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Backend mismatch: selected {AudioBackendDisplayHelper.FormatKindLabel(snapshot.SelectedBackendKind)} " +
                $"but active {snapshot.BackendLabel}.");
        }

        // TrimEnd removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    public static string? BuildWasapiSmaartParityWarning(AudioRoutingSnapshot? snapshot)
    {
        // Any ASIO backend returns null whatever the setup; a non-ASIO backend gets the warning
        // without the IsWasapiActive check used in the report.
        if (snapshot == null || snapshot.IsAsioBackend)
        {
            return null;
        }

        if (snapshot.SetupKind != MeasurementSetupKind.SmaartAsioTf)
        {
            return null;
        }

        return SmaartParityWarning;
    }
}
