namespace MineLix.Services.Update;

/// <summary>
/// Progress of an installer download. TotalBytes is null when the server sends no length; Percent
/// is then 0.
/// </summary>
public readonly record struct UpdateDownloadProgressReport(long BytesReceived, long? TotalBytes)
{
    public double Percent =>
        TotalBytes is > 0 ? Math.Clamp(BytesReceived * 100.0 / TotalBytes.Value, 0.0, 100.0) : 0.0;
}
