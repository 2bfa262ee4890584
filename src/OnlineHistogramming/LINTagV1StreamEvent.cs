/*
 * Carries one decoded unit: the start and stop tag lists and the unit's millisecond time stamp.
 */
namespace Dravario.DAQ.OnlineHistogramming;

public class LINTagV1StreamEvent
{
    public ulong CurrentMs { get; set; }
    public List<ulong> ChannelATags { get; set; } = new List<ulong>();
    public List<ulong> ChannelBTags { get; set; } = new List<ulong>();
}
