/*
 * Reads how many items wait in a WPF Dispatcher's queue by reflecting on its private queue field.
 * It returns 0 when the dispatcher is null or shutting down, or when the field, its Count property
 * or the read is unavailable. The reflection lookup is built on first use and cached in a static
 * delegate.
 */
using System.Reflection;
using System.Windows.Threading;

namespace MineLix.Services.Analysis;

/// <summary>
/// Optional Dispatcher queue depth (reflection probe; safe fallback when unavailable).
/// </summary>
public static class LiveRtaDispatcherProbe
{
    private static Func<Dispatcher, int>? _tryGetPendingCount;

    public static int TryGetPendingCount(Dispatcher dispatcher)
    {
        if (dispatcher == null || dispatcher.HasShutdownStarted)
            return 0;

        try
        {
            // Any exception, including one raised while building the probe, is swallowed and
            // reported as 0.
            _tryGetPendingCount ??= BuildProbe();
            return _tryGetPendingCount(dispatcher);
        }
        catch
        {
            return 0;
        }
    }

    private static Func<Dispatcher, int> BuildProbe()
    {
        var queueField = typeof(Dispatcher).GetField("_queue", BindingFlags.Instance | BindingFlags.NonPublic)
                         ?? typeof(Dispatcher).GetField("m_queue", BindingFlags.Instance | BindingFlags.NonPublic);
        // When neither field name exists, a delegate returning 0 is cached, so later calls skip
        // the lookup.
        if (queueField == null)
            return static _ => 0;

        var countProperty = queueField.FieldType.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public);
        if (countProperty?.PropertyType == typeof(int))
        {
            return dispatcher =>
            {
                var queue = queueField.GetValue(dispatcher);
                return queue == null ? 0 : (int)countProperty.GetValue(queue)!;
            };
        }

        return static _ => 0;
    }
}
