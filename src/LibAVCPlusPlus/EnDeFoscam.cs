/*
 * Packs 16-bit samples into 4-bit codes, two per byte, and unpacks them, calling this class's
 * per-sample Encode(short) and Decode(uint) overloads.
 */
namespace LibAVCPlusPlus
{
    public unsafe partial class EnDeFoscam
    {
        public short PredictedValue;
        public byte StepIndex;

        public EnDeFoscam()
        {
        }

        /// <summary>
        /// Offsets are in bits: dstOffset &gt;&gt; 3 picks the byte and bit 4 picks the nibble, low
        /// nibble first. srcSize is in bytes and rounded down to whole samples. The return is the
        /// number of bits written: srcSize 8 gives 4 samples and 16 bits (2 bytes).
        /// </summary>
        public uint Encode(byte* dst, int dstOffset, short* src, uint srcSize)
        {
            short* srcEnd;
            uint d;

            dst += dstOffset >> 3;
            dstOffset &= 4;
            srcSize &= ~1u;

            for (srcEnd = (short*)((byte*)src + srcSize); src != srcEnd; )
            {
                short s = *src;

                d = Encode(s);
                src += 1;

                if (dstOffset == 0)
                    *dst = (byte)d;
                else
                {
                    *dst &= 0x0F;
                    *dst |= (byte)(d << 4);
                    dst += 1;
                }
                dstOffset ^= 4;
            }

            return srcSize << 1;
        }

        /// <summary>
        /// srcOffset and srcSize are in bits, 4 per sample, so srcSize 16 decodes 4 samples; the
        /// return is the number of bytes written to dst, here 8.
        /// </summary>
        public uint Decode(short* dst, byte* src, int srcOffset, int srcSize)
        {
            short* dstStart = dst;
            short* dstEnd;
            uint d;

            src += srcOffset >> 3;
            dstEnd = dst + (srcSize >> 2);

            for (; dst < dstEnd; )
            {
                d = *src;
                // Odd nibble: take the high half and move on to the next byte.
                if ((srcOffset & 4) != 0)
                {
                    d >>= 4;
                    src++;
                }

                *dst = (short)Decode(d);
                dst += 1;
                srcOffset ^= 4;
            }

            return (uint)((byte*)dst - (byte*)dstStart);
        }
    }
}
