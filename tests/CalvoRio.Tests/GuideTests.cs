using CalvoRio;
using Xunit;

namespace CalvoRio.Tests;

public class GuideTests
{
    [Fact]
    public async Task ParseAndShiftEpg_ReadsProgrammesAndMovesLocalTimesByTheShift()
    {
        string xml = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        File.WriteAllText(xml, """
            <?xml version="1.0" encoding="UTF-8"?>
            <!DOCTYPE tv SYSTEM "xmltv.dtd">
            <tv>
              <channel id="news.uk"><display-name>News</display-name></channel>
              <channel id="films.de"><display-name>Films</display-name></channel>
              <programme start="20261214203000 +0100" stop="20261214213000 +0100" channel="news.uk">
                <title lang="en">Evening News</title>
              </programme>
              <programme start="20261214220000" stop="20261215000000" channel="films.de">
                <title lang="de">Der Film</title>
                <title lang="en">The Film</title>
                <desc lang="de">Ein Drama</desc>
                <desc lang="en">A drama</desc>
              </programme>
            </tv>
            """);
        try
        {
            var programmes = await new PlaylistService(null!, null!, null!, null!).ParseAndShiftEpg(xml, -2);

            Assert.Equal(2, programmes.Count);
            var news = programmes[0];
            Assert.Equal("news.uk", news.ChannelId);
            Assert.Equal(["Evening News"], news.Titles.Values);
            Assert.Equal(new DateTimeOffset(2026, 12, 14, 19, 30, 0, TimeSpan.Zero).LocalDateTime.AddHours(-2), news.Start.LocalDateTime);
            Assert.Equal(new DateTimeOffset(2026, 12, 14, 20, 30, 0, TimeSpan.Zero).LocalDateTime.AddHours(-2), news.Stop.LocalDateTime);

            var film = programmes[1];
            Assert.Equal("films.de", film.ChannelId);
            Assert.Equal("The Film", film.Titles["en"]);
            Assert.Equal("Der Film", film.Titles["de"]);
            Assert.Equal(["Ein Drama", "A drama"], film.Descriptions.Values);
            Assert.Equal(new DateTimeOffset(2026, 12, 14, 22, 0, 0, TimeSpan.Zero).LocalDateTime.AddHours(-2), film.Start.LocalDateTime);
        }
        finally
        {
            File.Delete(xml);
        }
    }
}
