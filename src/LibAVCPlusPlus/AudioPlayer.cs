/*
 * Plays raw PCM blocks through NAudio: AddSampleBuffer appends to a BufferedWaveProvider, which a
 * WaveOut on the chosen output device drains. InitAudioPlayer, reached from every constructor,
 * builds both and starts playback at once, but only when at least one output device exists.
 * Otherwise the fields stay null and the other methods do nothing.
 */
using NAudio.Wave;

namespace LibAVCPlusPlus
{
    public class AudioPlayer
    {
        public int number_device_speakers;
        private WaveFormat waveFormat;
        private WaveOut waveOut;
        private BufferedWaveProvider bufferedWaveProvider;

        /// <summary>
        /// bitRate is passed to WaveFormat as bits per sample.
        /// </summary>
        public AudioPlayer(int device, int sampleRate, int bitRate, int channels, int bufferedLength)
        {
            InitAudioPlayer(device, sampleRate, bitRate, channels, bufferedLength);
        }

        public AudioPlayer(int device, int sampleRate, int channels, int bufferedLength)
        {
            int bitRate = 16;
            InitAudioPlayer(device, sampleRate, bitRate, channels, bufferedLength);
        }

        public AudioPlayer(int device, int sampleRate, int channels)
        {
            int bitRate = 16;
            InitAudioPlayer(device, sampleRate, bitRate, channels, 80000);
        }

        /// <summary>
        /// The defaults are 8000 Hz, 16-bit, mono, with an 80000-byte buffer: 8000 × 2 bytes =
        /// 16000 bytes per second, so about 5 seconds of audio.
        /// </summary>
        public AudioPlayer(int device)
        {
            int bufferedLength = 80000;
            int channels = 1;
            int bitRate = 16;
            int sampleRate = 8000;
            InitAudioPlayer(device, sampleRate, bitRate, channels, bufferedLength);
        }

        public void AddSampleBuffer(byte[] buffer)
        {
            // Without a device the samples are dropped; when the buffer is full, the excess is
            // discarded instead of throwing.
            if (bufferedWaveProvider != null)
                bufferedWaveProvider.AddSamples(buffer, 0, buffer.Length);
        }

        public void Start()
        {
            // without an output device no player was made (see InitAudioPlayer)
            if (waveOut != null && waveOut.PlaybackState != PlaybackState.Playing)
            {
                // A new WaveOut is opened on number_device_speakers, so a changed device number
                // takes effect.
                waveOut = new WaveOut();
                waveOut.DeviceNumber = number_device_speakers;
                waveOut.Init(bufferedWaveProvider);
                waveOut.Play();
            }
        }

        public void Stop()
        {
            if (waveOut != null && waveOut.PlaybackState == PlaybackState.Playing)
            {
                waveOut.Stop();
            }
        }


        /// <summary>
        /// Stop then Start reopens output on the new number; unlike in InitAudioPlayer, the number
        /// isn't checked against the device count.
        /// </summary>
        public void re_set_device_speakers(int number_device_speakers)
        {
            this.number_device_speakers = number_device_speakers;
            Stop();
            Start();
        }

        private void InitAudioPlayer(int device, int sampleRate, int bitRate, int channels, int bufferedLength)
        {
            if (WaveOut.DeviceCount > 0)
            {
                // An out-of-range device falls back to device 0.
                if (device >= WaveOut.DeviceCount)
                    device = 0;
                waveFormat = new WaveFormat(sampleRate, bitRate, channels);
                bufferedWaveProvider = new BufferedWaveProvider(waveFormat);
                bufferedWaveProvider.BufferLength = bufferedLength;
                bufferedWaveProvider.DiscardOnBufferOverflow = true; // overflow buffer (data) deleted
                number_device_speakers = device;
                waveOut = new WaveOut();
                waveOut.DeviceNumber = number_device_speakers;
                waveOut.Init(bufferedWaveProvider);
                waveOut.Play();
            }
        }
    }
}
