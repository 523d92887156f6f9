namespace MineLix.Services.Update;

/// <summary>
/// UpToDate is zero, so an unset check status reads as up to date, not Failed.
/// </summary>
public enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Failed,
    ProductMismatch,
    ChannelMismatch
}

public enum UpdateDownloadStatus
{
    Completed,
    Failed,
    Canceled
}

public enum UpdateIntegrityStatus
{
    Pass,
    Mismatch,
    Error,
    Skipped
}

/// <summary>Stable product id for release manifest / installer (kept separate from UI window id).</summary>
public static class UpdateProductId
{
    public const string ToolsAnalyzer = "toolsanalyzer";
}

public enum UpdateCheckSource
{
    Auto,
    Manual
}
