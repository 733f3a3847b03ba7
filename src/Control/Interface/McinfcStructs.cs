/*
 * Carries a reply record of type, message, status and axis, plus a pair of optional bounds.
 */
namespace BelteVik.Control.Interface
{
    public class MCResponseMsg
    {
        public MCRespMsgType type;
        public string repMsg;
        public McStatus repStatus;
        public LogicAxisNew axisType;
        public string ReserveVal;
    }
    public struct SoftwareLimit
    {
        public double? lower;
        public double? upper;
        public override string ToString()
        {
            // With lower null and upper 5 this gives "<-5>", since null formats as empty.
            return string.Format("<{0}-{1}>", this.lower, this.upper);
        }
    }
}
