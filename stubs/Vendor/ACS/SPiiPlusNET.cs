// Stand-in for the ACS Motion Control SPiiPlus .NET library (ACS.SPiiPlusNET), which is not served.
namespace ACS.SPiiPlusNET
{
    /// <summary>Program buffers of the controller.</summary>
    public enum ProgramBuffer
    {
        ACSC_BUFFER_0 = 0,
        ACSC_BUFFER_1 = 1,
        ACSC_BUFFER_2 = 2,
        ACSC_BUFFER_3 = 3,
        ACSC_BUFFER_4 = 4,
        ACSC_BUFFER_5 = 5,
        ACSC_BUFFER_6 = 6,
        ACSC_BUFFER_7 = 7,
        ACSC_BUFFER_8 = 8,
        ACSC_BUFFER_9 = 9,
    }
}
