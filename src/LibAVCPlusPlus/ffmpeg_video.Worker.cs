using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using FFmpeg.AutoGen;
using LibAVCPlusPlus.InfoData;
using static FFmpeg.AutoGen.ffmpeg;

namespace LibAVCPlusPlus
{
    /// <summary>
    /// Passed as an int in the status argument of ReturnImage.
    /// </summary>
    public enum status_connect
    {
        stop = 0,
        connected = 1,
        lost = 2
    }

    public unsafe partial class ffmpeg_video
    {
        /// <summary>
        /// Packet bytes read since the last timer tick; copied to bps and reset once a second.
        /// </summary>
        private int count_bytes;
        private readonly object image_lock = new object();
        /// <summary>
        /// Held in a field so the delegate given to native FFmpeg stays reachable for the whole
        /// run.
        /// </summary>
        private AVIOInterruptCB_callback interrupt;

        private void WorkerStart()
        {
            times_for_reconnect = time_loop;
            avformat_network_init();
            // A nonzero return makes FFmpeg give up a blocking read or open. This happens on stop,
            // or when more seconds than times_for_reconnect pass without an image; OpenStream and
            // each image reset that counter.
            interrupt = p => is_allow_stop || count_times_for_check_reconnect > times_for_reconnect ? 1 : 0;
            timer = new Timer(1000);
            timer.Elapsed += timer_Elapsed;
            timer.Start();
            new System.Threading.Thread(Worker) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Fires every second: it turns the per-second counts into fps and bps and advances the
        /// no-image counter the watchdog reads.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            fps = count_times;
            bps = count_bytes;
            count_times = 0;
            count_bytes = 0;
            count_times_for_check_reconnect++;
        }

        /// <summary>
        /// Keeps connecting until stopped. After a failed open or an ended read, it releases the
        /// stream, reports lost with a null image, counts the reconnect and waits a second before
        /// the next try.
        /// </summary>
        private void Worker()
        {
            while (is_running && !is_allow_stop)
            {
                if (OpenStream())
                    ReadFrames();
                CloseStream();
                if (is_allow_stop)
                    break;
                status_connect = status_connect.lost;
                RaiseImage(null);
                times_reconnect++;
                System.Threading.Thread.Sleep(1000);
            }
            WorkerStop();
        }

