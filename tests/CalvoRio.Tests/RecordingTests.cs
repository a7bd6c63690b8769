/*
 * Exercises StartDueTasks, which picks the scheduled tasks this machine should start at a given
 * time and launches ffmpeg for them. A shell script named ffmpeg.exe under the test's base
 * directory records the arguments it receives. Of six tasks, only the one for the local machine
 * that is inside its padded window, not fired and not canceled gets started. That task is then
 * marked with a process ID and the start time. A second call starts nothing, and without the
 * executable the call returns null.
 */
using CalvoRio;
using Xunit;

namespace CalvoRio.Tests;

public class RecordingTests
{
    private readonly PlaylistService _service = new PlaylistService(null!, null!, null!, null!);

    /// <summary>
    /// Start and end are minute offsets from now: (-1, 60) is open now, (5, 60) opens in five
    /// minutes and (-60, -1) closed a minute ago. The output name is both the title and the quoted
    /// last ffmpeg argument.
    /// </summary>
    private static ScheduledTask NewTask(string? machine, double startMinutes, double endMinutes, string output)
        => new ScheduledTask
        {
            Title = output,
            MachineName = machine,
            StartWithPadding = DateTime.Now.AddMinutes(startMinutes),
            EndWithPadding = DateTime.Now.AddMinutes(endMinutes),
            FFmpegArgs = $"-y -i \"http://host/live/1.ts\" -t 60 -c copy \"{output}\""
        };

    [Fact]
    public void StartDueTasks_StartsFfmpegOnceForTheDueTasksOfThisMachine()
    {
        // A stand-in ffmpeg.exe that writes its arguments, one a line, beside itself.
        string folder = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        string ffmpeg = Path.Combine(folder, "ffmpeg.exe");
        Directory.CreateDirectory(folder);
        // The script prints each argument on its own line into a file named after itself plus
        // .args.
        File.WriteAllText(ffmpeg, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
        // File.SetUnixFileMode throws on Windows, so this test runs only on Unix-like systems.
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var due = NewTask(GlobalState.LocalMachineName, -1, 60, "due recording.ts");
            var fired = NewTask(GlobalState.LocalMachineName, -1, 60, "fired.ts");
            fired.HasFired = true;
            var canceled = NewTask(GlobalState.LocalMachineName, -1, 60, "canceled.ts");
            canceled.WasCanceled = true;
            var settings = new AppSettings();
            settings.ScheduledTasks.AddRange([
                due, fired, canceled,
                NewTask("OTHER-MACHINE", -1, 60, "other.ts"),
                NewTask(GlobalState.LocalMachineName, 5, 60, "future.ts"),
                NewTask(GlobalState.LocalMachineName, -60, -1, "past.ts")
            ]);
            // One captured time is passed in so that FfmpegStartTime can be compared for exact
            // equality.
            DateTime now = DateTime.Now;

            Assert.Same(due, Assert.Single(_service.StartDueTasks(settings, now)!));
            Assert.True(due.HasFired);
            Assert.NotNull(due.ProcessId);
            Assert.Equal(now, due.FfmpegStartTime);
            // The due task now has HasFired set, so the same call again finds nothing to start.
            Assert.Empty(_service.StartDueTasks(settings, now)!);

            string[] Args() => File.Exists(ffmpeg + ".args") ? File.ReadAllLines(ffmpeg + ".args") : [];
            // ffmpeg runs as a separate process, so this polls up to 100 times at 50 ms each,
            // about five seconds, until all eight lines appear.
            for (int i = 0; i < 100 && Args().Length < 8; i++) Thread.Sleep(50);
            // The quoted output name, which contains a space, arrives as one argument.
            Assert.Equal(["-y", "-i", "http://host/live/1.ts", "-t", "60", "-c", "copy", "due recording.ts"], Args());

            File.Delete(ffmpeg);
            var waiting = NewTask(GlobalState.LocalMachineName, -1, 60, "waiting.ts");
            settings.ScheduledTasks.Add(waiting);
            // With the executable gone the call returns null rather than a list, and the new due
            // task stays unfired.
            Assert.Null(_service.StartDueTasks(settings, DateTime.Now));
            Assert.False(waiting.HasFired);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
