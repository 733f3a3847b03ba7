
/*
 * Three plain command records, for a syringe pump, a selector valve and a digital output, each
 * naming a device, an address that defaults to 0 and the operation data. Each Clone copies every
 * field one by one into a new instance.
 */
namespace BelteVik.Control.Helper.Common
{
    /// <summary>
    /// Syringe pump operation value
    /// </summary>
    public class SPOperValue
    {
        public string DevName;
        public SPOperType type;
        public int valuePos;
        public double Volume;
        public double Rate;
        public int DelayTimeOut_ms;
        public int Addr = 0;

        public SPOperValue Clone()
        {
            // A field added to this class must also be copied here, or clones will carry its
            // default value.
            SPOperValue copy = new SPOperValue();
            copy.Addr = Addr;
            copy.DevName = DevName;
            copy.type = type;
            copy.valuePos = valuePos;
            copy.Volume = Volume;
            copy.Rate = Rate;
            copy.DelayTimeOut_ms = DelayTimeOut_ms;
            return copy;
        }
    }

    /// <summary>
    /// Selector valve operation value
    /// </summary>
    public class SVOperValue
    {
        public string DevName;
        public SVOperType type;
        public int SelPos;
        public int Addr = 0;

        public SVOperValue Clone()
        {
            SVOperValue copy = new SVOperValue();
            copy.Addr = Addr;
            copy.DevName = DevName;
            copy.type = type;
            copy.SelPos = SelPos;
            return copy;
        }
    }

    /// <summary>
    /// Digital IO operation value
    /// </summary>
    public class DIOOperValue
    {
        public string DevName;
        public int Pin;
        public bool status;
        public int Addr = 0;

        public DIOOperValue Clone()
        {
            DIOOperValue copy = new DIOOperValue();
            copy.Addr = Addr;
            copy.DevName = DevName;
            copy.Pin = Pin;
            copy.status = status;
            return copy;
        }
    }
}
