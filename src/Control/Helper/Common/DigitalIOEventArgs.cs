/*
 * Event payloads for digital pins: DigitalOutEventArgs carries the logical state just written to
 * an output, and DigitalIOEventArgs reports an input change as a PinChangeEnum value. Device and
 * pin names stay null when the sender fills only the pin number.
 */
using System;

namespace BelteVik.Control.Helper.Common
{ 
    public class DigitalOutEventArgs : EventArgs
    {
        public DigitalOutEventArgs() { }
        /// <summary>
        /// Dev name
        /// </summary>
        public string DevName { get; set; }
        /// <summary>
        /// PinNum
        /// </summary>
        public int PinNumber { get; set; }
        /// <summary>
        /// Pin name
        /// </summary>
        public string PinName { get; set; }
        /// <summary>
        /// PinStatus
        /// </summary>
        public bool PinStatus { get; set; }
    }

    public class DigitalIOEventArgs : EventArgs
    {
        public DigitalIOEventArgs() { }
        public int PinNumber { get; set; }
        public string DevName { get; set; }
        public PinChangeEnum PinChange { get; set; }
        public string PinName { get; set; }
    }

}
