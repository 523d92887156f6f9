namespace MineLix.Models.MeasurementPackage;

/// <summary>SHA-256 and length of one uncompressed package entry, as listed in the manifest.</summary>
public sealed class GalbevelPackageEntryChecksum
{
    /// <summary>Entry path inside the ZIP, with forward slashes.</summary>
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long ByteLength { get; set; }
}
