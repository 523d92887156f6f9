/*
 * Holds one EQ preset as settable properties; strings start empty, Bands starts as an empty list
 * and SchemaVersion as "1".
 */
namespace MineLix.Models;

/// <summary>JSON preset; not the legacy full-session document.</summary>
public sealed class GalbevelEqPresetDocument
{
    public string SchemaVersion { get; set; } = "1";

    public string Name { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public string SpeakerModel { get; set; } = string.Empty;

    public string ProfileMode { get; set; } = string.Empty;

    public List<PeqBandDto> Bands { get; set; } = new();
}
