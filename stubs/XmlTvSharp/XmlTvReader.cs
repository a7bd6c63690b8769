// Stands in for the XmlTvSharp package, which NuGet does not serve here. It holds only what
// PlaylistService calls: it reads the <programme> elements of an XMLTV guide with System.Xml.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace XmlTvSharp
{
    public class XmlTvReaderSettings
    {
    }

    public class XmlTvProgramme
    {
        public string? ChannelId { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset Stop { get; set; }
        /// <summary>Language (empty when the element has none) to text.</summary>
        public Dictionary<string, string> Titles { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> Descriptions { get; } = new Dictionary<string, string>();
    }

    public class XmlTvData
    {
        public List<XmlTvProgramme> Programmes { get; } = new List<XmlTvProgramme>();
    }

    public static class XmlTvReader
    {
        public static async Task<XmlTvData> ReadAllAsync(Stream stream, XmlTvReaderSettings settings)
        {
            // Guides usually carry <!DOCTYPE tv SYSTEM "xmltv.dtd">, which is skipped, not fetched.
            var readerSettings = new XmlReaderSettings { Async = true, DtdProcessing = DtdProcessing.Ignore };
            using var reader = XmlReader.Create(stream, readerSettings);
            var doc = await XDocument.LoadAsync(reader, LoadOptions.None, CancellationToken.None);

            var data = new XmlTvData();
            foreach (var element in doc.Root?.Elements("programme") ?? Enumerable.Empty<XElement>())
            {
                var programme = new XmlTvProgramme
                {
                    ChannelId = (string?)element.Attribute("channel"),
                    Start = ParseTime((string?)element.Attribute("start")),
                    Stop = ParseTime((string?)element.Attribute("stop"))
                };
                AddTexts(element, "title", programme.Titles);
                AddTexts(element, "desc", programme.Descriptions);
                data.Programmes.Add(programme);
            }
            return data;
        }

        private static void AddTexts(XElement programme, string name, Dictionary<string, string> texts)
        {
            foreach (var element in programme.Elements(name))
                texts.TryAdd((string?)element.Attribute("lang") ?? "", element.Value);
        }

        /// <summary>
        /// yyyyMMddHHmmss, then an optional +HHMM or -HHMM offset; without one the time is UTC.
        /// </summary>
        private static DateTimeOffset ParseTime(string? value)
        {
            string[] parts = (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            DateTime time = DateTime.ParseExact(parts.FirstOrDefault() ?? "", "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (parts.Length < 2) return new DateTimeOffset(time, TimeSpan.Zero);

            string zone = parts[1];
            var offset = new TimeSpan(int.Parse(zone.Substring(1, 2)), int.Parse(zone.Substring(3, 2)), 0);
            return new DateTimeOffset(time, zone[0] == '-' ? -offset : offset);
        }
    }
}
