using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FFmpeg.AutoGen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibAVCPlusPlus.Tests
{
    // Starts the stand-ins of stubs/ and does the host application's part, as the example does.
    internal static class StandIns
    {
        /// <summary>
        /// Five directories above the test binaries.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

        static StandIns()
        {
            ffmpeg.RootPath = "/usr/local/lib";
        }

        public static Process Start(string program, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            Thread.Sleep(1000);
            return process;
        }

        public static Process CameraVideo(int port)
        {
            return Start("bash", Path.Combine(Stubs, "camera_video.sh") + " " + port);
        }

        public static Process CameraAudio(int port, string user, string password)
        {
            return Start("python3", Path.Combine(Stubs, "camera_audio.py") + " " + port + " " + user + " " + password);
        }

        // The speaker stand-in writes device n's sound to <prefix>.n
        public static string Speakers()
        {
            // A new prefix on each call keeps one test's sound out of another's files.
            string prefix = Path.Combine(Path.GetTempPath(), "speaker-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("WINMM_OUT", prefix);
            return prefix;
        }

        public static byte[] Played(string prefix, int device)
        {
            string file = prefix + "." + device;
            // A device that has played nothing yet reads as empty.
            return File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms and returns quietly on timeout, so callers assert the condition
            // afterwards.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < end; )
                Thread.Sleep(100);
        }
    }
}
