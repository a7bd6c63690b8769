/*
 * Record of one scheduled recording: padded and original times, source URL, output name, FFmpeg
 * arguments, target machine, and run state such as HasFired and WasCanceled. HideWindow starts
 * true unless set. ProcessId and FfmpegStartTime are nullable and stay null until assigned.
 */
using System;

namespace CalvoRio
{
    public class ScheduledTask
    {
        public string? Title { get; set; }
        public string? ChannelName { get; set; }
        public DateTime StartWithPadding { get; set; }
        public DateTime EndWithPadding { get; set; }
        public string? Url { get; set; }
        public string? OutputFileName { get; set; }
        public string? FFmpegArgs { get; set; }
        public bool HasFired { get; set; }
        public bool HideWindow { get; set; } = true; // Default to true for safety

        // Track these specifically to identify the correct item to reschedule later
        public DateTime OriginalStart { get; set; }
        public DateTime OriginalEnd { get; set; }

        public string? MachineName { get; set; }

        public bool WasCanceled { get; set; }

        public int? ProcessId { get; set; }
        public DateTime? FfmpegStartTime { get; set; }
    }
}
