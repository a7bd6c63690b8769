using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalvoRio.Models;
using XmlTvSharp;

namespace CalvoRio
{
    public partial class MainWindow : Window
    {
        private readonly PlaylistService _service;
        private List<M3uItem> _channels = new List<M3uItem>();
        private List<XmlTvProgramme> _programmes = new List<XmlTvProgramme>();
        private string? _shownPlaylist;
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// The search the guide list shows; null while it shows the selected channel's guide.
        /// </summary>
        private string? _searchText;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        private readonly FileSystemWatcher _settingsWatcher;
        private readonly DispatcherTimer _deadStreamTimer = new DispatcherTimer();
        /// <summary>
        /// The recent entry of the channel the player shows, null for a recording. Its position is
        /// kept only once MediaOpened has come.
        /// </summary>
        private RecentChannelData? _playing;
        private bool _opened;

        /// <summary>
        /// Read at each use: a reload of the settings file replaces the object.
        /// </summary>
        private static AppSettings Settings => GlobalState._currentSettings;

        public MainWindow()
        {
            InitializeComponent();
            GlobalState.ReloadSettings();
            _service = new PlaylistService(ProgressDownload, TxtStatus, BtnCancel, TxtSpeed);

            Width = Settings.WindowWidth;
            Height = Settings.WindowHeight;
            Top = Settings.WindowTop;
            Left = Settings.WindowLeft;
            WindowState = Settings.WindowState;

            // This machine is offered in the "Record on machine" lists while the program runs.
            Settings.AppRunning[GlobalState.LocalMachineName] = true;
            if (!Settings.KnownMachines.Contains(GlobalState.LocalMachineName))
                Settings.KnownMachines.Add(GlobalState.LocalMachineName);
            GlobalState.SaveSettings();

            ComboType.ItemsSource = Enum.GetValues<StreamType>();
            ComboType.SelectedIndex = 0;
            ChkOnlyEpg.IsChecked = Settings.ShowOnlyEpgChannels;
            ListPlaylists(Settings.LastSelectedPlaylist);
            ShowRecent();

            // Another machine sharing the settings file schedules recordings for this one through it.
            _settingsWatcher = new FileSystemWatcher(Path.GetDirectoryName(GlobalState.settingsFile)!, Path.GetFileName(GlobalState.settingsFile));
            _settingsWatcher.Changed += (s, e) => GlobalState._settingsChanged = true;
            _settingsWatcher.EnableRaisingEvents = true;
            _timer.Tick += Timer_Tick;
            _timer.Start();
            _deadStreamTimer.Tick += DeadStream_Tick;
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // An open dialog edits the settings object it was handed, so no reload replaces it then.
            if (OwnedWindows.Count == 0 && GlobalState.ReloadChangedSettings())
            {
                ListPlaylists(_shownPlaylist);
                ShowRecent();
            }
            StartRecordings();
            // The on-air mark moves on with the time.
            foreach (var row in ListGuide.Items.OfType<ProgramDisplayItem>()) row.UpdateLiveStatus();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            KeepPosition();
            Settings.WindowState = WindowState;
            Settings.WindowWidth = Width;
            Settings.WindowHeight = Height;
            Settings.WindowTop = Top;
            Settings.WindowLeft = Left;
            Settings.AppRunning[GlobalState.LocalMachineName] = false;
            GlobalState.SaveSettings();
        }

        // --- PLAYLISTS ---

        /// <summary>
        /// Lists the playlists by name and selects the named one, else the first. Selecting a
        /// playlist other than the shown one loads it.
        /// </summary>
        private void ListPlaylists(string? name)
        {
            ComboPlaylists.ItemsSource = null;
            ComboPlaylists.ItemsSource = Settings.Playlists;
            ComboPlaylists.SelectedItem = Settings.Playlists.FirstOrDefault(p => p.Name == name) ?? Settings.Playlists.FirstOrDefault();
        }

