namespace BelteVik.Control.Interface
{
    public struct GlueDotPos
    {
        /// <summary>
        /// Takes the start and end in that order.
        /// </summary>
        public GlueDotPos(double a, double b)
        {
            start = a;
            end = b;
        }
        public double start;
        public double end;
    }
}
