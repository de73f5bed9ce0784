/*
 * Carries the decode settings AVCamera reads; id_row selects the stream reader in
 * AVCamera.ResponseStream, where 5, 6 and 7 have their own readers.
 */
namespace LibAVCPlusPlus.InfoData
{
    public class InfoDecode
    {
        public int id_row;
        public int codecID;
        public int sampleRate;
        public int bitPerSample;
        public int channels;

        public InfoDecode(int id_row, int codecID, int sampleRate, int bitPerSample, int channels)
        {
            this.id_row = id_row;
            this.codecID = codecID;
            this.sampleRate = sampleRate;
            this.bitPerSample = bitPerSample;
            this.channels = channels;
        }

        /// <summary>
        /// Everything is zero, so id_row 0 takes ResponseStream's default branch.
        /// </summary>
        public InfoDecode()
        {
            this.codecID = 0;
            this.sampleRate = 0;
            this.bitPerSample = 0;
            this.channels = 0;
            id_row = 0;
        }
    }
}
