/*
 * Checks that playlist parsing, grouping, saving and recent-channel handling in PlaylistService
 * produce the expected data, using a small M3U text written to a temporary file. The first test
 * parses it and groups the channels by type, filter and guide, the second saves checked channels
 * as a copy and rebuilds that copy from a changed master, and the third fills a recent store in
 * memory. Each test deletes its temporary files in a finally block so a failed assertion leaves
 * nothing behind.
 */
using CalvoRio;
using CalvoRio.Models;
using Xunit;

namespace CalvoRio.Tests;

public class ChannelTests
{
    /// <summary>
    /// The entries cover a negative and a zero duration, a missing tvg-id, a missing group-title, a
    /// "-1" inside a name, and /live/, /movie/ and /series/ URLs.
    /// </summary>
    private const string Playlist = """
        #EXTM3U
        #EXTINF:-1 tvg-id="news.uk" tvg-logo="http://host/n.png" group-title="News",News One
        http://host/live/u/p/1.ts
        #EXTINF:0 tvg-id="sport.uk" group-title="Sport",Sport Two
        http://host/live/u/p/2.ts
        #EXTINF:0 group-title="News",Local News-1
        http://host/live/u/p/3.ts
        #EXTINF:-1 tvg-id="film" group-title="Films",Big Film
        http://host/movie/u/p/4.mp4
        #EXTINF:-1 group-title="Shows",Some Series
        http://host/series/u/p/5.mkv
        #EXTINF:-1 tvg-id="radio",Radio Live
        http://host/live/u/p/8.ts
        """;

    /// <summary>
    /// The four arguments are the progress and status controls MainWindow hands in; here they are
    /// null, as no test calls a download.
    /// </summary>
    private readonly PlaylistService _service = new PlaylistService(null!, null!, null!, null!);

    /// <summary>
    /// Renders each group as "Group: a, b, c" so a whole grouping is compared with one array
    /// assertion; the ! assumes every group has a channel list.
    /// </summary>
    private static string[] Names(List<ChannelGroup> groups)
        => groups.Select(g => g.GroupName + ": " + string.Join(", ", g.Channels!.Select(c => c.Name))).ToArray();

