/*
 * Holds one playlist's M3U and EPG addresses, local copies, EPG shift and a master flag that
 * defaults to true.
 */
namespace CalvoRio
{
    public class PlaylistEntry
    {
        public string Name { get; set; }
        public string M3uUrl { get; set; }
        public string EpgUrl { get; set; }
        public bool IsMaster { get; set; } = true;
        public string LocalM3uPath { get; set; }
        public string LocalXmlPath { get; set; }
        public int EpgShift { get; set; }
    }
}
