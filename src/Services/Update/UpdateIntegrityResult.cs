/*
 * Carries the outcome of an installer hash check and is created only through the four factory
 * methods.
 */
namespace MineLix.Services.Update;

public sealed class UpdateIntegrityResult
{
    public UpdateIntegrityStatus Status { get; init; }
    public string? ExpectedSha256 { get; init; }
    public string? ActualSha256 { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Pass and Mismatch record both hashes; Error keeps only the message and Skipped keeps only
    /// the status, so their hash fields stay null.
    /// </summary>
    public static UpdateIntegrityResult Pass(string expected, string actual) =>
        new() { Status = UpdateIntegrityStatus.Pass, ExpectedSha256 = expected, ActualSha256 = actual };

    public static UpdateIntegrityResult Mismatch(string expected, string actual) =>
        new() { Status = UpdateIntegrityStatus.Mismatch, ExpectedSha256 = expected, ActualSha256 = actual };

    public static UpdateIntegrityResult Error(string message) =>
        new() { Status = UpdateIntegrityStatus.Error, ErrorMessage = message };

    public static UpdateIntegrityResult Skipped() =>
        new() { Status = UpdateIntegrityStatus.Skipped };
}
