/*
 * Holds one programme to record, with offset start and end times, channel, URL, chosen extension
 * and paddings in seconds. AdjustedStart subtracts StartPaddingSeconds and AdjustedEnd adds
 * EndPaddingSeconds, so paddings of 300 and 120 turn 20:00–21:00 into 19:55–21:02.
 */
using System;

namespace CalvoRio
{
    public class ProgramItem
    {
        public string? ChannelName { get; set; }
        public string? Title { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public string? Description { get; set; }

        public string? ChannelId { get; set; }
        public string? Url { get; set; }
        public int StartPaddingSeconds { get; set; }
        public int EndPaddingSeconds { get; set; }

        public string? SelectedExtension { get; set; }

        public DateTimeOffset AdjustedStart => StartTime.AddSeconds(-StartPaddingSeconds);
        public DateTimeOffset AdjustedEnd => EndTime.AddSeconds(EndPaddingSeconds);
    }
}
