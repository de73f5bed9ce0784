using FFmpeg.AutoGen;
using LibAVCPlusPlus;
using LibAVCPlusPlus.InfoData;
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

        public void Release()
        {
            if (avFormatContext != null)
                av_free(avFormatContext);
            if (vCodecContext != null)
                av_free(vCodecContext);
            if (vCodec != null)
                av_free(vCodec);
            if (vStream != null)
                av_free(vStream);
            if (vFrame != null)
                av_free(vFrame);
            if (aCodecContext != null)
                av_free(aCodecContext);
            if (aCodec != null)
                av_free(aCodec);
            if (aStream != null)
                av_free(aStream);
            if (aFrame != null)
                av_free(aFrame);
        }
    }
}
