/*
 * Serves a WPF playlist player. It downloads an M3U playlist and its XMLTV guide with live
 * progress; parses, filters, groups and saves M3U entries; searches and time-shifts guide
 * programmes; builds and starts ffmpeg recording tasks; and lists finished recordings with
 * thumbnails. The four controls given to the constructor are the only shared state: download code
 * shows them while streaming and ResetUI hides them again, both through the dispatcher so they can
 * be called from background threads. Data flows from DownloadPlaylistSet to ParseM3U and
 * ParseAndShiftEpg, whose lists feed GetGroupedChannels, PerformEpgSearch and GetEpgForChannel.
 * Scheduling runs through CreateScheduledTask, which stores ready ffmpeg arguments on a task, and
 * then StartDueTasks, which runs them once their padded window opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CalvoRio.Models;
using XmlTvSharp;

namespace CalvoRio
{
    /// <summary>
    /// Keeps no data lists of its own; callers pass in the playlist, guide, settings and stores
    /// that each method reads or changes.
    /// </summary>
    public class PlaylistService
    {
        /// <summary>
        /// Shows percent 0 to 100 during a download and is left unchanged when the server sends no
        /// Content-Length.
        /// </summary>
        private readonly ProgressBar _progressBar;
        private readonly TextBlock _statusLabel;
        private readonly Button _cancelButton;
        /// <summary>
        /// Shows the average MB/s since the response body started streaming, with one decimal.
        /// </summary>
        private readonly TextBlock _speedLabel;

        /// <summary>
        /// Lists .mp4, .ts and .mkv files in folder as recording items, making a jpg thumbnail with
        /// ffmpeg for any video that has none yet.
        /// </summary>
        public List<RecordingsWindow.RecordItem> GetRecordings(string folder)
        {
            // Creating the folder first means a first run returns an empty list instead of
            // throwing from EnumerateFiles.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            string[] exts = { ".mp4", ".ts", ".mkv" };
            // The extension is lowercased before comparing, so clip.MP4 counts; other files,
            // including the jpg thumbnails in the same folder, are skipped.
            var files = Directory.EnumerateFiles(folder, "*.*")
                                 .Where(f => exts.Contains(Path.GetExtension(f).ToLower())).ToList();

            var records = new List<RecordingsWindow.RecordItem>();

            foreach (var file in files)
            {
                // The thumbnail sits next to the video under the same name, so one made on an
                // earlier call is reused and ffmpeg runs only for new recordings.
                string thumbPath = Path.ChangeExtension(file, ".jpg");
                if (!File.Exists(thumbPath)) GenerateThumbnail(file, thumbPath);

                // Size uses integer division and truncates to whole MB: 5,000,000 bytes gives 4
                // MB, and anything under 1,048,576 bytes shows 0 MB. Thumbnail is null when no jpg
                // could be made.
                records.Add(new RecordingsWindow.RecordItem
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    FullPath = file,
                    FileSize = $"{new FileInfo(file).Length / 1024 / 1024} MB",
                    Thumbnail = LoadImageSafely(thumbPath)
                });
            }
            return records;
        }
        

        /// <summary>
        /// Returns null instead of throwing when the file is missing or cannot be decoded as an
        /// image.
        /// </summary>
        private BitmapImage LoadImageSafely(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                // OnLoad decodes the whole file during EndInit, so the jpg is not kept open and
                // can be replaced or deleted afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap usable from threads other than the one that built it,
                // such as the UI thread that binds to RecordItem.
                bitmap.Freeze();
                return bitmap;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes one frame of the video as a JPEG at output. A missing ffmpeg or any exception
        /// ends quietly, and the caller then gets a null thumbnail.
        /// </summary>
        private void GenerateThumbnail(string video, string output)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string ffmpeg = Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe");

                string outDir = Path.GetDirectoryName(output);
                if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

                // CHECK IF FFMPEG EXISTS FIRST
                if (!File.Exists(ffmpeg))
                {                    
                    return;
                }

                // Seeks 15 seconds in before decoding, takes a single frame without audio and
                // writes it as MJPEG at quality 2; -y overwrites any existing output file.
                string args = $"-y -ss 00:00:15 -i \"{video}\" -vframes 1 -an -f mjpeg -q:v 2 \"{output}\"";

                var psi = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = baseDir
                };

                using (var p = Process.Start(psi))
                {
                    // Kill ffmpeg if it takes longer than 10s.
                    if (p != null)
                    {
                        // Blocks the calling thread for up to 10,000 ms per video, so the first
                        // listing of N new recordings can take up to N times 10 seconds.
                        if (!p.WaitForExit(10000))
                        {
                            p.Kill();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only stores the controls; every later change to them goes through UpdateUI.
        /// </summary>
        public PlaylistService(ProgressBar progressBar, TextBlock statusLabel, Button cancelButton, TextBlock speedLabel)
        {
            _progressBar = progressBar;
            _statusLabel = statusLabel;
            _cancelButton = cancelButton;
            _speedLabel = speedLabel;
        }

        /// <summary>
        /// Collects distinct group names from raw lines. Only the first group-title on a line
        /// counts, comparison is case-sensitive so News and news stay separate, and an empty title
        /// adds the empty string.
        /// </summary>
        public HashSet<string> HarvestGroups(string[] lines)
        {
            var groups = new HashSet<string>();
            foreach (var line in lines)
            {
                // The plain Contains test skips the regex for lines that cannot match.
                if (line.Contains("group-title=\""))
                {
                    var match = Regex.Match(line, "group-title=\"(.*?)\"");
                    if (match.Success) groups.Add(match.Groups[1].Value);
                }
            }
            return groups;
        }


        /// <summary>
        /// Hides and zeroes the controls that DownloadWithProgress makes visible.
        /// DownloadWithProgress never hides them itself, so this is the step that clears them.
        /// </summary>
        public void ResetUI()
        {
            UpdateUI(() => {
                _progressBar.Visibility = Visibility.Collapsed;
                _cancelButton.Visibility = Visibility.Collapsed;
                _speedLabel.Visibility = Visibility.Collapsed;
                _progressBar.Value = 0;
                _speedLabel.Text = "0.0 MB/s";
            });
        }


        /// <summary>
        /// Streams url into destinationPath. Returns true once the whole body is written and false
        /// on a non-success status or any exception, including cancellation through token. The file
        /// is created or truncated before the first read, so a failed download can leave a partial
        /// file.
        /// </summary>
        public async Task<bool> DownloadWithProgress(HttpClient client, string url, string destinationPath, CancellationToken token)
        {
            var sw = new Stopwatch();
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is copied
                // in 8 KB chunks instead of being buffered whole in memory.
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show($"Download Shark-Bite: Server returned {response.StatusCode} for {url}");
                        return false;
                    }

                    // -1 marks a missing Content-Length; in that case only the speed is reported
                    // and the bar keeps its value.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1L;
                    UpdateUI(() => {
                        _progressBar.Visibility = Visibility.Visible;
                        _speedLabel.Visibility = Visibility.Visible;
                        _cancelButton.Visibility = Visibility.Visible;
                    });

                    sw.Start();
                    using (var contentStream = await response.Content.ReadAsStreamAsync(token))
                    using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        byte[] buffer = new byte[8192];
                        long totalRead = 0;
                        int read;

                        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read, token);
                            totalRead += read;

                            // The stopwatch is never reset, so after the first 500 ms every chunk
                            // posts an update and mbPerSec is the average since streaming began.
                            // For example, 30 MB read in 12 s gives 2.5 MB/s, and 30 of 120 MB
                            // gives 25 percent.
                            if (sw.ElapsedMilliseconds > 500)
                            {
                                double mbPerSec = (totalRead / 1024.0 / 1024.0) / sw.Elapsed.TotalSeconds;
                                double percentage = totalBytes != -1 ? ((double)totalRead / totalBytes * 100.0) : 0;
                                // UpdateUI waits for the dispatcher, so each update pauses the
                                // copy loop until the UI thread has run it.
                                UpdateUI(() => {
                                    if (totalBytes != -1) _progressBar.Value = percentage;
                                    _speedLabel.Text = $"{mbPerSec:F1} MB/s";
                                });
                            }
                        }
                        await fileStream.FlushAsync(token);
                        fileStream.Close();
                    }
                }
                return true;
            }
            catch { return false; }
            finally { sw.Stop(); }
        }

        /// <summary>
        /// Rebuilds a playlist that keeps only entries whose group is in allowedGroups, each as its
        /// #EXTINF line plus the line right after it. Entries without group-title count as
        /// Uncategorized. Every other line is dropped, and a fresh #EXTM3U header is written.
        /// </summary>
        public string FilterM3uByGroups(string rawM3u, HashSet<string> allowedGroups)
        {
            // Splitting on all three line endings parses files from any platform the same way.
            // StringSplitOptions.None keeps blank lines, so i + 1 is still the physical next line.
            string[] lines = rawM3u.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            StringBuilder filtered = new StringBuilder();
            filtered.AppendLine("#EXTM3U");

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("#EXTINF:"))
                {
                    var match = Regex.Match(lines[i], "group-title=\"(.*?)\"");
                    // Matching is case-sensitive and exact: group-title="Sports" passes only if
                    // allowedGroups holds Sports.
                    string currentGroup = match.Success ? match.Groups[1].Value : "Uncategorized";

                    if (allowedGroups.Contains(currentGroup))
                    {
                        filtered.AppendLine(lines[i]);
                        // On the last line there is no next line, so the #EXTINF line is kept
                        // alone.
                        if (i + 1 < lines.Length) filtered.AppendLine(lines[i + 1]);
                    }
                }
            }
            return filtered.ToString();
        }

        // Helper to update UI from background thread
        private void UpdateUI(Action action)
        {
            // Invoke runs action on the UI thread and returns only after it has finished; called
            // from the UI thread, it runs at once. A running WPF Application is required, since
            // Application.Current supplies the dispatcher.
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Writes items as an extended M3U and overwrites the whole file. Each item becomes an
        /// #EXTINF line with duration -1, its attributes and its name, followed by its URL.
        /// </summary>
        public void SaveM3uFile(string filePath, List<M3uItem> items)
        {
            var sb = new StringBuilder();
            sb.AppendLine("#EXTM3U");

            foreach (var item in items)
            {
                // 1. Get the existing raw attributes
                string attrs = item.RawAttributes ?? "";

                // 2. Ensure group-title exists
                // If the raw data doesn't have it, we add it now.
                if (!attrs.Contains("group-title=") && !string.IsNullOrEmpty(item.Group))
                {
                    // Example: RawAttributes tvg-id="a" with Group News gives tvg-id="a"
                    // group-title="News"; with no raw attributes, Trim removes the leading space.
                    // Raw attributes that already hold a group-title keep it even when Group
                    // differs.
                    attrs = (attrs + " group-title=\"" + item.Group + "\"").Trim();
                }

                // Matches the layout ParseM3U reads back: attributes between the duration and the
                // comma, name after it.
                sb.AppendLine($"#EXTINF:-1 {attrs},{item.Name}");
                sb.AppendLine(item.Url);
            }
            File.WriteAllText(filePath, sb.ToString());
        }

        // Parses the XML file off the UI thread
        public async Task<List<XmlTvProgramme>> ParseAndShiftEpg(string xmlPath, int hourShift)
        {
            // ReadWrite sharing lets the guide be opened even while another handle has it open for
            // writing.
            using (var fs = new FileStream(xmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var settings = new XmlTvReaderSettings();
                var xmltv = await XmlTvReader.ReadAllAsync(fs, settings);
                // Materialized once so the shift below changes the same objects that are returned.
                var allProgrammes = xmltv.Programmes.ToList();

                foreach (var p in allProgrammes)
                {
                    // Each time is converted to local clock time and then moved by hourShift
                    // hours. With hourShift 2, a programme at 20:00 local becomes 22:00; a
                    // negative shift moves it earlier. PerformEpgSearch and GetEpgForChannel read
                    // these shifted values.
                    p.Start = p.Start.ToLocalTime().DateTime.AddHours(hourShift);
                    p.Stop = p.Stop.ToLocalTime().DateTime.AddHours(hourShift);
                }
                return allProgrammes;
            }
        }

        // Parses the M3U file
        public List<M3uItem> ParseM3U(string filePath)
        {
            // A missing file gives an empty list rather than an exception.
            var items = new List<M3uItem>();
            if (!File.Exists(filePath)) return items;
            var lines = File.ReadAllLines(filePath, Encoding.Default);
            // Only #EXTINF lines start an item, and the line after each is taken as its URL; all
            // other lines are skipped.
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("#EXTINF"))
                {
                    string line = lines[i];
                    var item = new M3uItem
                    {
                        TvgId = ExtractAttribute(line, "tvg-id"),
                        Logo = ExtractAttribute(line, "tvg-logo"),
                        Group = ExtractAttribute(line, "group-title")
                    };
                    // The last comma ends the attribute list, so a comma inside an earlier quoted
                    // value stays in RawAttributes. Without any comma, RawAttributes and Name stay
                    // unset.
                    int commaIndex = line.LastIndexOf(',');
                    if (commaIndex != -1)
                    {
                        // Attributes run from the end of the duration (the first space or comma) up
                        // to the last comma, and Name is the text after that comma. For example,
                        // #EXTINF:-1 tvg-id="a" group-title="News",BBC One gives RawAttributes
                        // tvg-id="a" group-title="News" and Name "BBC One".
                        item.RawAttributes = line.Substring(line.IndexOfAny(new[] { ' ', ',' }), commaIndex - line.IndexOfAny(new[] { ' ', ',' })).Trim();
                        item.Name = line.Substring(commaIndex + 1).Trim();
                    }

                    // Refine extracted attributes
                    item.TvgId = ExtractAttribute(line, "tvg-id");
                    item.Logo = ExtractAttribute(line, "tvg-logo");
                    // An empty or missing group-title becomes General, the same fallback
                    // GetGroupedChannels uses for a null Group.
                    item.Group = ExtractAttribute(line, "group-title") is { Length: > 0 } group ? group : "General";

                    // Look ahead for URL and Type
                    if (i + 1 < lines.Length)
                    {
                        string url = lines[i + 1].Trim();
                        item.Url = url;

                        // Type comes from the URL alone, ignoring case: a /movie/ segment means
                        // Movie, /series/ means Series and anything else is Live. Without a
                        // following line, Url stays unset and Type keeps its default.
                        if (url.Contains("/movie/", StringComparison.OrdinalIgnoreCase))
                        {
                            item.Type = StreamType.Movie;
                        }
                        else if (url.Contains("/series/", StringComparison.OrdinalIgnoreCase))
                        {
                            item.Type = StreamType.Series;
                        }
                        else
                        {
                            item.Type = StreamType.Live;
                        }
                    }

                    items.Add(item);
                }
            }
            return items;
        }     

        /// <summary>
        /// Returns the text between the quotes after attr=, from the first match, or an empty
        /// string when there is none.
        /// </summary>
        private static string ExtractAttribute(string line, string attr)
        {
            var match = Regex.Match(line, $@"{attr}=""([^""]*)""", RegexOptions.Compiled);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Builds the channel tree for one stream type. Items are kept by type; by a
        /// case-insensitive name search when filterText is not blank; and, for Live with
        /// onlyWithEpg set, by having a trimmed TvgId found in epgIds.
        /// </summary>
        public List<ChannelGroup> GetGroupedChannels(List<M3uItem> cache, StreamType selectedType,
                                                    HashSet<string> epgIds, string filterText, bool onlyWithEpg)
        {
            // A null cache gives an empty list. epgIds is read only when the type is Live and
            // onlyWithEpg is set.
            if (cache == null) return new List<ChannelGroup>();

            // Pre-calculate if we are searching ONCE (not for every channel)
            bool isSearching = !string.IsNullOrWhiteSpace(filterText);

            // Survivors are grouped by Group, with null becoming General. Channels are sorted by
            // name inside each group, and groups by name. IsExpanded opens every group while
            // searching, and IsVisible is true only when all of a group's channels are visible.
            return cache
                // 1. Initial Filter: Type and EPG
                .Where(i => i.Type == selectedType)
                .Where(i => string.IsNullOrWhiteSpace(filterText) || i.Name.Contains(filterText, StringComparison.OrdinalIgnoreCase))
                .Where(i => !(selectedType == StreamType.Live && onlyWithEpg) ||
                            (!string.IsNullOrEmpty(i.TvgId) && epgIds.Contains(i.TvgId.Trim())))
                // Materialize and finish filtering before we start logic
                .ToList()
                .GroupBy(i => i.Group ?? "General")
                .Select(g => new ChannelGroup
                {
                    GroupName = g.Key,
                    // Sort the channels inside the group once
                    Channels = g.OrderBy(c => c.Name).ToList(),
                    // If searching, IsExpanded = true
                    IsExpanded = isSearching,
                    // Visibility logic
                    IsVisible = g.Any() && g.All(c => c.IsVisible)
                })
                .OrderBy(g => g.GroupName)
                .ToList();
        }

        /// <summary>
        /// Downloads the playlist and then its guide into storageDir as name.m3u and name.xml, one
        /// after the other through one HttpClient. Both paths are returned only when both downloads
        /// succeed; otherwise Success is false and both paths are empty strings.
        /// </summary>
        public async Task<(bool Success, string LocalM3uPath, string LocalXmlPath)> DownloadPlaylistSet(
            string name, string m3uUrl, string storageDir, CancellationToken token)
        {


            // 1. Ensure local directory exists
            if (!Directory.Exists(storageDir)) Directory.CreateDirectory(storageDir);

            // 2. Define local paths
            string m3uPath = Path.Combine(storageDir, $"{name}.m3u");
            string xmlPath = Path.Combine(storageDir, $"{name}.xml");
            // The guide URL is the playlist URL with get.php replaced by xmltv.php and the query
            // kept, so .../get.php?q=1 becomes .../xmltv.php?q=1. A URL without get.php is used
            // unchanged for both downloads.
            string epgUrl = m3uUrl.Replace("get.php", "xmltv.php");

            // 3. Setup the Service's internal HttpClient
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                // Both use the service's built-in Progress Bar and Cancel Button
                bool m3uSuccess = await DownloadWithProgress(client, m3uUrl, m3uPath, token);
                // If the playlist fails, the guide is not attempted, and a partial name.m3u may
                // remain on disk.
                if (!m3uSuccess) return (false, "", "");

                bool epgSuccess = await DownloadWithProgress(client, epgUrl, xmlPath, token);
                if (!epgSuccess) return (false, "", "");

                return (true, m3uPath, xmlPath);
            }
        }

        /// <summary>
        /// Finds programmes that have not ended whose title or description contains query, ignoring
        /// case. Only channels whose TvgId appears in the playlist are searched, and results are
        /// sorted by start. Each result is marked scheduled or recording against
        /// settings.ScheduledTasks.
        /// </summary>
        public List<ProgramDisplayItem> PerformEpgSearch(
    List<XmlTvProgramme> allProgrammes,
    List<M3uItem> allChannels,
    string query,
    AppSettings settings)
        {
            // An empty query returns nothing rather than every programme.
            if (string.IsNullOrEmpty(query)) return new List<ProgramDisplayItem>();

            // Pre-calculate sets for high-speed lookup
            var scheduledKeys = new HashSet<(string, DateTime)>(settings.ScheduledTasks.Select(t => (t.Title, t.OriginalStart)));
            // Each TvgId maps to the name of the first channel with that id. Keys compare ignoring
            // case, so ids that differ only in case share one entry.
            var channelMap = allChannels.Where(c => !string.IsNullOrEmpty(c.TvgId))
                                        .GroupBy(c => c.TvgId)
                                        .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

            DateTime localNow = DateTime.Now;

            return allProgrammes
                .Where(p => !string.IsNullOrEmpty(p.ChannelId) && channelMap.ContainsKey(p.ChannelId))
                .Where(p => p.Stop.LocalDateTime >= localNow)
                .Where(p => (p.Titles?.Values.Any(v => v.Contains(query, StringComparison.OrdinalIgnoreCase)) ?? false) || (p.Descriptions?.Values.Any(v => v.Contains(query, StringComparison.OrdinalIgnoreCase)) ?? false))
                .OrderBy(p => p.Start)
                .Select(p => {
                    var channel = allChannels.FirstOrDefault(c => string.Equals(c.TvgId, p.ChannelId, StringComparison.OrdinalIgnoreCase));
                    // Only the first title is used for display and task matching, even when query
                    // matched a different title or the description.
                    string title = p.Titles?.Values.FirstOrDefault() ?? "No Title";
                    DateTime startLocal = p.Start.LocalDateTime;
                    DateTime stopLocal = p.Stop.LocalDateTime;

                    // Matches on exact title and local start against OriginalStart, which
                    // CreateScheduledTask stores in local time, so a task for 20:00 matches a
                    // programme starting at 20:00 local.
                    bool isSched = scheduledKeys.Contains((title, startLocal));
                    bool isRec = false;

                    if (isSched)
                    {
                        var task = settings.ScheduledTasks.FirstOrDefault(t => t.Title == title && t.OriginalStart == startLocal);
                        // A fired task counts as recording only while now lies inside the unpadded
                        // programme window.
                        isRec = task != null && task.HasFired && (localNow >= startLocal && localNow < stopLocal);
                    }

                    return new ProgramDisplayItem
                    {
                        Start = startLocal,
                        Stop = stopLocal,
                        ProgramTitle = title,
                        Description = p.Descriptions?.Values.FirstOrDefault() ?? "",
                        ChannelId = p.ChannelId,
                        ChannelName = channelMap.TryGetValue(p.ChannelId, out var cn) ? cn : "Unknown",
                        ChannelUrl = channel?.Url ?? "",
                        IsScheduled = isSched,
                        IsRecording = isRec
                    };
                }).ToList();
        }
        /// <summary>
        /// Removes the files of one playlist entry. A master deletes its own M3U and XML plus the
        /// M3U of every non-master entry with the same M3uUrl. A non-master deletes its M3U, and
        /// its XML only when no entry with another name uses the same XML path, compared ignoring
        /// case. Any exception ends the method quietly and leaves the remaining files.
        /// </summary>
        public void DeletePlaylistFiles(PlaylistEntry target, List<PlaylistEntry> allPlaylists)
        {
            try
            {
                if (target.IsMaster)
                {
                    // Master Delete: Delete Master + Slaves
                    if (File.Exists(target.LocalM3uPath)) File.Delete(target.LocalM3uPath);
                    if (File.Exists(target.LocalXmlPath)) File.Delete(target.LocalXmlPath);

                    // Followers are matched by exact M3uUrl, and only their M3U files are removed
                    // here.
                    foreach (var slave in allPlaylists.Where(p => !p.IsMaster && p.M3uUrl == target.M3uUrl).ToList())
                    {
                        // Use the slave's absolute path for deletion
                        if (File.Exists(slave.LocalM3uPath)) File.Delete(slave.LocalM3uPath);
                    }
                }
                else
                {
                    // Slave Delete logic
                    if (File.Exists(target.LocalM3uPath)) File.Delete(target.LocalM3uPath);

                    // Only delete EPG if no other playlist (including the Master) uses that XML path
                    bool isShared = allPlaylists.Any(p => p.Name != target.Name &&
                        p.LocalXmlPath.Equals(target.LocalXmlPath, StringComparison.OrdinalIgnoreCase));

                    if (!isShared && File.Exists(target.LocalXmlPath))
                        File.Delete(target.LocalXmlPath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lists the channel's programmes that have not ended, sorted by start, and marks each as
        /// scheduled or recording from this channel's tasks.
        /// </summary>
        public List<ProgramDisplayItem> GetEpgForChannel(M3uItem channel, List<XmlTvProgramme> allProgrammes, int startPadding, int endPadding, AppSettings settings)
        {
            // Use Trim() and check for match
            string targetId = channel.TvgId?.Trim() ?? "NO_ID";
            // now is read once so every programme is judged against the same moment. Tasks are
            // picked by ChannelName and keyed by title and original local start; ToDictionary
            // throws if two of them share both.
            DateTime now = DateTime.Now;

            // Dictionary of "Title + StartTime" to instantly find if a program is scheduled
            var channelTasks = settings.ScheduledTasks
                .Where(t => t.ChannelName == channel.Name)
                .ToDictionary(t => (t.Title, t.OriginalStart));

            return allProgrammes
                .Where(p => p != null && targetId != "NO_ID" &&
                            (p.ChannelId?.Trim().Equals(targetId, StringComparison.OrdinalIgnoreCase) ?? false) &&
                             p.Stop.LocalDateTime >= now)
                .OrderBy(p => p.Start)
                .Select(p => {
                    string title = p.Titles?.Values?.FirstOrDefault() ?? "No Title";
                    DateTime startLocal = p.Start.LocalDateTime;
                    DateTime stopLocal = p.Stop.LocalDateTime;

                    bool isSched = channelTasks.ContainsKey((title, startLocal));
                    var task = isSched ? channelTasks[(title, startLocal)] : null;
                    // For a programme from 20:00 to 21:00 with a fired task, 20:30 counts as
                    // recording and 21:00 does not.
                    bool isRec = isSched && task.HasFired && (now >= startLocal && now < stopLocal);

                    return new ProgramDisplayItem
                    {
                        Start = startLocal,
                        Stop = stopLocal,
                        ProgramTitle = title,
                        Description = p.Descriptions?.Values?.FirstOrDefault() ?? "No description available.",
                        ChannelId = p.ChannelId,
                        ChannelName = channel.Name,
                        ChannelUrl = channel.Url,
                        IsScheduled = isSched,
                        IsRecording = isRec
                    };
                }).ToList();
        }

        /// <summary>
        /// Makes the task that records a programme from its padded start to its padded end. The
        /// original times are kept in local time, as PerformEpgSearch and GetEpgForChannel compare
        /// them, and name the file.
        /// </summary>
        public ScheduledTask CreateScheduledTask(ProgramItem program, bool hideWindow, string machineName, AppSettings settings)
        {
            // The padded start and end set the recording length, while the file name is built from
            // the unpadded times.
            DateTime start = program.AdjustedStart.LocalDateTime;
            DateTime end = program.AdjustedEnd.LocalDateTime;
            string output = settings.GenerateFullFilePath(program.ChannelName ?? "", program.Title ?? "",
                program.StartTime.LocalDateTime, program.EndTime.LocalDateTime, program.SelectedExtension);

            // -t is the padded length in whole seconds, so padding from 19:55 to 21:10 gives 4500.
            // -c copy saves the stream without re-encoding, and -y overwrites a file with the same
            // name.
            return new ScheduledTask
            {
                Title = program.Title,
                ChannelName = program.ChannelName,
                Url = program.Url,
                StartWithPadding = start,
                EndWithPadding = end,
                OriginalStart = program.StartTime.LocalDateTime,
                OriginalEnd = program.EndTime.LocalDateTime,
                OutputFileName = output,
                FFmpegArgs = $"-y -i \"{program.Url}\" -t {(int)(end - start).TotalSeconds} -c copy \"{output}\"",
                HideWindow = hideWindow,
                MachineName = machineName
            };
        }

        /// <summary>
        /// Starts ffmpeg for each task of this machine that is due at now and has neither fired nor
        /// been canceled, and returns those tasks. When some are due but ffmpeg/ffmpeg.exe is
        /// missing, none starts and null is returned.
        /// </summary>
        public List<ScheduledTask>? StartDueTasks(AppSettings settings, DateTime now)
        {
            // A task is due only if it belongs to this machine, has not fired or been canceled,
            // and its padded window holds now. A task whose window has already passed is never
            // started.
            string ffmpeg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg", "ffmpeg.exe");
            var due = settings.ScheduledTasks
                .Where(t => t.MachineName == GlobalState.LocalMachineName && !t.HasFired && !t.WasCanceled &&
                            t.StartWithPadding <= now && now < t.EndWithPadding)
                .ToList();
            // The ffmpeg check runs only when something is due, so an empty due list is returned
            // even when ffmpeg is absent.
            if (due.Count > 0 && !File.Exists(ffmpeg)) return null;

            foreach (var task in due)
            {
                // Disposing the Process object only releases its handle; ffmpeg keeps recording
                // after the using block.
                using (var process = Process.Start(new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    Arguments = task.FFmpegArgs,
                    CreateNoWindow = task.HideWindow,
                    UseShellExecute = false
                }))
                {
                    // HasFired is set even when Process.Start returns null, in which case
                    // ProcessId stays null. Either way the filter above will not pick the task
                    // again.
                    task.HasFired = true;
                    task.ProcessId = process?.Id;
                    task.FfmpegStartTime = now;
                }
            }
            return due;
        }

        /// <summary>
        /// Puts a played channel first among the recent ones, in place of an older entry with the
        /// same Url, whose LastPosition it keeps, and cuts the store to the limit. Returns the
        /// entry now first.
        /// </summary>
        public RecentChannelData AddRecentChannel(List<RecentChannelData> store, RecentChannelData played, int limit)
        {
            // Urls compare exactly. With no older entry, LastPosition stays as given.
            var older = store.FirstOrDefault(r => r.Url == played.Url);
            if (older != null)
            {
                played.LastPosition = older.LastPosition;
                store.Remove(older);
            }
            store.Insert(0, played);
            // With limit 10 and 11 entries, the last entry is removed. A limit of 0 empties the
            // store, including played, which is still returned.
            if (store.Count > limit) store.RemoveRange(limit, store.Count - limit);
            return played;
        }

        /// <summary>
        /// Keeps ASCII letters, digits, underscore, hyphen and space, so Match: A vs B! becomes
        /// Match A vs B and Café becomes Caf. Null or blank input gives an empty string.
        /// </summary>
        public string MakeTaskNameSafe(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            // This keeps only letters, numbers, underscores, hyphens, and spaces
            return Regex.Replace(input, @"[^a-zA-Z0-9_\- ]", "");
        }
    }
}
