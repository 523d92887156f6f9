namespace MineLix.Models;

/// <summary>
/// Smaart ASCII export form. The member name is written into FullMetadata files ("; Resolution: …").
/// </summary>
public enum SmaartExportResolution
{
    Compact,
    FullMetadata,
    FullResolution
}
