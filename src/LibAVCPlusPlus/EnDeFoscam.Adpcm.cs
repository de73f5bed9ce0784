/*
 * Implements an adaptive 4-bit codec with two state values, PredictedValue and StepIndex. Encode
 * quantizes the difference between a sample and the prediction into a sign bit and three magnitude
 * bits. It then runs Decode on that code, so the encoder and a separate decoder that sees the same
 * codes move through identical states.
 */
namespace LibAVCPlusPlus
{
    public partial class EnDeFoscam
    {
        /// <summary>
        /// 89 step sizes, so StepIndex is kept in the range 0 to 88.
        /// </summary>
        private static readonly short[] StepSizeTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };

        /// <summary>
        /// Only the three magnitude bits matter: codes 0–3 lower the index by 1, and codes 4–7
        /// raise it by 2, 4, 6 or 8.
        /// </summary>
        private static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

        public uint Encode(short sample)
        {
            int step = StepSizeTable[StepIndex];
            int diff = sample - PredictedValue;
            uint code = 0;
            if (diff < 0)
            {
                code = 8;
                diff = -diff;
            }
            // Each bit is set when the remaining difference reaches the step, which is then
            // halved. Starting from 0 with step 7, the sample 100 gives 93, 90 and then code 7.
            if (diff >= step) { code |= 4; diff -= step; }
            step >>= 1;
            if (diff >= step) { code |= 2; diff -= step; }
            step >>= 1;
            if (diff >= step) code |= 1;

            // the encoder follows the decoder's state, so both stay in step
            Decode(code);
            return code;
        }

        public int Decode(uint code)
        {
            code &= 0x0F;
            int step = StepSizeTable[StepIndex];
            // Starts at step/8 and adds step, step/2 or step/4 for each set bit. For step 7 and
            // code 7 this gives 0+7+3+1 = 11.
            int diff = step >> 3;
            if ((code & 4) != 0) diff += step;
            if ((code & 2) != 0) diff += step >> 1;
            if ((code & 1) != 0) diff += step >> 2;

            int predicted = PredictedValue + ((code & 8) != 0 ? -diff : diff);
            // Clamped to the 16-bit range before it is stored, so the prediction never wraps.
            if (predicted > short.MaxValue) predicted = short.MaxValue;
            else if (predicted < short.MinValue) predicted = short.MinValue;
            PredictedValue = (short)predicted;

            int index = StepIndex + IndexTable[code];
            if (index < 0) index = 0;
            else if (index > 88) index = 88;
            StepIndex = (byte)index;
            return predicted;
        }
    }
}
