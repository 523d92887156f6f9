/*
 * Maps between the two measurement setups (Standard WASAPI and Smaart-style ASIO transfer
 * function) and their labels, enum names and saved backend or routing settings. It also picks an
 * ASIO driver and decides whether Start is allowed. The label helpers round-trip only through the
 * exact label constants. Every parse or infer path falls back to StandardWasapi, so bad or missing
 * input never yields the ASIO setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Ui;

public static class MeasurementSetupHelper
{
    public const string StandardWasapiLabel = "Standard WASAPI";
    public const string SmaartAsioTfLabel = "Smaart ASIO TF";

    public const string WasapiRoutingSummary = "WASAPI · L/R · External REF optional";
    public const string SmaartChannelSummary =
        "OUT1 excitation · OUT2 reference · IN1 REF · IN2 MIC";

    public const string NoAsioDriverUserMessage =
        "Không tìm thấy ASIO driver khả dụng. Vui lòng kiểm tra driver hoặc dùng Standard WASAPI.";

    public const string AsioApplyRequiredShortMessage = "ASIO chưa được áp dụng.";

    /// <summary>
    /// Option order here is the order the setup list shows.
    /// </summary>
    public static readonly IReadOnlyList<string> SetupOptions =
    [
        StandardWasapiLabel,
        SmaartAsioTfLabel
    ];

    /// <summary>
    /// Any kind other than SmaartAsioTf gets the WASAPI label.
    /// </summary>
    public static string FormatSetupLabel(MeasurementSetupKind kind) =>
        kind == MeasurementSetupKind.SmaartAsioTf ? SmaartAsioTfLabel : StandardWasapiLabel;

    /// <summary>
    /// The match is exact and case-sensitive. Null, a differently cased label or any other text
    /// gives StandardWasapi.
    /// </summary>
    public static MeasurementSetupKind ParseSetupLabel(string? label) =>
        string.Equals(label, SmaartAsioTfLabel, StringComparison.Ordinal)
            ? MeasurementSetupKind.SmaartAsioTf
            : MeasurementSetupKind.StandardWasapi;

    public static MeasurementSetupKind ParseSetupName(string? name)
    {
        // Names match in any case. As usual for Enum.TryParse, numeric strings also parse, even
        // undefined values. Null or unknown text falls back to StandardWasapi.
        if (Enum.TryParse<MeasurementSetupKind>(name, ignoreCase: true, out var kind))
            return kind;
        return MeasurementSetupKind.StandardWasapi;
    }

    public static MeasurementSetupKind InferFromSettings(string? backendName, string? routingPresetName)
    {
        // A saved Smaart-style routing preset takes precedence. Otherwise an ASIO backend name
        // alone is enough to select the ASIO setup.
        if (Enum.TryParse<AudioRoutingPresetKind>(routingPresetName, ignoreCase: true, out var routing)
            && routing == AudioRoutingPresetKind.SmaartStyleAsioTf)
        {
            return MeasurementSetupKind.SmaartAsioTf;
        }

        if (AudioBackendDisplayHelper.IsAsioKind(backendName))
            return MeasurementSetupKind.SmaartAsioTf;

        return MeasurementSetupKind.StandardWasapi;
    }

    public static string ResolvePreferredAsioDriver(
        IReadOnlyList<string> drivers,
        string? savedDriverName)
    {
        // An empty driver list gives an empty name, which CanStartMeasure treats as no driver
        // selected.
        if (drivers.Count == 0)
            return string.Empty;

        // The saved name matches without regard to case, but the list's own spelling is returned.
        // For example, a saved "focusrite usb asio" returns the listed "Focusrite USB ASIO".
        if (!string.IsNullOrWhiteSpace(savedDriverName) &&
            drivers.Contains(savedDriverName, StringComparer.OrdinalIgnoreCase))
        {
            return drivers.First(d =>
                string.Equals(d, savedDriverName, StringComparison.OrdinalIgnoreCase));
        }

        // With no usable saved name, the first Focusrite ASIO driver is preferred, otherwise the
        // first driver in the list.
        return drivers.FirstOrDefault(IsFocusriteUsbAsioDriver) ?? drivers[0];
    }

    /// <summary>
    /// Both words are matched case-insensitively anywhere in the name, in any order.
    /// </summary>
    public static bool IsFocusriteUsbAsioDriver(string driverName) =>
        driverName.Contains("Focusrite", StringComparison.OrdinalIgnoreCase)
        && driverName.Contains("ASIO", StringComparison.OrdinalIgnoreCase);

    public static bool CanStartMeasure(
        MeasurementSetupKind setup,
        bool isMeasuring,
        bool isBackendPendingRestart,
        int asioDriverCount,
        string? selectedAsioDriver,
        bool hasMic,
        bool hasOutput)
    {
        if (isMeasuring)
            return false;

        // The ASIO path ignores mic and output selection. It needs no pending backend restart, at
        // least one driver and a non-blank driver name.
        if (setup == MeasurementSetupKind.SmaartAsioTf)
        {
            if (isBackendPendingRestart || asioDriverCount == 0)
                return false;
            return !string.IsNullOrWhiteSpace(selectedAsioDriver);
        }

        // The WASAPI path ignores driver and restart state and needs both a mic and an output
        // device.
        return hasMic && hasOutput;
    }
}
