/*
 * Defines the Stable and Beta update channels and an async update check that takes a channel and
 * the current version string. The check can be cancelled through its token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MineLix.Services.Updates;

public enum UpdateChannel
{
    Stable,
    Beta
}

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdatesAsync(UpdateChannel channel, string currentVersion, CancellationToken cancellationToken = default);
}
