/*
 * Holds a channel control block that wraps one channel operator, and the list of scanner channel
 * types. These types cover bright field, three fluorescence channels, a preview channel and a NULL
 * entry.
 */
using BelteVik.Instrument;
using BelteVik.Helper.Loggers;

namespace BelteVik.Instrument.Channel
{
    internal struct ChannelControlBlock
    {
        public ChannelOperatorBase Operator;
    }

    public enum ScannerChannelType
    {
        ScannerChannelType_BrightField,
        ScannerChannelType_Fluore_FITC,
        ScannerChannelType_Fluore_TRITC,
        ScannerChannelType_Fluore_CY5,
        ScannerChannelType_Preview,
        /// <summary>
        /// ScannerChannelType_NULL is last, with value 5.
        /// </summary>
        ScannerChannelType_NULL,
    }
}
