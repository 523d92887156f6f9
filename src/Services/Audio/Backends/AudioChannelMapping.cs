namespace MineLix.Services.Audio.Backends;

/// <summary>
/// Zero-based channel map for one measurement: excitation on the left output, optional REF send
/// on the right output, REF and MIC inputs. A null channel means "use the consumer's default".
/// </summary>
public sealed record AudioChannelMapping
{
    public int? OutputLeftChannel { get; init; }

    /// <summary>REF send output; null or negative means no reference mirror.</summary>
    public int? OutputRightChannel { get; init; }

    public int? ReferenceInputChannel { get; init; }

    public int? MicrophoneInputChannel { get; init; }

    public string? Note { get; init; }
}
