using System;
using BelteVik.Control.Interface;

namespace BelteVik.Control.Helper.Common
{
    /// <summary>
    /// Conversion value
    /// Calculate raw value * M + B
    /// </summary>
    public class AnalogIOEventArgs : EventArgs
    {
        public AnalogIOEventArgs() { }
        /// <summary>
        /// Input pin number
        /// </summary>
        public int PinNumber { get; set; }
        /// <summary>
        /// Dev name
        /// </summary>
        public string DevName { get; set; }
        /// <summary>
        /// Conversion value
        /// </summary>
        public float? ConversionValue { get; set; }
        /// <summary>
        /// Analog pin status
        /// </summary>
        public AnalogValueStatusEnum PinStatus { get; set; }
    }

    /// <summary>
    /// Raw input 
    /// </summary>
    public class AnalogIOValueArgs : EventArgs
    {
        /// <summary>
        /// Dev Name
        /// </summary>
        public string DevName { get; set; }
        /// <summary>
        /// This leaves RawValue null and PinNumber 0.
        /// </summary>
        public AnalogIOValueArgs() { }
        /// <summary>
        /// Pin number comes first, then the raw value. DevName is not set here, so callers that
        /// need it assign it afterwards.
        /// </summary>
        public AnalogIOValueArgs(int pinNum,float? rawVal)
        {
            RawValue = rawVal;
            PinNumber = pinNum;
        }
        /// <summary>
        /// Raw voltage value
        /// </summary>
        public float? RawValue { get; set; }
        /// <summary>
        /// Analog IO pin number
        /// </summary>
        public int PinNumber { get; set; }
    }
}
