// Stand-in for the host SDK (CALVETIX.Shared.Base): the CAN helper the plug-in calls.
namespace CALVETIX.Shared.Base
{
    public static class CanMessageHelper
    {
        /// <summary>
        /// From the position of a signal's least significant bit to the DBC start bit of a Motorola signal (its most
        /// significant bit): upward within a byte, and from bit 7 on to bit 0 of the byte before.
        /// </summary>
        public static int IntelToMotorolaStartbit(int startBit, int bitCount)
        {
            int bit = startBit;
            for (int i = 1; i < bitCount; i++)
            {
                bit = (bit % 8 == 7) ? bit - 15 : bit + 1;
            }
            return bit;
        }
    }
}
