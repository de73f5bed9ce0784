/*
 * Holds the FFmpeg pointers for one opened stream, video and audio side by side, so they can be
 * passed around together and freed together through Release.
 */
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace LibAVCPlusPlus.InfoData
{
    public unsafe class InfoDataStream
    {
        public AVFormatContext* avFormatContext;
        public AVCodecContext* vCodecContext;
        public AVCodec* vCodec;
        public AVFrame* vFrame;
        public AVStream* vStream;
        public SwsContext* sws_ctx;
        public AVCodecContext* aCodecContext;
        public AVCodec* aCodec;
        public AVFrame* aFrame;
        public AVStream* aStream;

        /// <summary>
        /// Sets the pointers to null explicitly; sws_ctx keeps its default, which is also null.
        /// </summary>
        public InfoDataStream()
        {
            avFormatContext = null;
            vCodecContext = null;
            vCodec = null;
            vStream = null;
            vFrame = null;
            aCodecContext = null;
            aCodec = null;
            aStream = null;
            aFrame = null;
        }

        // Frees what was opened or allocated for the stream; the codecs are the library's own,
        // and the streams belong to the format context, so those are only let go.
        public void Release()
        {
            // fixed pins the field's address, so each FFmpeg free call nulls the field itself, and
            // a second Release finds nothing left to free.
            if (avFormatContext != null)
                fixed (AVFormatContext** p = &avFormatContext) avformat_close_input(p);
            if (vCodecContext != null)
                fixed (AVCodecContext** p = &vCodecContext) avcodec_free_context(p);
            vCodec = null;
            vStream = null;
            if (vFrame != null)
                fixed (AVFrame** p = &vFrame) av_frame_free(p);
            // sws_freeContext does nothing for a null context, so no check is needed.
            sws_freeContext(sws_ctx);
            sws_ctx = null;
            if (aCodecContext != null)
                fixed (AVCodecContext** p = &aCodecContext) avcodec_free_context(p);
            aCodec = null;
            aStream = null;
            if (aFrame != null)
                fixed (AVFrame** p = &aFrame) av_frame_free(p);
        }
    }
}
