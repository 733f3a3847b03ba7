/*
 * Configuration records that pair an Id and a Name with a kind enum for CAM, DIO, SP, SV and Stage
 * entries. PhyDevUseType lists these device categories, together with AIO.
 */
using DataModels;

namespace BelteVik.Control.Helper
{
    public struct CAMConfig
    {
        public int Id;
        public CameraTypeEnum CamType;
        public string cfgTag;
        public string Name;
    }

    /// <summary>
    /// In a zero-initialized DIOConfig, SPConfig, SVConfig or StageConfig, type is the kind enum's
    /// value-0 member. For SPType and SVType, that is their only member.
    /// </summary>
    public struct DIOConfig
    {
        public int Id;
        public string Name;
        public DIOType type;
    }

    public enum DIOType : int
    {
        DIOType_GPIO_SUSI4 = 0,
        DIOType_LeadShine = 1,
    }

    public enum PhyDevUseType : int
    {
        PhyDevUseType_SP = 0,
        PhyDevUseType_Stage = 1,
        PhyDevUseType_SV = 2,
        PhyDevUseType_DIO = 3,
        PhyDevUseType_Camera = 4,
        PhyDevUseType_AIO = 5,
    }

    public struct SPConfig
    {
        public int Id;
        public string Name;
        public SPType type;
    }

    public enum SPType : int
    {
        SPType_CarvoXLP6KPump = 0,
    }

    public struct SVConfig
    {
        public int Id;
        public string Name;
        public SVType type;
    }

    public enum SVType : int
    {
        SVType_IdexUartValve = 0,
    }

    public struct StageConfig
    {
        public int Id;
        public string Name;
        public StageType type;
    }

    public enum StageType : int
    {
        StageType_ACS_IBEX = 0,
        StageType_USB30Vision_ASI = 1,
    }
}
