/*
 * Always hands out the mock service, so update checks are simulated.
 */
namespace MineLix.Services.Updates;

public static class UpdateServiceFactory
{
    public static IUpdateService CreateDefault() => new MockUpdateService();
}
