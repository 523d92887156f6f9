/*
 * Checks before a measurement that the running audio backend matches the one the setup needs, and
 * returns a fixed blocking message when it does not. The ASIO path first needs an installed driver
 * and then a running ASIO backend. Every other case needs WASAPI running.
 */
using MineLix.Models;

namespace MineLix.Services.Audio.Backends;

/// <summary>
/// Blocks a measurement whose setup needs a backend other than the one running. The messages are
/// the ones AudioIoUserErrorResolver maps to user-facing errors.
/// </summary>
public static class AudioBackendPreflightGate
{
    public const string NoAsioDriverMessage = "No ASIO driver found. Install Focusrite USB ASIO driver.";

    public const string AsioNotAppliedMessage =
        "Smaart ASIO TF selected but active backend is still WASAPI. Restart & Apply ASIO required.";

    public const string WasapiNotAppliedMessage =
        "Backend mismatch: Standard WASAPI selected but active backend is ASIO. Restart & Apply WASAPI required.";

    public static bool TryValidateForMeasure(
        MeasurementSetupKind setupKind,
        string? selectedBackendName,
        AudioBackendKind activeKind,
        IReadOnlyCollection<string> asioDriverNames,
        out string? blockingMessage)
    {
        blockingMessage = null;
        // Either condition alone selects the ASIO path. A SmaartAsioTf setup therefore still needs
        // ASIO even when the stored backend name is blank and parses as WASAPI.
        if (setupKind == MeasurementSetupKind.SmaartAsioTf
            || AudioBackendDisplayHelper.IsAsioKind(selectedBackendName))
        {
            // The driver check comes first, so with no drivers installed the user is told to
            // install one rather than to restart.
            if (asioDriverNames.Count == 0)
            {
                blockingMessage = NoAsioDriverMessage;
                return false;
            }

            if (activeKind != AudioBackendKind.AsioExperimental)
            {
                blockingMessage = AsioNotAppliedMessage;
                return false;
            }

            return true;
        }

        if (activeKind != AudioBackendKind.Wasapi)
        {
            blockingMessage = WasapiNotAppliedMessage;
            return false;
        }

        return true;
    }
}
