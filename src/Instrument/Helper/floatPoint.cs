namespace BelteVik.Instrument.Helper
{
    /// <summary>
    /// Float Point
    /// </summary>
    public class floatPoint
    {
        /// <summary>
        /// x position
        /// </summary>
        public float x;

        /// <summary>
        /// y position
        /// </summary>
        public float y;

        /// <summary>
        /// Stores both coordinates unchanged.
        /// </summary>
        public floatPoint(float _x, float _y)
        {
            x = _x;
            y = _y;
        }
    }
}
