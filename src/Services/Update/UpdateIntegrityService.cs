/*
 * Checks a downloaded file against an expected SHA-256 by hashing it off the calling thread, logs
 * each stage, and can delete the file when the hashes differ.
 */
using System.IO;
using System.Security.Cryptography;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Update;

public sealed class UpdateIntegrityService
{
    public async Task<UpdateIntegrityResult> VerifySha256Async(
        string filePath,
        string expectedSha256,
        bool deleteOnMismatch = true,
        CancellationToken cancellationToken = default)
    {
        DiagnosticLog.Update($"sha256 verify started path={filePath}");
        DiagnosticLog.Update($"sha256 expected={expectedSha256}");

        try
        {
            // The token only stops the hashing task from starting; once the task is running, the
            // file is read to the end.
            var actual = await Task.Run(() => ComputeSha256Hex(filePath), cancellationToken)
                .ConfigureAwait(false);

            DiagnosticLog.Update($"sha256 actual={actual}");

            // Convert.ToHexString yields uppercase, so the comparison ignores case and trims the
            // expected value; an expected lowercase hash with a trailing newline still passes.
            if (string.Equals(expectedSha256.Trim(), actual, StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog.Update("sha256 verified");
                return UpdateIntegrityResult.Pass(expectedSha256, actual);
            }

            DiagnosticLog.Update("sha256 mismatch delete=true");
            if (deleteOnMismatch && File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            return UpdateIntegrityResult.Mismatch(expectedSha256, actual);
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing or locked file or a cancelled start, is returned as
            // an Error result instead of being thrown.
            return UpdateIntegrityResult.Error(ex.Message);
        }
    }

    public static string ComputeSha256Hex(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash);
    }
}
