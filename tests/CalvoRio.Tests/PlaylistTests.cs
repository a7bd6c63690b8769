/*
 * Checks that deleting a playlist's files respects what a master entry shares with its copies. The
 * copies reuse the master's M3U URL and XML guide path, and every path points at a real file in a
 * temp folder. Deleting a copy removes only its own M3U. Deleting the master then also removes the
 * remaining copy's M3U and leaves the unrelated playlist alone.
 */
using CalvoRio;
using Xunit;

namespace CalvoRio.Tests;

public class PlaylistTests
{
    [Fact]
    public void DeletePlaylistFiles_MasterTakesItsCopiesAndACopyLeavesTheSharedGuide()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // Writes a small file so each entry's path names something the deletion can actually
        // remove.
        string Touch(string name)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "#EXTM3U");
            return path;
        }
        var master = new PlaylistEntry { Name = "Home", M3uUrl = "http://host/get.php?u=1", LocalM3uPath = Touch("Home.m3u"), LocalXmlPath = Touch("Home.xml") };
        var news = new PlaylistEntry { Name = "News", IsMaster = false, M3uUrl = master.M3uUrl, LocalM3uPath = Touch("News.m3u"), LocalXmlPath = master.LocalXmlPath };
        var sport = new PlaylistEntry { Name = "Sport", IsMaster = false, M3uUrl = master.M3uUrl, LocalM3uPath = Touch("Sport.m3u"), LocalXmlPath = master.LocalXmlPath };
        var other = new PlaylistEntry { Name = "Other", M3uUrl = "http://other/get.php", LocalM3uPath = Touch("Other.m3u"), LocalXmlPath = Touch("Other.xml") };
        var all = new List<PlaylistEntry> { master, news, sport, other };
        // All four constructor arguments are null, so the test relies on DeletePlaylistFiles using
        // none of them.
        var service = new PlaylistService(null!, null!, null!, null!);
        try
        {
            service.DeletePlaylistFiles(news, all);
            // Home.xml survives because Home and Sport still reference it.
            Assert.Equal(["Home.m3u", "Home.xml", "Other.m3u", "Other.xml", "Sport.m3u"], Files(folder));

            service.DeletePlaylistFiles(master, all);
            Assert.Equal(["Other.m3u", "Other.xml"], Files(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Sorted bare names keep the assertions independent of enumeration order.
    /// </summary>
    private static string[] Files(string folder)
        => Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()!;
}
