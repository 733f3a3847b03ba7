// Stand-in for the Leadshine SMC motion/IO card library (Leadshine.LTSMC), which is not served,
// together with the SMC304 card on the network. The card answers at 127.0.0.1 (this machine); it keeps
// its output bits, and its input bits and analog inputs are set by a test.
using System.Collections.Generic;
using System.Net;

namespace Leadshine
{
    public static class LTSMC
    {
        private class Card
        {
            public bool Open;
            public Dictionary<ushort, ushort> Outputs = new Dictionary<ushort, ushort>();
            public Dictionary<ushort, ushort> Inputs = new Dictionary<ushort, ushort>();
            public Dictionary<ushort, double> Analog = new Dictionary<ushort, double>();
        }

        private const short ERR_NOT_CONNECTED = 1;
        private static readonly Dictionary<ushort, Card> _cards = new Dictionary<ushort, Card>();

        private static Card Get(ushort connectNo, bool mustBeOpen)
        {
            lock (_cards)
            {
                if (!_cards.TryGetValue(connectNo, out Card card))
                    _cards[connectNo] = card = new Card();
                return !mustBeOpen || card.Open ? card : null;
            }
        }

        /// <summary>Connects card connectNo; type 2 is the network link, reached only on this machine.</summary>
        public static short smc_board_init(ushort connectNo, ushort type, string address, uint baudRate)
        {
            if (type != 2 || !IPAddress.TryParse(address, out IPAddress ip) || !IPAddress.IsLoopback(ip))
                return ERR_NOT_CONNECTED;
            Get(connectNo, false).Open = true;
            return 0;
        }

        public static short smc_board_close(ushort connectNo)
        {
            Card card = Get(connectNo, true);
            if (card == null)
                return ERR_NOT_CONNECTED;
            card.Open = false;
            return 0;
        }

        /// <summary>Level of input bit: 1 (high) while nothing drives it, 0 when the input is active.</summary>
        public static short smc_read_inbit(ushort connectNo, ushort bitNo)
        {
            Card card = Get(connectNo, true);
            if (card == null)
                return ERR_NOT_CONNECTED;
            lock (card)
                return (short)(card.Inputs.TryGetValue(bitNo, out ushort level) ? level : 1);
        }

        public static short smc_write_outbit(ushort connectNo, ushort bitNo, ushort onOff)
        {
            Card card = Get(connectNo, true);
            if (card == null)
                return ERR_NOT_CONNECTED;
            lock (card)
                card.Outputs[bitNo] = (ushort)(onOff != 0 ? 1 : 0);
            return 0;
        }

        /// <summary>Voltage on analog input channel.</summary>
        public static double smc_get_ain(ushort connectNo, ushort channel)
        {
            Card card = Get(connectNo, true);
            if (card == null)
                return 0;
            lock (card)
                return card.Analog.TryGetValue(channel, out double volts) ? volts : 0;
        }

        // ---- The card's terminals, for a test ----

        /// <summary>Drives input bit to level (0 active, 1 idle).</summary>
        public static void SetInputLevel(ushort connectNo, ushort bitNo, ushort level)
        {
            Card card = Get(connectNo, false);
            lock (card)
                card.Inputs[bitNo] = level;
        }

        public static void SetAnalogInput(ushort connectNo, ushort channel, double volts)
        {
            Card card = Get(connectNo, false);
            lock (card)
                card.Analog[channel] = volts;
        }

        /// <summary>Level last written to output bit (0 until written).</summary>
        public static ushort OutputLevel(ushort connectNo, ushort bitNo)
        {
            Card card = Get(connectNo, false);
            lock (card)
                return card.Outputs.TryGetValue(bitNo, out ushort level) ? level : (ushort)0;
        }
    }
}