        /// <summary>
        /// Builds the URL with the credentials in it and returns false at the first step that
        /// fails; anything already allocated is released by CloseStream. The format context is
        /// stored only after avformat_open_input succeeds, because FFmpeg frees it itself on
        /// failure.
        /// </summary>
        private bool OpenStream()
        {
            infoDataStream = new InfoDataStream();
            count_times_for_check_reconnect = 0;
            string url = infoConnection.protocal + "://" + infoConnection.username + ":" + infoConnection.password + "@" + infoConnection.ipordomain + ":" + infoConnection.port + "/" + infoConnection.urlstream;
            AVFormatContext* formatContext = avformat_alloc_context();
            formatContext->interrupt_callback.callback = interrupt;
            AVDictionary* options = null;
            // Asks for RTSP over TCP only when prefer_tcp is nonzero; other protocols ignore this
            // option.
            if (infoConnection.prefer_tcp != 0)
                av_dict_set(&options, "rtsp_transport", "tcp", 0);
            int result = avformat_open_input(&formatContext, url, null, &options);
            av_dict_free(&options);
            if (result < 0)
                return false;
            infoDataStream.avFormatContext = formatContext;
            if (avformat_find_stream_info(formatContext, null) < 0)
                return false;

            AVCodec* codec = null;
            // Picks the best video stream and its decoder together; with no video stream, opening
            // fails.
            int index = av_find_best_stream(formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
            if (index < 0)
                return false;
            infoDataStream.vStream = formatContext->streams[index];
            infoDataStream.vCodec = codec;
            infoDataStream.vCodecContext = avcodec_alloc_context3(codec);
            avcodec_parameters_to_context(infoDataStream.vCodecContext, infoDataStream.vStream->codecpar);
            if (avcodec_open2(infoDataStream.vCodecContext, codec, null) < 0)
                return false;
            infoDataStream.vFrame = av_frame_alloc();
            return true;
        }

        private void ReadFrames()
        {
            AVPacket* packet = av_packet_alloc();
            // Packets from other streams are skipped but still unreferenced, so each packet is
            // reused.
            while (!is_allow_stop && av_read_frame(infoDataStream.avFormatContext, packet) >= 0)
            {
                if (packet->stream_index == infoDataStream.vStream->index)
                {
                    count_bytes += packet->size;
                    if (avcodec_send_packet(infoDataStream.vCodecContext, packet) == 0)
                        while (avcodec_receive_frame(infoDataStream.vCodecContext, infoDataStream.vFrame) == 0)
                            RaiseImage(ConvertToBmp(infoDataStream.vFrame));
                }
                av_packet_unref(packet);
                // Leaves the read loop once the watchdog is exceeded, so the worker reconnects.
                if (count_times_for_check_reconnect > times_for_reconnect)
                    break;
            }
            av_packet_free(&packet);
        }

        /// <summary>
        /// Converts a decoded frame to BGRA with a reused scaler and frame, then wraps the pixels
        /// in a 32-bit BMP.
        /// </summary>
        private byte[] ConvertToBmp(AVFrame* frame)
        {
            int width = frame->width;
            int height = frame->height;
            // The BGRA frame and the scaler context are rebuilt only when the picture size
            // changes.
            if (frameRGBA == null || frameRGBA->width != width || frameRGBA->height != height)
            {
                AVFrame* old = frameRGBA;
                av_frame_free(&old);
                frameRGBA = av_frame_alloc();
                frameRGBA->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
                frameRGBA->width = width;
                frameRGBA->height = height;
                av_frame_get_buffer(frameRGBA, 0);
                sws_freeContext(infoDataStream.sws_ctx);
                infoDataStream.sws_ctx = null;
            }
            if (infoDataStream.sws_ctx == null)
                infoDataStream.sws_ctx = sws_getContext(width, height, (AVPixelFormat)frame->format,
                    width, height, AVPixelFormat.AV_PIX_FMT_BGRA, SWS_BILINEAR, null, null, null);
            sws_scale(infoDataStream.sws_ctx, frame->data.ToArray(), frame->linesize.ToArray(), 0, height,
                frameRGBA->data.ToArray(), frameRGBA->linesize.ToArray());

            // a 32-bit BMP: file header, info header (top-down rows), then the pixels
            int rowSize = width * 4;
            // 54 bytes are the 14-byte file header plus the 40-byte info header. At 320x240:
            // rowSize 1280 and 54 + 307200 = 307254 bytes.
            byte[] bmp = new byte[54 + rowSize * height];
            BinaryWriter writer = new BinaryWriter(new MemoryStream(bmp));
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(bmp.Length);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            // A negative height marks the rows as top-down, matching the order FFmpeg stores them
            // in.
            writer.Write(-height);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(rowSize * height);
            for (int y = 0; y < height; y++)
                Marshal.Copy((IntPtr)(frameRGBA->data[0] + y * frameRGBA->linesize[0]), bmp, 54 + y * rowSize, rowSize);
            return bmp;
        }

        /// <summary>
        /// The lock keeps events in order; nothing is raised after a stop. An image sets connected,
        /// counts toward fps and resets the watchdog; a null image only forwards the current
        /// status.
        /// </summary>
        private void RaiseImage(byte[] image)
        {
            lock (image_lock)
            {
                if (is_allow_stop)
                    return;
                if (image != null)
                {
                    status_connect = status_connect.connected;
                    count_times++;
                    count_times_for_check_reconnect = 0;
                    first_image = true;
                }
                raise_ReturnImage(image, (int)status_connect);
            }
        }

        private void CloseStream()
        {
            infoDataStream.Release();
        }
    }
}
