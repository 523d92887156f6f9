/*
 * Opens an ASIO driver's own control panel by constructing the driver on a dedicated STA thread
 * host, calling ShowControlPanel and then disposing the driver. Exceptions from either the host
 * call or the driver become Failed or NotSupported results, chosen by words in the exception
 * message, and those outcomes are logged. A blank driver name is rejected before any thread work.
 * Dispose releases the thread host.
 */
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

/// <summary>
/// Opens vendor ASIO control panels (ShowControlPanel) on a dedicated STA thread.
/// </summary>
public sealed class AsioControlPanelService : IDisposable
{
    private readonly AsioStaThreadHost _staHost = new AsioStaThreadHost();

    public AsioControlPanelOpenResult Open(string driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName))
            return new AsioControlPanelOpenResult(AsioControlPanelOpenResultKind.Failed, "empty_driver_name");

        try
        {
            // Any exception escaping the host call lands in the catch below and is classified the
            // same way as a driver failure.
            return _staHost.Invoke(() => OpenOnSta(driverName), 3000);
        }
        catch (Exception ex)
        {
            DiagnosticLog.AsioPanel($"open driver=\"{driverName}\" result=fail error={ex.Message}");
            // ClassifyFailure writes its own log line, so this path logs the failure twice.
            return ClassifyFailure(driverName, ex);
        }
    }

    private static AsioControlPanelOpenResult OpenOnSta(string driverName)
    {
        NAudio.Wave.AsioOut? driver = null;
        try
        {
            driver = new NAudio.Wave.AsioOut(driverName);
            driver.ShowControlPanel();
            DiagnosticLog.AsioPanel($"open driver=\"{driverName}\" result=OK");
            return new AsioControlPanelOpenResult(AsioControlPanelOpenResultKind.Ok);
        }
        catch (Exception ex)
        {
            return ClassifyFailure(driverName, ex);
        }
        finally
        {
            // Disposal runs whether ShowControlPanel succeeded or threw, and its exceptions are
            // swallowed so they cannot replace the result being returned.
            try { driver?.Dispose(); } catch { /* best effort */ }
        }
    }

    private static AsioControlPanelOpenResult ClassifyFailure(string driverName, Exception ex)
    {
        // Falls back to the exception type name when Message is null.
        var message = ex.Message ?? ex.GetType().Name;
        if (IsNotSupportedMessage(message))
        {
            DiagnosticLog.AsioPanel($"open driver=\"{driverName}\" result=not_supported error={message}");
            return new AsioControlPanelOpenResult(AsioControlPanelOpenResultKind.NotSupported, message);
        }

        DiagnosticLog.AsioPanel($"open driver=\"{driverName}\" result=fail error={message}");
        return new AsioControlPanelOpenResult(AsioControlPanelOpenResultKind.Failed, message);
    }

    private static bool IsNotSupportedMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        // Matching is case-insensitive substring search, so a message such as "driver has no
        // control panel" counts as NotSupported; blank messages always classify as Failed.
        return message.Contains("control panel", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not supported", StringComparison.OrdinalIgnoreCase)
            || message.Contains("no control", StringComparison.OrdinalIgnoreCase)
            || message.Contains("ASIOERR_NOT_PRESENT", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose() => _staHost.Dispose();
}
