/*
 * Mutable ASIO channel choices; reference output and microphone input default to index 1, the
 * others to 0.
 */
namespace MineLix.Models;

public sealed class AsioDriverRoutingSnapshot
{
    public int ExcitationOutputChannelIndex { get; set; }
    public int ReferenceOutputChannelIndex { get; set; } = 1;
    public int MicInputChannelIndex { get; set; } = 1;
    public int RefInputChannelIndex { get; set; }
}
