/*
 * Declares a type with no fields and an empty constructor.
 */
namespace LibAVCPlusPlus.InfoData
{
    public class InfoTalkFoscam
    {
        public InfoTalkFoscam()
        {
        }
    }
}
