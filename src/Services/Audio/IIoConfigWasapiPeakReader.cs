namespace MineLix.Services.Audio;

/// <summary>Optional Windows Core Audio peak meter (stereo path only).</summary>
public interface IIoConfigWasapiPeakReader
{
    /// <summary>0..1 peak for the endpoint, or <c>null</c> if unavailable / not initialized.</summary>
    float? TryReadMasterPeak(string endpointId);
}
