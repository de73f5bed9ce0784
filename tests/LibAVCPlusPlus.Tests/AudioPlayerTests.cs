using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LibAVCPlusPlus.Tests
{
    public class AudioPlayerTests
    {
        /// <summary>
        /// Bytes 1 to 250, never 0, so this sound cannot be confused with the zero padding the
        /// player writes.
        /// </summary>
        private static readonly byte[] Sound = Enumerable.Range(0, 4000).Select(i => (byte)(i % 250 + 1)).ToArray();

        /// <summary>
        /// True when the played bytes hold the whole sound contiguously, in order.
        /// </summary>
        private static bool Holds(byte[] played, byte[] sound)
        {
            for (int i = 0; i + sound.Length <= played.Length; i++)
                if (played[i] == sound[0] && played.Skip(i).Take(sound.Length).SequenceEqual(sound))
                    return true;
            return false;
        }

        // NAudio's WaveOut picks a window callback when a SynchronizationContext is set, as xunit's is;
        // a host's worker thread has none, so the player is driven from the thread pool here.
        [Fact]
        public async Task DeviceBeyondTheCountPlaysOnDeviceZeroInOrder()
        {
            string speakers = StandIns.Speakers();
            AudioPlayer player = await Task.Run(() => new AudioPlayer(5, 8000, 1));
            // Device number 5 is replaced by device 0.
            Assert.Equal(0, player.number_device_speakers);
            player.AddSampleBuffer(Sound);
            StandIns.WaitFor(() => Holds(StandIns.Played(speakers, 0), Sound), 5);
            Assert.True(Holds(StandIns.Played(speakers, 0), Sound));
            player.Stop();
        }

        [Fact]
        public async Task ReSetDeviceMovesPlaybackToThatSpeaker()
        {
            string speakers = StandIns.Speakers();
            AudioPlayer player = await Task.Run(() => new AudioPlayer(0, 8000, 1));
            // Switched on the thread pool too; afterwards the sound must reach device 1 and not
            // device 0.
            await Task.Run(() => player.re_set_device_speakers(1));
            player.AddSampleBuffer(Sound);
            StandIns.WaitFor(() => Holds(StandIns.Played(speakers, 1), Sound), 5);
            Assert.True(Holds(StandIns.Played(speakers, 1), Sound));
            Assert.False(Holds(StandIns.Played(speakers, 0), Sound));
            player.Stop();
        }

        [Fact]
        public void WithoutAnOutputDeviceStartAndStopDoNothing()
        {
            // WINMM_DEVICES at 0 leaves no output device; the calls below must return without
            // throwing.
            Environment.SetEnvironmentVariable("WINMM_DEVICES", "0");
            try
            {
                AudioPlayer player = new AudioPlayer(0);
                player.AddSampleBuffer(Sound);
                player.Start();
                player.Stop();
            }
            finally
            {
                // Cleared even on failure, so later tests see devices again.
                Environment.SetEnvironmentVariable("WINMM_DEVICES", null);
            }
        }
    }
}
