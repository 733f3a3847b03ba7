/*
 * A value type pairing a start and an end coordinate, both set by the constructor.
 */
namespace BelteVik.Control.Interface
{
    public struct GlueDotPos
    {
        public GlueDotPos(double start, double end)
        {
            this.start = start;
            this.end = end;
        }
        public double start;
        public double end;
    }
}
