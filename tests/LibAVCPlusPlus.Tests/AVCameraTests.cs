using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using FFmpeg.AutoGen;
using LibAVCPlusPlus.InfoData;
using Xunit;

namespace LibAVCPlusPlus.Tests
{
    /// <summary>
    /// One camera_audio.py process on port 18093 is shared by every test of the class and killed at
    /// the end.
    /// </summary>
    public class CameraAudioStandIn : IDisposable
    {
        public const int Port = 18093;
        private readonly System.Diagnostics.Process process = StandIns.CameraAudio(Port, "admin", "secret");

        public CameraAudioStandIn()
        {
            // Stop() aborts the listening thread and leaves its connection open, so a host that
            // listens to one camera more than twice raises .NET's limit of two connections a host
            System.Net.ServicePointManager.DefaultConnectionLimit = 16;
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class AVCameraTests : IClassFixture<CameraAudioStandIn>
    {
        private readonly ConcurrentQueue<string> status = new ConcurrentQueue<string>();
        private readonly string speakers = StandIns.Speakers();

        /// <summary>
        /// The query asks for a 440 Hz tone at 8000 Hz sent in parts of `part` seconds. InfoDecode
        /// expects 8000 Hz, 16-bit mono to match.
        /// </summary>
        private AVCamera Listen(string path, int row, AVCodecID codec, string password = "secret", string part = "0.2")
        {
            AVCamera camera = new AVCamera(
                new InfoConnection("http", "127.0.0.1", CameraAudioStandIn.Port, path + "?rate=8000&tone=440&part=" + part, "admin", password, 0),
                new InfoDecode(row, (int)codec, 8000, 16, 1));
            camera.Status += message => status.Enqueue(message);
            camera.Start(0);
            return camera;
        }

        // The main frequency of what the speaker played, from the zero crossings of its sound,
        // the silence that the player pads with left out.
        private double MainFrequency()
        {
            short[] sound = Samples().Where(s => s != 0).ToArray();
            // Max keeps the range empty, not negative, when there is no sound.
            int crossings = Enumerable.Range(1, Math.Max(sound.Length - 1, 0)).Count(i => (sound[i - 1] < 0) != (sound[i] < 0));
            // Returns 0 until a full second of sound is heard. For example, 880 crossings in 8000
            // samples give 880 / 2 / 1 = 440 Hz.
            return sound.Length < 8000 ? 0 : crossings / 2.0 / (sound.Length / 8000.0);
        }

        private short[] Samples()
        {
            byte[] played = StandIns.Played(speakers, 0);
            return Enumerable.Range(0, played.Length / 2).Select(i => BitConverter.ToInt16(played, i * 2)).ToArray();
        }

        // The largest step between neighbouring samples of the sound: the tone moves at most
        // about 4150 a sample, more is a splice of bytes that were not the camera's next ones.
        private int LargestStep()
        {
            short[] s = Samples();
            // Pairs touching a zero are skipped so that edges of padding don't count.
            // DefaultIfEmpty gives 0 when nothing is left.
            return Enumerable.Range(1, Math.Max(s.Length - 1, 0)).Where(i => s[i] != 0 && s[i - 1] != 0).Select(i => Math.Abs(s[i] - s[i - 1])).DefaultIfEmpty().Max();
        }

        // What the player already holds plays out; after that the speaker must stay silent.
        private void AssertStaysSilent()
        {
            // 3200 bytes are 1600 16-bit samples, 0.2 s at 8000 Hz.
            StandIns.WaitFor(() => StandIns.Played(speakers, 0).Reverse().Take(3200).All(b => b == 0), 5);
            int heard = StandIns.Played(speakers, 0).Length;
            Thread.Sleep(1000);
            Assert.All(StandIns.Played(speakers, 0).Skip(heard), b => Assert.Equal(0, b));
        }

        [Fact]
        public void UlawToneIsHeardUntilStop()
        {
            AVCamera camera = Listen("ulaw", 0, AVCodecID.AV_CODEC_ID_PCM_MULAW);
            StandIns.WaitFor(() => MainFrequency() > 0, 10);
            Assert.InRange(MainFrequency(), 420, 460);
            Assert.InRange(LargestStep(), 0, 5000);
            // Before Stop exactly these two status messages arrive, in this order.
            Assert.Equal(new[] { "((<>))", "Deaf" }, status.ToArray());

            camera.Stop();
            Assert.Equal(new[] { "((<>))", "Deaf", "((<x>))", "Listen" }, status.Take(4));
            AssertStaysSilent();
        }

        [Fact]
        public void SuppendThreadPausesAndStartResumesListening()
        {
            AVCamera camera = Listen("ulaw", 0, AVCodecID.AV_CODEC_ID_PCM_MULAW);
            StandIns.WaitFor(() => MainFrequency() > 0, 10);
            camera.SuppendThread();
            AssertStaysSilent();

            int resumed = StandIns.Played(speakers, 0).Length;
            camera.Start(0);
            StandIns.WaitFor(() => StandIns.Played(speakers, 0).Skip(resumed).Any(b => b != 0), 5);
            camera.Stop();
            Assert.Contains(StandIns.Played(speakers, 0).Skip(resumed), b => b != 0);
        }

        [Theory]
        [InlineData("mixed", 0, AVCodecID.AV_CODEC_ID_PCM_MULAW)]
        [InlineData("row5", 5, AVCodecID.AV_CODEC_ID_PCM_S16LE)]
        [InlineData("row6", 6, AVCodecID.AV_CODEC_ID_PCM_S16LE)]
        [InlineData("row7", 7, AVCodecID.AV_CODEC_ID_PCM_S16LE)]
        public void EachFramingDeliversTheTone(string path, int row, AVCodecID codec)
        {
            AVCamera camera = Listen(path, row, codec);
            StandIns.WaitFor(() => MainFrequency() > 0, 10);
            camera.Stop();
            Assert.InRange(MainFrequency(), 420, 460);
        }

        // Parts of 20 ms: each is played whole, and all of them as they come
        [Theory]
        [InlineData("mixed", 0, AVCodecID.AV_CODEC_ID_PCM_MULAW)]
        [InlineData("row6", 6, AVCodecID.AV_CODEC_ID_PCM_S16LE)]
        public void SmallPartsArePlayedWholeAsTheyCome(string path, int row, AVCodecID codec)
        {
            AVCamera camera = Listen(path, row, codec, part: "0.02");
            Thread.Sleep(4000);
            camera.Stop();
            Assert.InRange(LargestStep(), 0, 5000);
            // 16000 non-zero samples are 2 s of tone out of the 4 s listened.
            Assert.InRange(Samples().Count(s => s != 0), 16000, 40000);
        }

        [Fact]
        public void WrongPasswordIsReportedRetriedThenStopped()
        {
            AVCamera camera = Listen("ulaw", 0, AVCodecID.AV_CODEC_ID_PCM_MULAW, "wrong");
            StandIns.WaitFor(() => !camera.is_running, 30);
            Assert.False(camera.is_running);
            // The rejected login is reported four times before listening gives up.
            Assert.Equal(4, status.Count(s => s.StartsWith("((<x>))") && s.Contains("401")));
            Assert.Equal(new[] { "((<x>))", "Listen" }, status.Skip(status.Count - 2));
            Assert.All(StandIns.Played(speakers, 0), b => Assert.Equal(0, b));
        }
    }
}
