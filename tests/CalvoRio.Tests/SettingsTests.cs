using System.Globalization;
using CalvoRio;
using Xunit;

namespace CalvoRio.Tests;

[Collection("GlobalState")]
public class SettingsTests
{
    [Fact]
    public void SaveSettings_ThenReloadSettings_BringsBackPlaylistsTasksAndWindowSize()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string oldFile = GlobalState.settingsFile;
        try
        {
            GlobalState.settingsFile = Path.Combine(folder, "settings.json");
            var settings = new AppSettings { WindowWidth = 900, WindowHeight = 600, LastSelectedPlaylist = "Home" };
            settings.Playlists.Add(new PlaylistEntry { Name = "Home", M3uUrl = "http://host/get.php", LocalM3uPath = "home.m3u", LocalXmlPath = "home.xml", EpgShift = 2 });
            settings.ScheduledTasks.Add(new ScheduledTask { Title = "News", OriginalStart = new DateTime(2026, 12, 14, 20, 0, 0), MachineName = "PC1" });
            GlobalState._currentSettings = settings;

            GlobalState.SaveSettings();
            GlobalState._currentSettings = new AppSettings();
            GlobalState.ReloadSettings();

            var reloaded = GlobalState._currentSettings;
            Assert.NotSame(settings, reloaded);
            Assert.Equal((900.0, 600.0), (reloaded.WindowWidth, reloaded.WindowHeight));
            Assert.Equal("Home", reloaded.LastSelectedPlaylist);
            var playlist = Assert.Single(reloaded.Playlists);
            Assert.Equal(("Home", "http://host/get.php", "home.xml", 2), (playlist.Name, playlist.M3uUrl, playlist.LocalXmlPath, playlist.EpgShift));
            var task = Assert.Single(reloaded.ScheduledTasks);
            Assert.Equal(("News", new DateTime(2026, 12, 14, 20, 0, 0), "PC1"), (task.Title, task.OriginalStart, task.MachineName));
        }
        finally
        {
            GlobalState.settingsFile = oldFile;
            GlobalState._currentSettings = new AppSettings();
            Directory.Delete(folder, true);
        }
    }
}

public class FileNameFormatTests
{
    [Fact]
    public void GenerateFullFilePath_FillsTheInsertedTokensInTheFolderWithTheExtension()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try
        {
            var settings = new AppSettings
            {
                RecordingFolder = folder,
                FileNameFormat = "[ChannelName] - [ProgramName] - [ProgramDate] [StartTime]"
            };

            string path = settings.GenerateFullFilePath("Sky/News ", "News/Weather.", new DateTime(2026, 12, 14, 20, 30, 5),
                new DateTime(2026, 12, 14, 21, 0, 0), "ts");

            Assert.Equal(Path.Combine(folder, "SkyNews - NewsWeather - 12-14-2026 08.30.05PM.ts"), path);
            Assert.True(Directory.Exists(folder));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            if (Directory.Exists(folder)) Directory.Delete(folder);
        }
    }
}
