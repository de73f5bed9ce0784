using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using LibAVCPlusPlus.InfoData;
using Xunit;

namespace LibAVCPlusPlus.Tests
{
    public class FfmpegVideoTests
    {
        /// <summary>
        /// Filled from the worker thread, so a concurrent queue is used.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<byte[], int>> received = new ConcurrentQueue<Tuple<byte[], int>>();

        private ffmpeg_video Start(int port)
        {
            ffmpeg_video video = new ffmpeg_video(new InfoConnection("http", "127.0.0.1", port, "video.mjpg", "admin", "admin", 0));
            video.ReturnImage += (buffer, status) => received.Enqueue(Tuple.Create(buffer, status));
            video.Start();
            return video;
        }

        [Fact]
        public void ImagesArriveAsBmpWithConnectedStatusUntilStop()
        {
            using (StandIns.CameraVideo(18090))
            {
                ffmpeg_video video = Start(18090);
                StandIns.WaitFor(() => video.fps > 0, 10);
                Assert.True(video.fps > 0);
                Assert.True(video.first_image);
                video.Stop();
                int count = received.Count;
                Thread.Sleep(1500);

                // No event may arrive in the 1.5 s after Stop.
                Assert.Equal(count, received.Count);
                // The final event is the stop report: a null image and status 0.
                Assert.Equal(Tuple.Create<byte[], int>(null, 0), received.Last());
                Tuple<byte[], int>[] images = received.Where(r => r.Item1 != null).ToArray();
                Assert.NotEmpty(images);
                foreach (Tuple<byte[], int> image in images)
                {
                    Assert.Equal((int)status_connect.connected, image.Item2);
                    using (Bitmap bitmap = new Bitmap(new MemoryStream(image.Item1)))
                        Assert.Equal(new Size(320, 240), bitmap.Size);
                }
            }
        }

        [Fact]
        public void StandInRestartIsReportedLostThenImagesComeAgain()
        {
            ffmpeg_video video;
            using (var camera = StandIns.CameraVideo(18091))
            {
                video = Start(18091);
                StandIns.WaitFor(() => received.Any(r => r.Item1 != null), 10);
                camera.Kill();
            }
            StandIns.WaitFor(() => received.Any(r => r.Item2 == (int)status_connect.lost), 10);
            Assert.Contains(received, r => r.Item1 == null && r.Item2 == (int)status_connect.lost);

            int before = received.Count;
            using (StandIns.CameraVideo(18091))
            {
                StandIns.WaitFor(() => received.Skip(before).Any(r => r.Item1 != null), 10);
                video.Stop();
            }
            Assert.Contains(received.Skip(before), r => r.Item1 != null && r.Item2 == (int)status_connect.connected);
        }

        [Fact]
        public void NothingListeningIsReportedAsLostWithoutImages()
        {
            ffmpeg_video video = Start(18092);
            StandIns.WaitFor(() => received.Any(), 10);
            video.Stop();
            // The first event for a port with no listener is a lost report, not an image.
            Assert.Equal(Tuple.Create<byte[], int>(null, (int)status_connect.lost), received.First());
            Assert.DoesNotContain(received, r => r.Item1 != null);
        }
    }
}
