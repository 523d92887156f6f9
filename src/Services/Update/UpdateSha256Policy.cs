/*
 * Decides from the manifest hash whether an installer download may start and whether the file is
 * hashed afterward.
 */
namespace MineLix.Services.Update;

public static class UpdateSha256Policy
{
    public static bool HasValidSha256(string? sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256))
        {
            return false;
        }

        var trimmed = sha256.Trim();
        // Accepts exactly 64 hex digits, in either case, after trimming.
        return trimmed.Length == 64 && trimmed.All(Uri.IsHexDigit);
    }

    public static bool CanStartDownload(UpdateSettings settings, string? manifestSha256)
    {
        if (HasValidSha256(manifestSha256))
        {
            return true;
        }

        // Without a valid hash, only the debug flag allows a download, and such a download is then
        // never verified.
        return settings.AllowUnsafeUpdateForDebug;
    }

    public static bool ShouldVerifySha256(UpdateSettings settings, string? manifestSha256)
    {
        if (HasValidSha256(manifestSha256))
        {
            return true;
        }

        return false;
    }
}
