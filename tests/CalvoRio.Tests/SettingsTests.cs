/*
 * Tests how GlobalState saves and reloads settings, and how recording file paths are built. The
 * constructor points the static settings file into a fresh temp folder. Dispose restores the old
 * path, resets the current settings and the changed flag, and deletes the folder. Tests in the
 * GlobalState collection do not run in parallel, so they cannot disturb this shared static state.
 * FileNameFormatTests runs under the invariant culture because the expected name depends on date
 * formatting.
 */
using System.Globalization;
using CalvoRio;
using Xunit;

namespace CalvoRio.Tests;

/// <summary>
/// Each test keeps its settings file in a temp folder of its own.
/// </summary>
[Collection("GlobalState")]
public class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Field initializers run before the constructor body redirects the path, so this keeps the
    /// original for Dispose.
    /// </summary>
    private readonly string _oldFile = GlobalState.settingsFile;

    public SettingsTests()
    {
        GlobalState.settingsFile = Path.Combine(_folder, "settings.json");
    }

    public void Dispose()
    {
        GlobalState.settingsFile = _oldFile;
        // Without this reset, settings and the changed flag would carry over into the next test.
        GlobalState._currentSettings = new AppSettings();
        GlobalState._settingsChanged = false;
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void SaveSettings_ThenReloadSettings_BringsBackPlaylistsTasksAndWindowSize()
    {
        var settings = new AppSettings { WindowWidth = 900, WindowHeight = 600, LastSelectedPlaylist = "Home" };
        settings.Playlists.Add(new PlaylistEntry { Name = "Home", M3uUrl = "http://host/get.php", LocalM3uPath = "home.m3u", LocalXmlPath = "home.xml", EpgShift = 2 });
        settings.ScheduledTasks.Add(new ScheduledTask { Title = "News", OriginalStart = new DateTime(2026, 12, 14, 20, 0, 0), MachineName = "PC1" });
        GlobalState._currentSettings = settings;

        GlobalState.SaveSettings();
        // Replacing the current settings first shows that the reloaded values come from the file,
        // not from the object in memory.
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

    [Fact]
    public void ReloadChangedSettings_ReadsTheFileOnlyAfterAChangeWasSeen()
    {
        // The file is saved with one task, then an empty object is made current, so a reload shows
        // up as a change.
        GlobalState._currentSettings = new AppSettings();
        GlobalState._currentSettings.ScheduledTasks.Add(new ScheduledTask { Title = "From another machine" });
        GlobalState.SaveSettings();
        var mine = new AppSettings();
        GlobalState._currentSettings = mine;

        // With the changed flag unset, nothing is read and the same object stays current.
        Assert.False(GlobalState.ReloadChangedSettings());
        Assert.Same(mine, GlobalState._currentSettings);

        GlobalState._settingsChanged = true;
        Assert.True(GlobalState.ReloadChangedSettings());
        Assert.Equal("From another machine", Assert.Single(GlobalState._currentSettings.ScheduledTasks).Title);
        // A repeat call returns false, so the successful reload consumed the flag.
        Assert.False(GlobalState.ReloadChangedSettings());
    }
}

public class FileNameFormatTests
{
    [Fact]
    public void GenerateFullFilePath_FillsTheInsertedTokensInTheFolderWithTheExtension()
    {
        var culture = CultureInfo.CurrentCulture;
        // The expected string relies on fixed formatting; for example, a start of 20:30:05 renders
        // as 08.30.05PM.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try
        {
            var settings = new AppSettings
            {
                RecordingFolder = folder,
                FileNameFormat = "[ChannelName] - [ProgramName] - [ProgramDate] [StartTime]"
            };

            // The slashes and the trailing space and dot are dropped, so "Sky/News " becomes
            // SkyNews and "News/Weather." becomes NewsWeather. The end time has no token in this
            // format.
            string path = settings.GenerateFullFilePath("Sky/News ", "News/Weather.", new DateTime(2026, 12, 14, 20, 30, 5),
                new DateTime(2026, 12, 14, 21, 0, 0), "ts");

            Assert.Equal(Path.Combine(folder, "SkyNews - NewsWeather - 12-14-2026 08.30.05PM.ts"), path);
            // The folder is a new GUID path that did not exist before, so GenerateFullFilePath
            // also created it.
            Assert.True(Directory.Exists(folder));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            // A non-recursive delete is enough here because only the folder was created, with no
            // file in it.
            if (Directory.Exists(folder)) Directory.Delete(folder);
        }
    }
}