    [Fact]
    public void ParseM3U_AndGetGroupedChannels_GroupByTypeFilterAndGuide()
    {
        string path = TestFiles.WriteTemp(Playlist, ".m3u");
        try
        {
            var channels = _service.ParseM3U(path);
            var none = new HashSet<string>();

            // Only /live/ URLs count as Live here. The entry without a group-title falls into
            // "General", groups come sorted by name, and so do channels within a group, which puts
            // "Local News-1" before "News One".
            Assert.Equal(["General: Radio Live", "News: Local News-1, News One", "Sport: Sport Two"],
                Names(_service.GetGroupedChannels(channels, StreamType.Live, none, "", false)));
            Assert.Equal(["Films: Big Film"], Names(_service.GetGroupedChannels(channels, StreamType.Movie, none, "", false)));
            Assert.Equal(["Shows: Some Series"], Names(_service.GetGroupedChannels(channels, StreamType.Series, none, "", false)));

            // The filter text matches names ignoring case, and a group found by filtering comes
            // back expanded.
            var filtered = _service.GetGroupedChannels(channels, StreamType.Live, none, "NEWS", false);
            Assert.Equal(["News: Local News-1, News One"], Names(filtered));
            Assert.True(filtered[0].IsExpanded);

            // The guide's channel ids are compared ignoring case, as MainWindow builds them.
            var guideIds = new HashSet<string>(["NEWS.UK"], StringComparer.OrdinalIgnoreCase);
            // With the only-guide flag set, only channels whose tvg-id is in the set remain;
            // "news.uk" matches "NEWS.UK" through the set's comparer.
            Assert.Equal(["News: News One"], Names(_service.GetGroupedChannels(channels, StreamType.Live, guideIds, "", true)));

            var news = channels[0];
            Assert.Equal(("news.uk", "http://host/n.png", "http://host/live/u/p/1.ts"), (news.TvgId, news.Logo, news.Url));
            // Attributes start after the duration, whatever it is, and a "-1" in a name is no duration.
            Assert.Equal("tvg-id=\"sport.uk\" group-title=\"Sport\"", channels[1].RawAttributes);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void SaveM3uFile_OfCheckedChannels_KeepsItsGroupsWhenTheMasterChanges()
    {
        string master = TestFiles.WriteTemp(Playlist, ".m3u");
        string copy = Path.ChangeExtension(master, ".copy.m3u");
        try
        {
            var channels = _service.ParseM3U(master);
            // Marks two channels of different types as checked, the way the tree's check boxes
            // would.
            foreach (var channel in channels.Where(c => c.Name is "News One" or "Big Film")) channel.IsVisible = true;

            _service.SaveM3uFile(copy, channels.Where(c => c.IsVisible).ToList());

            // Reading the copy back shows the checked channels in list order, with their
            // attributes, group and type unchanged.
            var kept = _service.ParseM3U(copy);
            Assert.Equal(["News One", "Big Film"], kept.Select(c => c.Name));
            Assert.Equal(("news.uk", "http://host/n.png", "News", "http://host/live/u/p/1.ts"), (kept[0].TvgId, kept[0].Logo, kept[0].Group, kept[0].Url));
            Assert.Equal(channels[0].RawAttributes, kept[0].RawAttributes);
            Assert.Equal(StreamType.Movie, kept[1].Type);

            // The copy's group-titles are what a filtered playlist remembers, so the later master
            // can be cut to them.
            var groups = _service.HarvestGroups(File.ReadAllLines(copy));
            Assert.Equal(new HashSet<string> { "News", "Films" }, groups);

            // The raw string starts with an empty line because Playlist has no trailing newline;
            // that line break puts the first added entry on its own line.
            string changedMaster = Playlist.Replace("News One", "News One HD") + """

                #EXTINF:-1 tvg-id="late" group-title="News",Late News
                http://host/live/u/p/6.ts
                #EXTINF:-1 tvg-id="nogroup",No Group
                http://host/live/u/p/7.ts
                """;
            // Only entries in the News and Films groups survive: the renamed "News One HD" and the
            // new "Late News" come in, while Sport, Shows and the entries without a group-title
            // drop out. Lines are split on '\n' and stripped of '\r', so the line ending written
            // does not matter.
            string[] filtered = _service.FilterM3uByGroups(changedMaster, groups).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal([
                "#EXTM3U",
                "#EXTINF:-1 tvg-id=\"news.uk\" tvg-logo=\"http://host/n.png\" group-title=\"News\",News One HD",
                "http://host/live/u/p/1.ts",
                "#EXTINF:0 group-title=\"News\",Local News-1",
                "http://host/live/u/p/3.ts",
                "#EXTINF:-1 tvg-id=\"film\" group-title=\"Films\",Big Film",
                "http://host/movie/u/p/4.mp4",
                "#EXTINF:-1 tvg-id=\"late\" group-title=\"News\",Late News",
                "http://host/live/u/p/6.ts"
            ], filtered.Select(line => line.TrimEnd('\r')));
        }
        finally
        {
            File.Delete(master);
            File.Delete(copy);
        }
    }

    [Fact]
    public void AddRecentChannel_PutsAChannelPlayedAgainFirstWithItsPositionAndCutsTheStoreToTheLimit()
    {
        var store = new List<RecentChannelData>();
        RecentChannelData Played(string name) => new RecentChannelData { Name = name, Url = $"http://host/movie/u/p/{name}.mp4", Type = StreamType.Movie };
        // Each new entry goes first, so after A, B and C the store reads C, B, A and store[1] is
        // B.
        foreach (string name in new[] { "A", "B", "C" }) _service.AddRecentChannel(store, Played(name), 3);
        store[1].LastPosition = 125;

        // The new B object carries no position, yet the returned entry is the stored first one
        // with its 125 seconds.
        var again = _service.AddRecentChannel(store, Played("B"), 3);
        Assert.Equal(["B", "C", "A"], store.Select(r => r.Name));
        Assert.Same(again, store[0]);
        Assert.Equal(125, again.LastPosition);

        // A fourth name with a limit of 3 pushes out A, the oldest.
        _service.AddRecentChannel(store, Played("D"), 3);
        Assert.Equal(["D", "B", "C"], store.Select(r => r.Name));
    }
}
