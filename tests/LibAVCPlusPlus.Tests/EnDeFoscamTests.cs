/*
 * Tests EnDeFoscam's buffer Encode and Decode on a tone, on a three-sample case worked by hand,
 * and on a 4-bit offset into the upper half of a byte. Both methods take a bit offset; Encode
 * takes the length in bytes and returns bits written, and Decode takes a bit count and returns
 * bytes written.
 */
using System;
using Xunit;

namespace LibAVCPlusPlus.Tests
{
    public unsafe class EnDeFoscamTests
    {
        [Fact]
        public void ToneComesBackCloseToTheSource()
        {
            short[] source = new short[8000];
            for (int i = 0; i < source.Length; i++)
                source[i] = (short)(10000 * Math.Sin(2 * Math.PI * 440 * i / 8000));
            byte[] adpcm = new byte[source.Length / 2];
            short[] decoded = new short[source.Length];
            uint bits, bytes;
            fixed (short* src = source)
            fixed (byte* dst = adpcm)
            fixed (short* pcm = decoded)
            {
                // 16000 bytes of PCM give 32000 bits, which is 4 per sample.
                bits = new EnDeFoscam().Encode(dst, 0, src, (uint)source.Length * 2);
                bytes = new EnDeFoscam().Decode(pcm, dst, 0, (int)bits);
            }
            Assert.Equal((uint)source.Length * 4, bits);
            Assert.Equal((uint)source.Length * 2, bytes);
            // After the first 100 samples, each decoded sample must be within 1000 of the source.
            for (int i = 100; i < source.Length; i++)
                Assert.InRange(decoded[i] - source[i], -1000, 1000);
        }

        [Fact]
        public void CodesAndSamplesFollowTheStandardTables()
        {
            // by hand: step 7 -> code 7, predictor 0+0+7+3+1 = 11, index 8 (step 16);
            // code 7 -> 11+2+16+8+4 = 41, index 16 (step 34); -91 -> code 15, 41-(4+34+17+8) = -22
            short[] source = { 100, 100, -50 };
            byte[] adpcm = new byte[2];
            short[] decoded = new short[3];
            fixed (short* src = source)
            fixed (byte* dst = adpcm)
            fixed (short* pcm = decoded)
            {
                Assert.Equal(12u, new EnDeFoscam().Encode(dst, 0, src, 6));
                // Codes fill the low half of each byte first: 0x77 holds 7 and 7, and the third
                // code 15 sits in the low half of 0x0F.
                Assert.Equal(new byte[] { 0x77, 0x0F }, adpcm);
                EnDeFoscam decoder = new EnDeFoscam();
                Assert.Equal(6u, decoder.Decode(pcm, dst, 0, 12));
                Assert.Equal(new short[] { 11, 41, -22 }, decoded);
                Assert.Equal(-22, decoder.PredictedValue);
                // StepIndex is 16 plus 8 for code 15, which gives 24.
                Assert.Equal(24, decoder.StepIndex);
            }
        }

        [Fact]
        public void HighNibbleOffsetReadsAndWritesTheUpperHalf()
        {
            short[] source = { 100 };
            byte[] adpcm = { 0x0A };
            short[] decoded = new short[1];
            fixed (short* src = source)
            fixed (byte* dst = adpcm)
            fixed (short* pcm = decoded)
            {
                // Bit offset 4 writes code 7 to the upper half and keeps the low 0xA, which gives
                // 0x7A.
                new EnDeFoscam().Encode(dst, 4, src, 2);
                Assert.Equal(0x7A, adpcm[0]);
                // Reads 4 bits from offset 4, one sample, which decodes to the same 11 as at
                // offset 0.
                new EnDeFoscam().Decode(pcm, dst, 4, 4);
                Assert.Equal(11, decoded[0]);
            }
        }
    }
}
