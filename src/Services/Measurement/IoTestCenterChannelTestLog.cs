using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

/// <summary>
/// Structured timeline logs for I/O test center path tests.
/// </summary>
internal static class IoTestCenterChannelTestLog
{
    /// <summary>
    /// Each helper prefixes its path tag so MIC, OUT and REF entries can be told apart.
    /// </summary>
    public static void Mic(string message) => DiagnosticLog.Audio($"[MIC-TEST] {message}");

    public static void Out(string message) => DiagnosticLog.Audio($"[OUT-TEST] {message}");

    public static void Ref(string message) => DiagnosticLog.Audio($"[REF-TEST] {message}");
}
