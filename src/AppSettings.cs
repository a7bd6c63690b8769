using System.IO;
using System.Windows;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace CalvoRio
{
    /// <summary>
    /// Only DefaultRecLength raises PropertyChanged, for itself and RecLengthDisplay. Other
    /// properties changed in code need their bindings refreshed by hand.
    /// </summary>
    public class AppSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private double _defaultRecLength = 30;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // --- Online State ---
        public Dictionary<string, bool> AppRunning { get; set; } = new Dictionary<string, bool>();

        // --- Playing State ---
        public List<string> KnownMachines { get; set; } = new List<string>();
        public Dictionary<string, string> ActivatedMachines { get; set; } = new Dictionary<string, string>();

        // --- Player State ---
        public string? LastSelectedPlaylist { get; set; } // Name of the playlist
        public List<PlaylistEntry> Playlists { get; set; } = new List<PlaylistEntry>();

        // --- Recording State ---
        public int DefaultStartPadding { get; set; } // Minutes
        public int DefaultEndPadding { get; set; } = 60;      // Minutes
        public double DefaultRecLength
        {
            get => _defaultRecLength;
            set
            {
                // Changes under 0.01 minutes are ignored, so near-equal doubles raise no events.
                if (Math.Abs(_defaultRecLength - value) > 0.01)
                {
                    _defaultRecLength = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(RecLengthDisplay)); // Update human-readable text
                }
            }
        }

        public string GenerateFullFilePath(
            string channel,
            string program,
            DateTime start,
            DateTime end,
            string? extOverride = null) // Optional override for specific recording formats
        {
            // 1. Regex for [Token] - Keeps the [ ] prefix and suffix in the pattern
            string pattern = @"\[([^\]]+)\]";

            // Each [Token] is replaced whole, brackets included, and text outside brackets stays
            // as typed. With the default format, 20 Mar 2026 20:30:05 and "News" give "03-20-2026
            // - 08.30.05PM - News".
            string processedName = Regex.Replace(FileNameFormat, pattern, m =>
            {
                string token = m.Groups[1].Value;
                // Unknown tokens are passed to TryFormatDate as a custom DateTime format, so
                // [yyyy-MM-dd] gives 2026-03-20. "hh.mm.sstt" avoids colons. RandomHex takes the
                // first 4 hex digits of a new GUID.
                return token switch
                {
                    "ChannelName" => Sanitize(channel),

                    // Windows Template "ProgramName" with sanitization
                    "ProgramName" => Sanitize(program),

                    // Time Templates using .sstt to avoid colons
                    "StartTime" => start.ToString("hh.mm.sstt"), // e.g., 08.30PM
                    "EndTime" => end.ToString("hh.mm.sstt"),

                    // Date Templates
                    // Windows Template "ProgramDate" treated as MM-dd-yyyy
                    "ProgramDate" => start.ToString("MM-dd-yyyy"), // Example: 03-20-2026
                    "RandomHex" => Guid.NewGuid().ToString("N")[..4],

                    // Support for Custom Date Formats as a fallback
                    // This allows users to type [yyyy-MM-dd] if they want ISO style
                    " - " => " - ", // Allow spaces as they are valid in filenames
                    _ => TryFormatDate(token, start)
                };
            });

            // 2. Ensure Folder Exists
            EnsureDirectoryExists();

            // 3. Handle Extension
            string ext = extOverride ?? DefaultRecordingFormat;
            // This runs after EnsureDirectoryExists, which may replace RecordingFolder, so the
            // returned path uses the folder actually created. A bare "ts" becomes ".ts".
            if (!ext.StartsWith(".")) ext = "." + ext;

            // Combine: Folder + Processed Filename + Extension
            return Path.Combine(RecordingFolder, processedName + ext);
        }

        // --- Internal Helper Methods ---

        private void EnsureDirectoryExists()
        {
            // If the configured folder can't be checked or created, RecordingFolder is replaced
            // with Videos\TalbeVex Recordings for this and later calls. A failure creating that
            // folder propagates.
            try
            {
                if (!Directory.Exists(RecordingFolder))
                {
                    Directory.CreateDirectory(RecordingFolder);
                }
            }
            catch
            {
                // Fallback to the default "Videos/TalbeVex Recordings" if the
                // user-defined path is a drive that doesn't exist or is inaccessible.
                RecordingFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                    "TalbeVex Recordings");

                if (!Directory.Exists(RecordingFolder))
                {
                    Directory.CreateDirectory(RecordingFolder);
                }
            }
        }

        private string TryFormatDate(string format, DateTime refTime)
        {
            // A format string that DateTime rejects becomes the literal INVALID_DATE in the file
            // name.
            try { return refTime.ToString(format); }
            catch { return "INVALID_DATE"; }
        }

        private string Sanitize(string input)
        {
            // Null or whitespace names become "Unknown". Input made only of invalid characters,
            // spaces or dots still yields an empty string.
            if (string.IsNullOrWhiteSpace(input)) return "Unknown";
            char[] invalid = Path.GetInvalidFileNameChars();
            // Remove invalid characters and trim trailing dots (Windows requirement)
            return new string(input.Where(c => !invalid.Contains(c)).ToArray()).Trim().TrimEnd('.');
        }

        public string RecLengthDisplay
        {
            get
            {
                // Only the hours and minutes parts are shown, and seconds are dropped. 90 gives "1
                // hour, 30 minutes", 60 gives "1 hour", 0 gives "0 minutes".
                var ts = TimeSpan.FromMinutes(DefaultRecLength);

                // Start with hours and minutes
                string h = ts.TotalHours >= 1 ? $"{(int)ts.TotalHours} hour{((int)ts.TotalHours == 1 ? "" : "s")}" : "";
                string m = ts.Minutes != 0 ? $"{ts.Minutes} minute{(ts.Minutes == 1 ? "" : "s")}" : "";

                if (!string.IsNullOrEmpty(h) && !string.IsNullOrEmpty(m))
                    return $"{h}, {m}";

                return (h + m).Length > 0 ? (h + m) : "0 minutes";
            }
        }
        /// <summary>
        /// Kept with its leading dot. InstantRecordDialog resets any value other than .mp4, .ts or
        /// .mkv to .mp4.
        /// </summary>
        public string DefaultRecordingFormat { get; set; } = ".ts";
        public bool HideRecordingWindow { get; set; } = true;
        public List<ScheduledTask> ScheduledTasks { get; set; } = new List<ScheduledTask>();

        // --- .MAIN ---
        public WindowState WindowState { get; set; } = WindowState.Maximized;
        public double WindowWidth { get; set; } = 1280;
        public double WindowHeight { get; set; } = 720;
        public double WindowTop { get; set; }
        public double WindowLeft { get; set; }
        /// <summary>
        /// Dialogs apply their layout transform only when this is above 0.
        /// </summary>
        public double UiScale { get; set; } = 1.0;
        public int SeekForwardSeconds { get; set; } = 15;
        public int SeekBackSeconds { get; set; } = 10;
        public bool LibraryListView { get; set; } = true;

        // --- NETWORK SETTINGS ---
        public int NetworkBuffer { get; set; } = 3;
        public int DeadStreamTimeout { get; set; } = 10;  // Seconds

        // --- LIBRARY PATHS ---
        public string RecordingFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TalbeVex");
        public string FileNameFormat { get; set; } = "[ProgramDate] - [StartTime] - [ProgramName]";
        public string PlaylistStorageFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Playlists");

        // --- RECENT CHANNELS ---
        public List<RecentChannelData> RecentChannelsStore { get; set; } = new List<RecentChannelData>();
        public bool ShowOnlyEpgChannels { get; set; } = true;
        public int RecentChannelsLimit { get; set; } = 50;
    }
}
