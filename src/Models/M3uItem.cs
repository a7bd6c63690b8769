/*
 * Describes one playlist entry and notifies bound views of changes. Type, PlaylistName,
 * IsRecording and IsPlaying raise PropertyChanged on every set, even when the value is unchanged.
 * IsVisible raises it only on a real change, and then it also fires the static
 * ItemVisibilityChanged. The remaining auto properties raise nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalvoRio.Models
{
    public enum StreamType { Live, Movie, Series }

    public class M3uItem : INotifyPropertyChanged
    {
        private bool _isVisible;
        private StreamType _type;
        private string? _playlistName;
        private bool _isRecording;
        private bool _isPlaying;

        /// <summary>
        /// Shared by all instances, so one handler hears visibility changes on any item, including
        /// those pushed down by ChannelGroup. The sender is the item that changed.
        /// </summary>
        public static event EventHandler? ItemVisibilityChanged;

        public string? Name { get; set; }
        public string? Url { get; set; }
        public string? Logo { get; set; }
        public string? Group { get; set; }
        public string? TvgId { get; set; }
        public string? RawAttributes { get; set; }
        public bool IsExpanded { get; set; }
        public double LastPosition { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged();
                // Raised after the field is stored, so a handler reading the sender's IsVisible
                // gets the new value.
                ItemVisibilityChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public StreamType Type
        {
            get => _type;
            set { _type = value; OnPropertyChanged(); }
        }

        public string? PlaylistName
        {
            get => _playlistName;
            set { _playlistName = value; OnPropertyChanged(); }
        }

        public bool IsRecording
        {
            get => _isRecording;
            set { _isRecording = value; OnPropertyChanged(); }
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set { _isPlaying = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
