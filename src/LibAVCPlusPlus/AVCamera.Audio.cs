/*
 * Sets up FFmpeg audio decoding for AVCamera and passes the decoded sound to the speakers. Init
 * builds a decoder from the codec, sample rate, bit depth and channel count in infoDecode, opens
 * an AudioPlayer on device_speakers, and only then calls ResponseStream. DecodeAudioFrame can run
 * only after Init. It wraps one received buffer in a packet, takes every frame the decoder
 * produces and hands each frame's PCM bytes to the player.
 */
using System;
using FFmpeg.AutoGen;
using LibAVCPlusPlus.InfoData;
using static FFmpeg.AutoGen.ffmpeg;

namespace LibAVCPlusPlus
{
    public unsafe partial class AVCamera
    {
        private void Init()
        {
            infoDataStream = new InfoDataStream();
            // An unknown codec ID throws here, before any context is allocated.
            infoDataStream.aCodec = avcodec_find_decoder((AVCodecID)infoDecode.codecID);
            if (infoDataStream.aCodec == null)
                throw new Exception("Audio decoder not found: " + infoDecode.codecID);
            infoDataStream.aCodecContext = avcodec_alloc_context3(infoDataStream.aCodec);
            infoDataStream.aCodecContext->sample_rate = infoDecode.sampleRate;
            infoDataStream.aCodecContext->bits_per_coded_sample = infoDecode.bitPerSample;
            // The decoder gets the default channel layout for the configured channel count, for
            // example mono for 1.
            av_channel_layout_default(&infoDataStream.aCodecContext->ch_layout, infoDecode.channels);
            if (avcodec_open2(infoDataStream.aCodecContext, infoDataStream.aCodec, null) < 0)
                throw new Exception("Audio decoder not opened: " + infoDecode.codecID);
            infoDataStream.aFrame = av_frame_alloc();

            audioPlayer = new AudioPlayer(device_speakers, infoDecode.sampleRate, infoDecode.channels);
            ResponseStream();
        }

        private void DecodeAudioFrame(byte[] buffer, int length)
        {
            AVPacket* packet = av_packet_alloc();
            fixed (byte* data = buffer)
            {
                // The packet points into the pinned buffer and is only used inside this fixed
                // block.
                packet->data = data;
                packet->size = length;
                if (avcodec_send_packet(infoDataStream.aCodecContext, packet) == 0)
                    while (avcodec_receive_frame(infoDataStream.aCodecContext, infoDataStream.aFrame) == 0)
                    {
                        AVFrame* frame = infoDataStream.aFrame;
                        // the decoders give 16-bit interleaved samples, as the player was opened with
                        byte[] pcm = new byte[frame->nb_samples * frame->ch_layout.nb_channels * 2];
                        System.Runtime.InteropServices.Marshal.Copy((IntPtr)frame->data[0], pcm, 0, pcm.Length);
                        audioPlayer.AddSampleBuffer(pcm);
                    }
            }
            av_packet_free(&packet);
        }
    }
}
