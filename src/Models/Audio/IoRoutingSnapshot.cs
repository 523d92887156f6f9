namespace MineLix.Models.Audio;

/// <summary>
/// Reine Routing-Projektion: Modus, ASIO-Treiber, Ein-/Ausgabegeräte,
/// Kanalindizes für MIC, REF, Lautsprecher und REF-Send, Samplerate,
/// Puffergröße und ob eine interne Referenz genutzt wird.
/// </summary>
public sealed record IoRoutingSnapshot(
    int ApplyGeneration,
    string Mode,
    string AsioDriverName,
    string InputDeviceId,
    string OutputDeviceId,
    int MicInputChannelIndex,
    int RefInputChannelIndex,
    int SpeakerOutputChannelIndex,
    int RefSendOutputChannelIndex,
    int SampleRateHz,
    int BufferSizeSamples,
    bool UsesInternalRef);
