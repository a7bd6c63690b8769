/*
 * Plain record of a recently played channel, keeping its identifiers, stream type and the position
 * to resume from.
 */
using CalvoRio.Models;

namespace CalvoRio
{
    public class RecentChannelData
    {
        public string? Name { get; set; }
        public string? Url { get; set; }
        public string? TvgId { get; set; }
        public string? PlaylistName { get; set; }
        public StreamType Type { get; set; }
        public double LastPosition { get; set; }
    }
}
