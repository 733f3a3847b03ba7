/*
 * Two plain records for digital pins: DIODevicePin binds a named pin to a device object, with
 * CommutePin marking inverted wiring used by DIOMgr; DIODevPin carries a pin name, number and safe
 * state.
 */
using BelteVik.Control.Interface;

namespace BelteVik.Control.Helper.Common
{
    public class DIODevicePin
    {
        public object Device { get; set; }
        public string DeviceName { get; private set; }
        public string PinName { get; set; }
        public int Pin { get; set; }
        public bool CommutePin { get; set; } = false;
        public IDIO InterfaceDIO
        {
            get { return Device as IDIO; }
        }
    }

    public class DIODevPin
    {
        public string DeviceName { get; private set; }
        public string PinName { get; set; }
        public int Pin { get; set; }
        public bool SafeState { get; set; }
    }

}
