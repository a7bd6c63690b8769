/*
 * Display model for one guide row whose derived values are computed on each read. AdjustedStart
 * and AdjustedEnd widen StartTime and EndTime by the minute paddings in local time. IsLive
 * compares the clock with Start and Stop, and the two Visibility values follow IsScheduled and
 * IsRecording. The derived values have no setters, so the setters and helper methods raise
 * PropertyChanged for them by name.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CalvoRio
{
    public class ProgramDisplayItem : INotifyPropertyChanged
    {
        public DateTime Start { get; set; }
        public DateTime Stop { get; set; }
        public string? ProgramTitle { get; set; }
        public string? Description { get; set; }
        public string? ChannelName { get; set; }
        public string? ChannelId { get; set; }
        public string? ChannelUrl { get; set; }
        public string? TaskName { get; set; }

        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public int StartPaddingMinutes { get; set; }
        public int EndPaddingMinutes { get; set; }

        // Calculated helpers
        public DateTime AdjustedStart => StartTime.LocalDateTime.AddMinutes(-StartPaddingMinutes);
        /// <summary>
        /// For example, StartTime 20:00 local with StartPaddingMinutes 5 gives AdjustedStart 19:55,
        /// and EndTime 21:00 with EndPaddingMinutes 10 gives AdjustedEnd 21:10.
        /// </summary>
        public DateTime AdjustedEnd => EndTime.LocalDateTime.AddMinutes(EndPaddingMinutes);
        public string DisplayDate => Start.ToString("dddd - MMM d");
        /// <summary>
        /// Start-inclusive and stop-exclusive. It changes with time alone, so views see a new value
        /// only when UpdateLiveStatus is called.
        /// </summary>
        public bool IsLive => DateTime.Now >= Start && DateTime.Now < Stop;
        /// <summary>
        /// Recording wins: with both flags true, only the record icon shows.
        /// </summary>
        public Visibility ScheduledVisibility => (IsScheduled && !IsRecording) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility RecIconVisibility => IsRecording ? Visibility.Visible : Visibility.Collapsed;

        private bool _isScheduled;
        public bool IsScheduled
        {
            get => _isScheduled;
            set
            {
                if (_isScheduled == value) return;
                _isScheduled = value;
                OnPropertyChanged(nameof(IsScheduled));
                OnPropertyChanged(nameof(ScheduledVisibility)); // Auto-updates UI
                OnPropertyChanged(nameof(RecIconVisibility));
            }
        }

        private bool _isRecording;
        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                if (_isRecording == value) return;
                _isRecording = value;
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(ScheduledVisibility));
                OnPropertyChanged(nameof(RecIconVisibility));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public void UpdateLiveStatus() => OnPropertyChanged(nameof(IsLive));
        /// <summary>
        /// An empty property name tells bindings that every property on the object changed.
        /// </summary>
        public void RefreshUI() => OnPropertyChanged(string.Empty);
    }
}
