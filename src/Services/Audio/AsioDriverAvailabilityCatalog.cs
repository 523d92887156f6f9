/*
 * Lists installed ASIO driver names through NAudio and asks the supplied channel query helper for
 * each driver's input and output counts, building one availability record per name. A driver is OK
 * only when its query succeeded with at least one input and one output; all others are NC with a
 * reason. By default only OK drivers are returned, and the name helpers also drop case-insensitive
 * duplicates and sort. A failed enumeration yields an empty list, which callers cannot tell apart
 * from having no drivers installed.
 */
using NAudio.Wave;
using MineLix.Models.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

/// <summary>
/// Probes installed ASIO drivers via COM channel query only; never opens duplex streams.
/// </summary>
public static class AsioDriverAvailabilityCatalog
{
    public static IReadOnlyList<AsioDriverAvailability> ProbeAllDrivers(
        AsioChannelQueryHelper query,
        bool includeUnavailable = false)
    {
        var driverNames = GetInstalledDriverNames();
        return ProbeDrivers(query, driverNames, includeUnavailable);
    }

    public static IReadOnlyList<AsioDriverAvailability> ProbeDrivers(
        AsioChannelQueryHelper query,
        IReadOnlyList<string> driverNames,
        bool includeUnavailable = false)
    {
        // An empty list returns early, so only this summary line is logged and no per-driver
        // lines.
        if (driverNames.Count == 0)
        {
            DiagnosticLog.AsioFilter("visibleCount=0 hiddenNcCount=0 reason=no_drivers");
            return Array.Empty<AsioDriverAvailability>();
        }

        var results = new List<AsioDriverAvailability>(driverNames.Count);
        int visible = 0;
        int hiddenNc = 0;

        foreach (var driverName in driverNames)
        {
            AsioChannelQueryResult channels;
            try
            {
                channels = query.ProbeDriver(driverName);
            }
            catch (Exception ex)
            {
                // A throwing query is treated like a failed one, so one bad driver never stops the
                // loop, and its exception message becomes the NC reason.
                channels = new AsioChannelQueryResult { Success = false, ErrorMessage = ex.Message };
            }

            // Negative counts clamp to zero, so a reported -1 inputs becomes 0 and makes the
            // driver NC.
            var inCount = Math.Max(0, channels.InputChannels);
            var outCount = Math.Max(0, channels.OutputChannels);
            // A driver needs both directions. Inputs without outputs, or the reverse, marks it
            // NC (no capability) even when the query succeeded.
            var canOpen = channels.Success && inCount > 0 && outCount > 0;
            var status = canOpen ? AudioDeviceStatus.OK : AudioDeviceStatus.NC;
            // A successful query that reports 0 outputs has no ErrorMessage, so its reason falls
            // back to "no_channels".
            var reason = canOpen
                ? null
                : channels.ErrorMessage ?? "no_channels";

            if (canOpen) visible++;
            else hiddenNc++;

            if (canOpen)
            {
                DiagnosticLog.AsioEnum($"driver=\"{driverName}\" status=OK inputCount={inCount} outputCount={outCount}");
            }
            else
            {
                DiagnosticLog.AsioEnum($"driver=\"{driverName}\" status=N/C reason=\"{reason}\"");
            }

            results.Add(new AsioDriverAvailability(
                DriverName: driverName,
                CanOpen: canOpen,
                Status: status,
                InputCount: inCount,
                OutputCount: outCount,
                Reason: reason));
        }

        // visible plus hiddenNc always equals the number of names probed.
        DiagnosticLog.AsioFilter($"visibleCount={visible} hiddenNcCount={hiddenNc}");

        // With includeUnavailable the NC records are kept too, all in the order the names were
        // given.
        return includeUnavailable ? results : results.Where(d => d.IsOk).ToList();
    }

    public static IReadOnlyList<string> GetAvailableDriverNames(
        AsioChannelQueryHelper query,
        bool includeUnavailable = false)
    {
        var driverNames = GetInstalledDriverNames();
        return GetAvailableDriverNames(query, driverNames, includeUnavailable);
    }

    public static IReadOnlyList<string> GetAvailableDriverNames(
        AsioChannelQueryHelper query,
        IReadOnlyList<string> driverNames,
        bool includeUnavailable = false)
    {
        // Distinct keeps the first spelling seen, so "Foo" and "FOO" collapse to one name before
        // the case-insensitive sort.
        return ProbeDrivers(query, driverNames, includeUnavailable)
            .Where(d => includeUnavailable || d.IsOk)
            .Select(d => d.DriverName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal static string[] GetInstalledDriverNames()
    {
        try
        {
            return AsioOut.GetDriverNames().ToArray();
        }
        catch (Exception ex)
        {
            DiagnosticLog.AsioEnum($"driver=* status=N/C reason=\"{ex.Message}\"");
            DiagnosticLog.AsioFilter("visibleCount=0 hiddenNcCount=0 reason=enumerate_failed");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Finds the driver's position in NAudio's enumeration order using a case-insensitive
    /// comparison, where the first match wins. It re-enumerates on every call and gives -1 with
    /// false for a blank name, no match or a failed enumeration.
    /// </summary>
    public static bool TryGetInstalledDriverIndex(string driverName, out int driverIndex)
    {
        driverIndex = -1;
        if (string.IsNullOrWhiteSpace(driverName))
            return false;

        var names = GetInstalledDriverNames();
        for (var i = 0; i < names.Length; i++)
        {
            if (string.Equals(names[i], driverName, StringComparison.OrdinalIgnoreCase))
            {
                driverIndex = i;
                return true;
            }
        }

        return false;
    }
}
