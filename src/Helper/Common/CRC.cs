/*
 * Computes the 16-bit CRC of a byte buffer in two ways that give the same value: a table-driven
 * loop that handles one byte per step, and a bitwise loop. The lookup table is built on the first
 * crcFast call if crcInit has not run yet.
 */
namespace BelteVik.Helper.Common
{
    /// <summary>
    /// The 16-bit CRC of the firmware frames: polynomial 0x1021, initial value 0xFFFF, no
    /// reflection. crcFast uses the table built by crcInit, crcSlow shifts bit by bit; both give
    /// the same value.
    /// </summary>
    public static class CRC
    {
        private const ushort POLYNOMIAL = 0x1021;
        private const ushort INITIAL_REMAINDER = 0xFFFF;
        /// <summary>
        /// Entry n holds the remainder left after shifting byte n through the eight polynomial
        /// steps.
        /// </summary>
        private static readonly ushort[] crcTable = new ushort[256];
        private static bool tableReady = false;

        public static void crcInit()
        {
            for (int dividend = 0; dividend < 256; dividend++)
            {
                // The dividend starts in the high byte, so after eight shifts its bits have all
                // passed the top bit; dividend 0 stays 0.
                ushort remainder = (ushort)(dividend << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    // When the top bit is set, the value is shifted and XORed with the polynomial;
                    // the ushort cast drops the bit shifted out past 16.
                    remainder = (remainder & 0x8000) != 0
                        ? (ushort)((remainder << 1) ^ POLYNOMIAL)
                        : (ushort)(remainder << 1);
                }
                crcTable[dividend] = remainder;
            }
            tableReady = true;
        }

        public static ushort crcFast(byte[] message, int len)
        {
            if (!tableReady)
                crcInit();
            // Only the first len bytes are used; with len 0 the result is the initial 0xFFFF.
            ushort remainder = INITIAL_REMAINDER;
            for (int i = 0; i < len; i++)
            {
                // The next byte is XORed with the remainder's high byte to pick a table entry,
                // then the low byte moves up and is XORed with that entry.
                byte data = (byte)(message[i] ^ (remainder >> 8));
                remainder = (ushort)(crcTable[data] ^ (remainder << 8));
            }
            return remainder;
        }

        public static ushort crcSlow(byte[] message, int len)
        {
            ushort remainder = INITIAL_REMAINDER;
            for (int i = 0; i < len; i++)
            {
                // The byte enters the high half of the remainder, then eight single-bit steps do
                // the same work as one table lookup.
                remainder ^= (ushort)(message[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    remainder = (remainder & 0x8000) != 0
                        ? (ushort)((remainder << 1) ^ POLYNOMIAL)
                        : (ushort)(remainder << 1);
                }
            }
            return remainder;
        }
    }
}
