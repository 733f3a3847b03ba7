/*
 * Holds one analog pin's binding: the device object it belongs to, its pin number and the linear
 * coefficients M and b that AIOMgr applies to a raw reading as M * raw + b. InterfaceAIO yields
 * null when Device does not implement IAIO.
 */
using BelteVik.Control.Interface;

namespace BelteVik.Control.Helper.Common
{
    public class AIODevicePin
    {
        public object Device { get; set; }
        public string DeviceName { get; private set; }
        public string PinName { get; set; }
        public int Pin { get; set; }
        public float M { get; set; }
        public float b { get; set; }
        public IAIO InterfaceAIO
        {
            get { return Device as IAIO; }
        }
        public event AnalogIOEventHandle AnalogIOConversionValChange;
        /// <summary>
        /// DA Raw Voltage
        /// </summary>
        public float? RawValue { get; set; }

        private void Interface_AnalogIOChanged(AnalogIOValueArgs args)
        {
            if (Pin != args.PinNumber) return;
            RawValue = args.RawValue;
        }
        public string CfgCode { get; set; } = null;
    }
}
