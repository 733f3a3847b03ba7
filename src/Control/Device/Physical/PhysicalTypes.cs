/*
 * Declares small shared types for the physical devices: callback and temperature-mapping
 * signatures, a homing parameter record and reply frame codes 0 to 2.
 */
using ACS.SPiiPlusNET;

namespace BelteVik.Control.Device.Physical
{
    public delegate void CryoutDelegate(CryoutEventArgs args);

    /// <summary>
    /// Bundles the ProgramBuffer to run with the homing speed, offset and three on/off options.
    /// </summary>
    internal struct HomeParam
    {
        public ProgramBuffer bufNum;
        public double vel;
        public double offset;
        public bool cummut;
        public bool stepOverIndex;
        public bool homeToIndex;
    }

    public delegate float PT100ToSlideStrategy(float temperature);

    internal enum RespFrameType : int
    {
        RespFrameType_OK = 0,
        RespFrameType_Get = 1,
        RespFrameType_Move = 2,
    }
}
