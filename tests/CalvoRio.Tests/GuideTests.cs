/*
 * Checks the guide side of PlaylistService: reading and shifting an XMLTV file, searching
 * programmes, listing one channel's guide and turning a guide row into a scheduled recording.
 * Apart from the file test, the tests build programmes in memory with Programme, which sets their
 * times relative to the current clock, so "coming" and "past" hold whenever the tests run.
 * Channels supplies the playlist side. The last test adds its task to the settings before asking
 * again, which is how the guide and the search learn that a row is scheduled.
 */
using CalvoRio;
using CalvoRio.Models;
using XmlTvSharp;
using Xunit;

namespace CalvoRio.Tests;

public class GuideTests
{
    private readonly PlaylistService _service = new PlaylistService(null!, null!, null!, null!);

    [Fact]
    public async Task ParseAndShiftEpg_ReadsProgrammesAndMovesLocalTimesByTheShift()
    {
        string xml = TestFiles.WriteTemp("""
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
            """, ".xml");
        try
        {
            // A shift of -2 moves every programme two hours earlier.
            var programmes = await _service.ParseAndShiftEpg(xml, -2);

            Assert.Equal(2, programmes.Count);
            var news = programmes[0];
            Assert.Equal("news.uk", news.ChannelId);
            Assert.Equal(["Evening News"], news.Titles.Values);
            // 20:30 at +01:00 is 19:30 UTC; minus the two-hour shift, compared as local time, so
            // the test holds in any time zone.
            Assert.Equal(new DateTimeOffset(2026, 12, 14, 19, 30, 0, TimeSpan.Zero).LocalDateTime.AddHours(-2), news.Start.LocalDateTime);
            Assert.Equal(new DateTimeOffset(2026, 12, 14, 20, 30, 0, TimeSpan.Zero).LocalDateTime.AddHours(-2), news.Stop.LocalDateTime);

            var film = programmes[1];
            Assert.Equal("films.de", film.ChannelId);
            Assert.Equal("The Film", film.Titles["en"]);
            Assert.Equal("Der Film", film.Titles["de"]);
            Assert.Equal(["Ein Drama", "A drama"], film.Descriptions.Values);
            // A time without an offset is read as UTC, so 22:00 is taken as 22:00 UTC before the
            // shift.
            Assert.Equal(new DateTimeOffset(2026, 12, 14, 22, 0, 0, TimeSpan.Zero).LocalDateTime.AddHours(-2), film.Start.LocalDateTime);
        }
        finally
        {
            File.Delete(xml);
        }
    }

    /// <summary>
    /// startHours and stopHours are offsets from now; for example, -3 and -1 give a programme that
    /// ended an hour ago.
    /// </summary>
    internal static XmlTvProgramme Programme(string channelId, string title, string description, double startHours, double stopHours)
    {
        var programme = new XmlTvProgramme
        {
            ChannelId = channelId,
            Start = DateTimeOffset.Now.AddHours(startHours),
            Stop = DateTimeOffset.Now.AddHours(stopHours)
        };
        programme.Titles["en"] = title;
        programme.Descriptions["en"] = description;
        return programme;
    }

    internal static List<M3uItem> Channels() =>
    [
        new M3uItem { Name = "News One", TvgId = "news.uk", Url = "http://host/live/1.ts" },
        new M3uItem { Name = "Sport Two", TvgId = "sport.uk", Url = "http://host/live/2.ts" }
    ];

    [Fact]
    public void PerformEpgSearch_FindsComingProgrammesOfPlaylistChannelsByTitleOrDescription()
    {
        // The set covers a title match, a description match, a past programme, an upper-case
        // channel id and a channel that is not in the playlist.
        var programmes = new List<XmlTvProgramme>
        {
            Programme("news.uk", "Evening News", "The day's stories", 1, 2),
            Programme("SPORT.UK", "Match of the Day", "Football highlights", 2, 3),
            Programme("news.uk", "Morning News", "Breakfast stories", -3, -1),
            Programme("other.fr", "News Elsewhere", "Stories", 1, 2)
        };
        var settings = new AppSettings();

        // "news" finds only Evening News: Morning News has already ended, and other.fr belongs to
        // no playlist channel.
        var byTitle = Assert.Single(_service.PerformEpgSearch(programmes, Channels(), "news", settings));
        Assert.Equal(("Evening News", "News One", "http://host/live/1.ts"), (byTitle.ProgramTitle, byTitle.ChannelName, byTitle.ChannelUrl));

        // Matching ignores case in the description, and the guide id "SPORT.UK" still finds the
        // channel with tvg-id "sport.uk".
        var byDescription = Assert.Single(_service.PerformEpgSearch(programmes, Channels(), "FOOTBALL", settings));
        Assert.Equal(("Match of the Day", "Sport Two", "http://host/live/2.ts"), (byDescription.ProgramTitle, byDescription.ChannelName, byDescription.ChannelUrl));

        // An empty search returns nothing rather than every programme.
        Assert.Empty(_service.PerformEpgSearch(programmes, Channels(), "", settings));
    }

    [Fact]
    public void CreateScheduledTask_ForAGuideRow_MarksItScheduledInTheGuideAndTheSearch()
    {
        // A fresh folder under the temp path, so the output path the test expects cannot clash
        // with other runs.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try
        {
            var settings = new AppSettings { RecordingFolder = folder, FileNameFormat = "[ChannelName] - [ProgramName]" };
            var programmes = new List<XmlTvProgramme> { Programme("news.uk", "Evening News", "The day's stories", 1, 2) };
            var channel = Channels()[0];
            // Zero start and end padding, and no task yet, so the single row is not marked.
            var row = Assert.Single(_service.GetEpgForChannel(channel, programmes, 0, 0, settings));
            Assert.False(row.IsScheduled);

            var program = new ProgramItem
            {
                ChannelName = row.ChannelName,
                Title = row.ProgramTitle,
                StartTime = row.Start,
                EndTime = row.Stop,
                StartPaddingSeconds = 60,
                EndPaddingSeconds = 120,
                SelectedExtension = ".mkv",
                Url = row.ChannelUrl
            };
            var task = _service.CreateScheduledTask(program, false, "PC1", settings);
            settings.ScheduledTasks.Add(task);

            // 60 seconds of start padding and 120 seconds of end padding become one minute before
            // the start and two minutes after the end.
            Assert.Equal((row.Start.AddMinutes(-1), row.Stop.AddMinutes(2)), (task.StartWithPadding, task.EndWithPadding));
            // The [ChannelName] and [ProgramName] placeholders are filled in, and the chosen
            // extension is added under the recording folder.
            Assert.Equal(Path.Combine(folder, "News One - Evening News.mkv"), task.OutputFileName);
            // The programme lasts 3600 seconds; adding 60 and 120 seconds of padding gives -t
            // 3780. The stream is copied without re-encoding, and -y overwrites an existing file.
            Assert.Equal($"-y -i \"http://host/live/1.ts\" -t 3780 -c copy \"{task.OutputFileName}\"", task.FFmpegArgs);
            Assert.Equal(("PC1", false), (task.MachineName, task.HideWindow));

            // Once the task is in ScheduledTasks, the same programme comes back marked in both the
            // channel guide and the search.
            Assert.True(Assert.Single(_service.GetEpgForChannel(channel, programmes, 0, 0, settings)).IsScheduled);
            Assert.True(Assert.Single(_service.PerformEpgSearch(programmes, Channels(), "evening", settings)).IsScheduled);
        }
        finally
        {
            // Removed afterward only when it exists.
            if (Directory.Exists(folder)) Directory.Delete(folder);
        }
    }
}
