namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Store channel camera info
    /// </summary>
    public struct ChannelCameraInfo
    {
        /// <summary>
        /// Pixel Size
        /// </summary>
        public float PixleSize
        {
            // Units are not fixed here; each camera class supplies its own value.
            get; set;
        }

        /// <summary>
        /// Number of Bits per pixel
        /// </summary>
        public int PixelBitCount
        {
            // Bit depth per pixel, 8 for the colour line-scan camera and 12 for the TDI camera.
            get; set;
        }

        /// <summary>
        /// Sensor Width
        /// </summary>
        public int SensorWidth
        {
            get; set;
        }

        /// <summary>
        /// Sensor Height
        /// </summary>
        public int SensorHeight
        {
            get; set;
        }
    }
}
