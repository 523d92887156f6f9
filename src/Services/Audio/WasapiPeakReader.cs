using NAudio.CoreAudioApi;

namespace MineLix.Services.Audio;

/// <summary>Reads the Windows Core Audio master peak meter of one endpoint.</summary>
public sealed class WasapiPeakReader : IIoConfigWasapiPeakReader
{
    public float? TryReadMasterPeak(string endpointId)
    {
        if (string.IsNullOrWhiteSpace(endpointId))
            return null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(endpointId);
            if (device.State != DeviceState.Active)
                return null;
            return Math.Clamp(device.AudioMeterInformation.MasterPeakValue, 0f, 1f);
        }
        catch
        {
            return null;
        }
    }
}
