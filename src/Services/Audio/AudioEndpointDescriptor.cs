namespace MineLix.Services.Audio;

/// <summary>WASAPI / WDM endpoint descriptor with Win32 <c>IMMDevice.GetId</c> string.</summary>
public readonly record struct AudioEndpointDescriptor(string DeviceId, string DisplayName);
