/*
 * Holds a named group of playlist channels for display. Only IsVisible raises PropertyChanged, and
 * only when the value actually changes. Setting it also pushes the same value onto every channel
 * in Channels, so one switch shows or hides the whole group. GroupName, Channels and IsExpanded
 * are plain properties that notify no one.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalvoRio.Models
{
    public class ChannelGroup : INotifyPropertyChanged
    {
        private bool _isVisible;

        public string? GroupName { get; set; }
        public List<M3uItem>? Channels { get; set; }
        public bool IsExpanded { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // An equal value skips both the event and the child update.
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged();
                    // Manually sync all child channels when group visibility changes
                    if (Channels != null)
                    {
                        foreach (var channel in Channels) channel.IsVisible = value;
                    }
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