        private async void ComboPlaylists_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboPlaylists.SelectedItem is not PlaylistEntry entry || entry.Name == _shownPlaylist) return;
            Settings.LastSelectedPlaylist = entry.Name;
            GlobalState.SaveSettings();
            await LoadPlaylist(entry);
        }

        private async Task LoadPlaylist(PlaylistEntry entry)
        {
            _shownPlaylist = entry.Name;
            _channels = _service.ParseM3U(entry.LocalM3uPath);
            await LoadGuide(entry);
            ShowChannels();
            ShowGuide();
        }

        /// <summary>
        /// Reads the playlist's guide, moved by its shift, which the toolbar shows.
        /// </summary>
        private async Task LoadGuide(PlaylistEntry entry)
        {
            TxtEpgShift.Text = entry.EpgShift.ToString();
            try
            {
                _programmes = await _service.ParseAndShiftEpg(entry.LocalXmlPath, entry.EpgShift);
                TxtStatus.Text = $"{entry.Name}: {_channels.Count} channels, {_programmes.Count} programmes";
            }
            catch (Exception ex)
            {
                // A missing or unreadable guide leaves the channels shown with an empty guide.
                _programmes = new List<XmlTvProgramme>();
                TxtStatus.Text = $"{entry.Name}: {_channels.Count} channels, no guide ({ex.Message})";
            }
        }

        private async void ShiftUp_Click(object sender, RoutedEventArgs e) => await ShiftGuide(1);
        private async void ShiftDown_Click(object sender, RoutedEventArgs e) => await ShiftGuide(-1);

        /// <summary>
        /// Moves the shown playlist's guide by whole hours, keeps the shift on its entry and reads
        /// the guide again.
        /// </summary>
        private async Task ShiftGuide(int hours)
        {
            if (ComboPlaylists.SelectedItem is not PlaylistEntry entry) return;
            entry.EpgShift += hours;
            GlobalState.SaveSettings();
            await LoadGuide(entry);
            ShowGuide();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _downloadCts?.Cancel();
        }

        /// <summary>
        /// The entry itself when it is a master, else the master it was filtered from.
        /// </summary>
        private static PlaylistEntry? FindMaster(PlaylistEntry entry)
        {
            return entry.IsMaster ? entry : Settings.Playlists.FirstOrDefault(p => p.IsMaster && p.M3uUrl == entry.M3uUrl);
        }

        private async Task<(bool Success, string LocalM3uPath, string LocalXmlPath)> DownloadPlaylist(string name, string url)
        {
            _downloadCts = new CancellationTokenSource();
            TxtStatus.Text = $"Downloading {name}...";
            var result = await _service.DownloadPlaylistSet(name, url, Settings.PlaylistStorageFolder, _downloadCts.Token);
            _service.ResetUI();
            TxtStatus.Text = $"{name}: download {(result.Success ? "done" : _downloadCts.IsCancellationRequested ? "canceled" : "failed")}";
            return result;
        }

        private async void AddPlaylist_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PlaylistDialog { Owner = this };
            if (dialog.ShowDialog() != true) return;

            var result = await DownloadPlaylist(dialog.PlaylistName, dialog.PlaylistUrl);
            if (!result.Success) return;
            Settings.Playlists.Add(new PlaylistEntry
            {
                Name = dialog.PlaylistName,
                M3uUrl = dialog.PlaylistUrl,
                LocalM3uPath = result.LocalM3uPath,
                LocalXmlPath = result.LocalXmlPath
            });
            GlobalState.SaveSettings();
            ListPlaylists(dialog.PlaylistName);
        }

        private async void UpdatePlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (ComboPlaylists.SelectedItem is not PlaylistEntry shown || FindMaster(shown) is not PlaylistEntry master) return;
            var dialog = new PlaylistDialog(master.Name) { Owner = this };
            if (dialog.ShowDialog() != true) return;

            // Entries are found again by name and URL after the download, as a reload may replace them.
            string shownName = shown.Name, masterName = master.Name, oldUrl = master.M3uUrl;
            var result = await DownloadPlaylist(masterName, dialog.PlaylistUrl);
            if (!result.Success) return;
            foreach (var entry in Settings.Playlists.Where(p => p.M3uUrl == oldUrl && (!p.IsMaster || p.Name == masterName)))
            {
                entry.M3uUrl = dialog.PlaylistUrl;
                if (entry.IsMaster)
                {
                    entry.LocalM3uPath = result.LocalM3uPath;
                    entry.LocalXmlPath = result.LocalXmlPath;
                }
                else
                {
                    // A filtered copy keeps the groups it had, taken from the new master playlist.
                    var groups = _service.HarvestGroups(File.ReadAllLines(entry.LocalM3uPath));
                    File.WriteAllText(entry.LocalM3uPath, _service.FilterM3uByGroups(File.ReadAllText(result.LocalM3uPath), groups));
                }
            }
            GlobalState.SaveSettings();
            ListPlaylists(shownName);
            if (ComboPlaylists.SelectedItem is PlaylistEntry reloaded) await LoadPlaylist(reloaded);
        }

        private void DeletePlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (ComboPlaylists.SelectedItem is not PlaylistEntry entry) return;
            var dialog = new DeleteConfirmationDialog(entry.Name) { Owner = this };
            if (dialog.ShowDialog() != true) return;

            if (dialog.DeleteFiles) _service.DeletePlaylistFiles(entry, Settings.Playlists);
            // A master takes its filtered copies with it.
            Settings.Playlists.RemoveAll(p => p == entry || (entry.IsMaster && !p.IsMaster && p.M3uUrl == entry.M3uUrl));
            GlobalState.SaveSettings();

            _shownPlaylist = null;
            _channels = new List<M3uItem>();
            _programmes = new List<XmlTvProgramme>();
            ShowChannels();
            ListPlaylists(null);
        }

        private void SaveCheckedAs_Click(object sender, RoutedEventArgs e)
        {
            if (ComboPlaylists.SelectedItem is not PlaylistEntry shown || FindMaster(shown) is not PlaylistEntry master) return;
            var dialog = new PlaylistDialog { Owner = this, Title = "Save Checked As" };
            dialog.txtUrl.Text = master.M3uUrl;
            if (dialog.ShowDialog() != true) return;

            string path = Path.Combine(Settings.PlaylistStorageFolder, dialog.PlaylistName + ".m3u");
            _service.SaveM3uFile(path, _channels.Where(c => c.IsVisible).ToList());
            Settings.Playlists.Add(new PlaylistEntry
            {
                Name = dialog.PlaylistName,
                IsMaster = false,
                LocalM3uPath = path,
                M3uUrl = master.M3uUrl,
                EpgUrl = master.EpgUrl,
                LocalXmlPath = master.LocalXmlPath,
                EpgShift = master.EpgShift
            });
            GlobalState.SaveSettings();
            ListPlaylists(dialog.PlaylistName);
        }

        // --- CHANNELS ---

        private void ShowChannels()
        {
            var ids = new HashSet<string>(_programmes.Select(p => p.ChannelId ?? ""), StringComparer.OrdinalIgnoreCase);
            TreeChannels.ItemsSource = _service.GetGroupedChannels(_channels, (StreamType)ComboType.SelectedItem,
                ids, TxtFilter.Text, ChkOnlyEpg.IsChecked == true);
        }

        private void ChannelView_Changed(object sender, RoutedEventArgs e)
        {
            ShowChannels();
        }

        private void ChkOnlyEpg_Click(object sender, RoutedEventArgs e)
        {
            Settings.ShowOnlyEpgChannels = ChkOnlyEpg.IsChecked == true;
            GlobalState.SaveSettings();
            ShowChannels();
        }

        private void TreeChannels_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selecting a channel shows its guide in place of a search.
            if (e.NewValue is M3uItem) _searchText = null;
            ShowGuide();
        }

        private void TreeChannels_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (TreeChannels.SelectedItem is M3uItem channel && !string.IsNullOrEmpty(channel.Url))
                Play(channel.Url, new RecentChannelData { Name = channel.Name, Url = channel.Url, TvgId = channel.TvgId, PlaylistName = _shownPlaylist, Type = channel.Type });
        }

        /// <summary>
        /// Lists the recent channels newest first, as the store keeps them.
        /// </summary>
        private void ShowRecent()
        {
            ListRecent.ItemsSource = Settings.RecentChannelsStore.ToList();
        }

        private void ListRecent_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ListRecent.SelectedItem is RecentChannelData recent && !string.IsNullOrEmpty(recent.Url)) Play(recent.Url, recent);
        }

        // --- GUIDE ---

        /// <summary>
        /// Shows the search, else the guide of the selected channel; with neither the list is empty.
        /// </summary>
        private void ShowGuide()
        {
            ListGuide.ItemsSource = _searchText != null
                ? _service.PerformEpgSearch(_programmes, _channels, _searchText, Settings)
                : TreeChannels.SelectedItem is M3uItem channel
                    ? _service.GetEpgForChannel(channel, _programmes, Settings.DefaultStartPadding, Settings.DefaultEndPadding, Settings)
                    : null;
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            _searchText = TxtSearch.Text;
            ShowGuide();
        }

        // --- RECORDING ---

        private void Schedule_Click(object sender, RoutedEventArgs e)
        {
            // GetEpgForChannel keys the tasks by title and start, so a programme is scheduled once.
            if (ListGuide.SelectedItem is not ProgramDisplayItem row || row.IsScheduled) return;
            var dialog = new ScheduleDialog(Settings, row.ChannelName ?? "", row.ProgramTitle ?? "") { Owner = this };
            if (dialog.ShowDialog() != true) return;

            var program = new ProgramItem
            {
                ChannelName = row.ChannelName,
                Title = row.ProgramTitle,
                StartTime = row.Start,
                EndTime = row.Stop,
                StartPaddingSeconds = dialog.StartPaddingSecs,
                EndPaddingSeconds = dialog.EndPaddingSecs,
                SelectedExtension = dialog.SelectedExtension,
                Url = row.ChannelUrl
            };
            Settings.ScheduledTasks.Add(_service.CreateScheduledTask(program, dialog.HideWindow, dialog._machineName, Settings));
            row.IsScheduled = true;
            GlobalState.SaveSettings();
        }

        private void RecordNow_Click(object sender, RoutedEventArgs e)
        {
            if (TreeChannels.SelectedItem is not M3uItem channel) return;
            var dialog = new InstantRecordDialog(Settings) { Owner = this };
            if (dialog.ShowDialog() != true) return;

            DateTime now = DateTime.Now;
            var program = new ProgramItem
            {
                ChannelName = channel.Name,
                Title = channel.Name,
                StartTime = now,
                EndTime = now.AddMinutes(Settings.DefaultRecLength),
                EndPaddingSeconds = Settings.DefaultEndPadding * 60,
                SelectedExtension = Settings.DefaultRecordingFormat,
                Url = channel.Url
            };
            Settings.ScheduledTasks.Add(_service.CreateScheduledTask(program, Settings.HideRecordingWindow, dialog._machineName, Settings));
            GlobalState.SaveSettings();
            StartRecordings();
        }

        /// <summary>
        /// Starts the due recordings of this machine; the guide is drawn again so its marks follow.
        /// </summary>
        private void StartRecordings()
        {
            var started = _service.StartDueTasks(Settings, DateTime.Now);
            if (started == null)
            {
                TxtStatus.Text = "A recording is due, but ffmpeg/ffmpeg.exe is missing beside the program";
            }
            else if (started.Count > 0)
            {
                GlobalState.SaveSettings();
                ShowGuide();
                TxtStatus.Text = "Recording: " + string.Join(", ", started.Select(t => t.Title));
            }
        }

        // --- WINDOWS ---

        private void Recordings_Click(object sender, RoutedEventArgs e)
        {
            var window = new RecordingsWindow(_service, Settings) { Owner = this };
            bool picked = window.ShowDialog() == true;
            // The window writes the view mode it was left in.
            GlobalState.SaveSettings();
            if (picked && window.SelectedFilePath != null) Play(window.SelectedFilePath);
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            if (new SettingsWindow(Settings) { Owner = this }.ShowDialog() == true) GlobalState.SaveSettings();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutDialog { Owner = this }.ShowDialog();
        }

        // --- PLAYER ---

        /// <summary>
        /// Plays a recording, or a channel with its recent entry, which goes first among the recent
        /// channels. The item played before keeps its position.
        /// </summary>
        private void Play(string source, RecentChannelData? recent = null)
        {
            KeepPosition();
            if (recent != null)
            {
                _playing = _service.AddRecentChannel(Settings.RecentChannelsStore, recent, Settings.RecentChannelsLimit);
                GlobalState.SaveSettings();
                ShowRecent();
            }
            _opened = false;
            Player.Source = new Uri(source);
            Player.Play();
            // A DeadStreamTimeout of 0 leaves the timeout off.
            _deadStreamTimer.Stop();
            _deadStreamTimer.Interval = TimeSpan.FromSeconds(Settings.DeadStreamTimeout);
            if (Settings.DeadStreamTimeout > 0) _deadStreamTimer.Start();
        }

        private void Player_MediaOpened(object sender, RoutedEventArgs e)
        {
            _deadStreamTimer.Stop();
            _opened = true;
            // A Movie or Series resumes where it was left; a live channel starts live.
            if (_playing != null && _playing.Type != StreamType.Live) Player.Position = TimeSpan.FromSeconds(_playing.LastPosition);
        }

        private void DeadStream_Tick(object? sender, EventArgs e)
        {
            _deadStreamTimer.Stop();
            _playing = null;
            Player.Stop();
            TxtStatus.Text = $"The stream did not open within {Settings.DeadStreamTimeout} seconds";
        }

        /// <summary>
        /// Keeps the position of an opened Movie or Series in its recent entry, found again by Url
        /// as a reload may have replaced it, and saves the settings.
        /// </summary>
        private void KeepPosition()
        {
            var entry = _opened && _playing != null ? Settings.RecentChannelsStore.FirstOrDefault(r => r.Url == _playing.Url) : null;
            if (entry != null && entry.Type != StreamType.Live)
            {
                entry.LastPosition = Player.Position.TotalSeconds;
                GlobalState.SaveSettings();
            }
            _playing = null;
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            KeepPosition();
            _deadStreamTimer.Stop();
            Player.Stop();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            Player.Position -= TimeSpan.FromSeconds(Settings.SeekBackSeconds);
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            Player.Position += TimeSpan.FromSeconds(Settings.SeekForwardSeconds);
        }
    }
}
