/*
 * Controls a worker that reports images through ReturnImage, whose handlers receive a byte buffer
 * and a connection status number. Start resets time_loop, sets the flags and hands off to
 * WorkerStart. Stop sets is_allow_stop while holding image_lock, sends ReturnImage(null, 0) and
 * clears is_running. WorkerStop stops the timer and frees the RGBA frame.
 */
using System;
using System.Timers;
using FFmpeg.AutoGen;
using LibAVCPlusPlus.InfoData;
using static FFmpeg.AutoGen.ffmpeg;

namespace LibAVCPlusPlus
{
    public unsafe partial class ffmpeg_video
    {
        private AVFrame* frameRGBA;
        public int time_loop;
        public int fps;
        public int bps;
        public bool first_image;
        public bool is_running;
        private InfoDataStream infoDataStream;
        private InfoConnection infoConnection;
        private int count_times;
        private int times_frame_image;
        private bool is_allow_stop;
        private Timer timer;
        private int count_times_for_check_reconnect;
        status_connect status_connect;
        int times_for_reconnect;
        int times_reconnect;

        public delegate void ReturnImageEventHandler(byte[] buffer, int int_status_connection);


        public event ReturnImageEventHandler ReturnImage;

        #region Private methods
        private void WorkerStop()
        {
            timer.Stop();
            // av_frame_free takes the pointer's address and nulls it, so a local copy is passed
            // and the field is cleared afterwards.
            AVFrame* frame = frameRGBA;
            av_frame_free(&frame);
            frameRGBA = null;
            status_connect = status_connect.stop;
        }
        #endregion
        /// <summary>
        /// The delegate is copied before the null test, so an unsubscribe in between can't turn the
        /// call into a call on null.
        /// </summary>
        protected void raise_ReturnImage(byte[] buffer, int int_status_connection) { ReturnImageEventHandler handler = ReturnImage; if (handler != null) handler(buffer, int_status_connection); }
        public ffmpeg_video(InfoConnection infoConnection)
        {
            this.infoConnection = infoConnection;
        }

        public void Start()
        {
            time_loop = 3;
            is_running = true;
            is_allow_stop = false;
            WorkerStart();
        }

        public void Stop()
        {
            // Set while holding image_lock, so it waits for any code that currently holds that
            // lock.
            lock (image_lock) is_allow_stop = true;
            if (ReturnImage != null)
                ReturnImage(null, 0);
            is_running = false;
            is_allow_stop = true;
        }


    }
}
