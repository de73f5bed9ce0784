using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FFmpeg.AutoGen;
using LibAVCPlusPlus;
using LibAVCPlusPlus.InfoData;

// The host application's part: it points FFmpeg.AutoGen at the FFmpeg 7.1 libraries, starts the
// stand-ins of stubs/ and runs each job of LibAVCPlusPlus once.
// Usage: mono Example.exe [HOST [VIDEO_PORT [AUDIO_PORT]]]   (127.0.0.1, 8082 and 8081 by default)
internal static unsafe class Program
{
    private static void Main(string[] args)
    {
        string host = args.Length > 0 ? args[0] : "127.0.0.1";
        // int.Parse throws on a non-numeric port argument; a missing argument falls back to the
        // default.
        int videoPort = args.Length > 1 ? int.Parse(args[1]) : 8082;
        int audioPort = args.Length > 2 ? int.Parse(args[2]) : 8081;
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        string speakers = Environment.GetEnvironmentVariable("WINMM_OUT") ?? Path.Combine(Path.GetTempPath(), "example-speaker");
        Environment.SetEnvironmentVariable("WINMM_OUT", speakers);
        // The old file for device 0 is removed so that the length printed later counts only this
        // run's sound.
        File.Delete(speakers + ".0");
        ffmpeg.RootPath = "/usr/local/lib";

        Process video = Process.Start(new ProcessStartInfo("bash", Path.Combine(stubs, "camera_video.sh") + " " + videoPort) { UseShellExecute = false });
        Process audio = Process.Start(new ProcessStartInfo("python3", Path.Combine(stubs, "camera_audio.py") + " " + audioPort) { UseShellExecute = false });
        Thread.Sleep(1000);
        try
        {
            Console.WriteLine("== live video from http://" + host + ":" + videoPort + "/video.mjpg");
            ffmpeg_video camera = new ffmpeg_video(new InfoConnection("http", host, videoPort, "video.mjpg", "admin", "admin", 0));
            bool saved = false;
            camera.ReturnImage += (image, status) =>
            {
                // A null image comes with a lost or stop status; the status number is cast back to
                // status_connect for printing.
                Console.WriteLine("image: " + (image == null ? "none" : image.Length + " bytes") + ", status " + (status_connect)status + ", fps " + camera.fps);
                // Only the first image is written, so camera.bmp is not rewritten for every frame.
                if (image != null && !saved)
                {
                    File.WriteAllBytes("camera.bmp", image);
                    saved = true;
                }
            };
            camera.Start();
            Thread.Sleep(3000);
            camera.Stop();
            Console.WriteLine("saved one image to " + Path.GetFullPath("camera.bmp"));

            Console.WriteLine("== camera audio from http://" + host + ":" + audioPort + "/ulaw");
            AVCamera listener = new AVCamera(new InfoConnection("http", host, audioPort, "ulaw?rate=8000&tone=440", "admin", "admin", 0),
                new InfoDecode(0, (int)AVCodecID.AV_CODEC_ID_PCM_MULAW, 8000, 8, 1));
            listener.Status += message => Console.WriteLine("status: " + message);
            listener.Start(0);
            Thread.Sleep(3000);
            listener.Stop();
            Console.WriteLine("speaker 0 played " + new FileInfo(speakers + ".0").Length + " bytes of 16-bit PCM to " + speakers + ".0");

            Console.WriteLine("== EnDeFoscam round trip");
            // One second of a 440 Hz tone at 8000 samples a second, with peak 10000.
            short[] pcm = new short[8000];
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = (short)(10000 * Math.Sin(2 * Math.PI * 440 * i / 8000));
            // Each sample becomes 4 bits, so 8000 samples fit in 4000 bytes.
            byte[] adpcm = new byte[pcm.Length / 2];
            short[] decoded = new short[pcm.Length];
            uint bits, bytes;
            fixed (short* src = pcm)
            fixed (byte* dst = adpcm)
            fixed (short* back = decoded)
            {
                // The length is given in bytes (16000), and the returned value counts bits
                // (32000).
                bits = new EnDeFoscam().Encode(dst, 0, src, (uint)pcm.Length * 2);
                bytes = new EnDeFoscam().Decode(back, dst, 0, (int)bits);
            }
            int largest = 0;
            // The first 100 samples are skipped because the decoder starts at zero with its
            // smallest step and needs some samples to reach the tone.
            for (int i = 100; i < pcm.Length; i++)
                largest = Math.Max(largest, Math.Abs(decoded[i] - pcm[i]));
            Console.WriteLine(pcm.Length * 2 + " bytes of PCM -> " + bits / 8 + " bytes of ADPCM -> " + bytes + " bytes of PCM, largest difference after the first 100 samples " + largest);
        }
        finally
        {
            if (!video.HasExited)
                video.Kill();
            audio.Kill();
        }
        // Ends the process with code 0 at once, without waiting for any thread the library may
        // still be running.
        Environment.Exit(0);
    }
}
