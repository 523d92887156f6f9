/*
 * Builds attachment records for image payloads. Create stamps a fresh id and the current UTC time,
 * cleans the relative file name through SanitizeRelativePath, and takes the content type from the
 * caller or from the file extension. It copies the related-id lists and stores the lowercase hex
 * SHA-256 of the bytes alongside the bytes. SanitizeRelativePath is also called on its own
 * elsewhere to reduce names to plain forward-slash segments.
 */
using System.IO;
using System.Security.Cryptography;
using MineLix.Models.MeasurementPackage;

namespace MineLix.Services.Imaging;

/// <summary>Builds <see cref="GalbevelAttachmentDto"/> including <c>sha256</c> for embedded measurement PNG payloads.</summary>
public static class AttachmentImageMetadataFactory
{
    public static GalbevelAttachmentDto Create(
        string relativeFileName,
        GalbevelAttachmentKind kind,
        byte[] pngOrImageBytes,
        int width,
        int height,
        double dpiX,
        double dpiY,
        string caption,
        string captureSource,
        IReadOnlyList<string>? relatedSnapshotIds = null,
        IReadOnlyList<string>? relatedMeasurementIds = null,
        string? contentType = null)
    {
        // A null payload becomes an empty array, so hashing and storing proceed instead of
        // throwing.
        var data = pngOrImageBytes ?? Array.Empty<byte>();
        var dto = new GalbevelAttachmentDto
        {
            AttachmentId = Guid.NewGuid().ToString("N"),
            FileName = SanitizeRelativePath(relativeFileName),
            ContentType = contentType ?? GuessContentType(relativeFileName),
            Kind = kind,
            CreatedUtc = DateTime.UtcNow,
            Width = width,
            Height = height,
            DpiX = dpiX,
            DpiY = dpiY,
            Caption = caption,
            CaptureSource = captureSource,
            RelatedSnapshotIds = relatedSnapshotIds != null ? relatedSnapshotIds.ToList() : new List<string>(),
            RelatedMeasurementIds = relatedMeasurementIds != null ? relatedMeasurementIds.ToList() : new List<string>(),
        };
        // The hash is taken over the same array that is assigned to Data, so Sha256 always
        // describes the stored payload; the uppercase hex from ToHexString is lowered.
        dto.Sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        dto.Data = data;
        return dto;
    }

    /// <summary>Relative path inside zip, forward slashes only.</summary>
    public static string SanitizeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "attachment.bin";
        }

        // Backslashes become slashes and leading slashes are dropped, so "\img\a.png" turns into
        // "img/a.png".
        var trimmed = path.Replace('\\', '/').Trim().TrimStart('/');
        var parts = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var safeParts = new List<string>(parts.Length);
        foreach (var p in parts)
        {
            // Dot segments are dropped rather than resolved, so "a/../b.png" becomes "a/b.png" and
            // no parent reference survives.
            if (p is "." or "..")
            {
                continue;
            }

            // Any character other than a letter, digit, '-', '.' or '_' becomes '_', e.g. "my
            // shot.png" gives "my_shot.png".
            var cleaned = string.Concat(p.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_'));
            if (!string.IsNullOrWhiteSpace(cleaned))
            {
                safeParts.Add(cleaned);
            }
        }

        // When every segment was removed, the result falls back to the same default used for blank
        // input.
        return safeParts.Count == 0 ? "attachment.bin" : string.Join('/', safeParts);
    }

    public static string GuessContentType(string fileName)
    {
        // The extension is lowered before matching, so "PHOTO.JPG" maps to image/jpeg; a missing
        // or unknown extension gives application/octet-stream.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "application/octet-stream",
        };
    }
}
