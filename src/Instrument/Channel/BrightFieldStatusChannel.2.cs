using System;
using BelteVik.Control.Device;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Control.Channel;

namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Positions for the four sliders in the bright-field channel. The sign of each value selects
    /// the direction and its magnitude the target.
    /// </summary>
    class BrightFieldStatusChannel : IChannelStatusOper
    {
        double _Slide1Pos = -10;
        double _Slide2Pos = -10;
        double _Slide3Pos = -10;
        double _Slide4Pos = -10;
        public BrightFieldStatusChannel()
        {
            // Only an exact zero is replaced by -2 here, unlike the 0.01 tolerance in the other
            // channels.
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName,
                "Light_BrightFieldPos", "Value", out _Slide1Pos);
            if (_Slide1Pos == 0) _Slide1Pos = -2;

            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName,
                "DM_BrightFieldPos", "Value", out _Slide2Pos);
            if (_Slide2Pos == 0) _Slide2Pos = -2;

            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName,
                "Mirror_None", "Value", out _Slide3Pos);
            if (_Slide3Pos == 0) _Slide3Pos = -2;

            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName,
                "Filter_BlueRedPos", "Value", out _Slide4Pos);
            if (_Slide4Pos == 0) _Slide4Pos = -2;
        }

        public void SwitchStatus()
        {
            try
            {
                IDevice dev = OmicsMgr.Get.GetDevice(1);
                if (dev == null)
                    return;
                // The controller name comes from DevHelper rather than a literal string.
                DevProxy SMCC600 = dev.GetDevProxy(DevHelper.Get.DevMC600Name);
                if (SMCC600 != null)
                {
                    // Positive values turn clockwise and all others turn counter-clockwise; for
                    // example -2 moves counter-clockwise to 2.
                    MCMoveDirection slide1_Dir = 1 == _Slide1Pos / Math.Abs(_Slide1Pos) ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;
                    MCMoveDirection slide2_Dir = 1 == _Slide2Pos / Math.Abs(_Slide2Pos) ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;
                    MCMoveDirection slide3_Dir = 1 == _Slide3Pos / Math.Abs(_Slide3Pos) ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;
                    MCMoveDirection slide4_Dir = 1 == _Slide4Pos / Math.Abs(_Slide4Pos) ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;

                    // These moves omit the move-type argument that the other channels pass as
                    // absolute.
                    SMCC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis1 }, Math.Abs(_Slide1Pos), slide1_Dir, 60000, true);
                    SMCC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis2 }, Math.Abs(_Slide2Pos), slide2_Dir, 60000, true);
                    SMCC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis3 }, Math.Abs(_Slide3Pos), slide3_Dir, 60000, true);
                    SMCC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis4 }, Math.Abs(_Slide4Pos), slide4_Dir, 60000, true);
                }
                else
                {
                    throw new Exception("not found smcc600 device");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Takes the four positions in axis order 1 to 4; any other length is ignored.
        /// </summary>
        public void UpdatePositions(float[] positions)
        {
            if (positions != null && positions.Length == 4)
            {
                _Slide1Pos = positions[0];
                _Slide2Pos = positions[1];
                _Slide3Pos = positions[2];
                _Slide4Pos = positions[3];
            }
        }

        /// <summary>
        /// Always reports ready without querying the controller.
        /// </summary>
        public SwitchStatusInfo WaitSwitchStatusDone(Int64 timeout_ms = 30000)
        {
            try
            {
                return SwitchStatusInfo.SwitchStatus_Ready;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
