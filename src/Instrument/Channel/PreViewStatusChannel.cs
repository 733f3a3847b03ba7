/*
 * Moves four motorized slides on the MC600 controller of device 1 into the bright-field preview
 * path. Signed positions come from the channel config, or from UpdatePositions. SwitchStatus turns
 * each one into a direction plus an absolute target, then moves the axes through a single motion
 * interface. Move failures are traced before being rethrown, and WaitSwitchStatusDone reports
 * Ready without waiting.
 */
using System;
using BelteVik.Control.Channel;
using BelteVik.Control.Device;
using BelteVik.Control.Interface;
using System.Diagnostics;
using BelteVik.Control.Helper.Common;

namespace BelteVik.Instrument.Channel
{
    public class PreViewStatusChannel : IChannelStatusOper
    {
        /// <summary>
        /// Signed slide targets: the sign picks the move direction, and the magnitude is the
        /// absolute position.
        /// </summary>
        double _Slide1Pos = -10;
        double _Slide2Pos = -10;
        double _Slide3Pos = -10;
        double _Slide4Pos = -10;
        public PreViewStatusChannel()
        {
            // Reads the keys Light_BrightFieldPos, DM_BrightFieldPos, Mirror_None and
            // Filter_BlueRedPos. Any value within 0.01 of zero becomes -2, which means a move to 2
            // in the negative direction.
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName,
                "Light_BrightFieldPos", "Value", out _Slide1Pos);
            if (Math.Abs(_Slide1Pos - 0) < 0.01) _Slide1Pos = -2;

            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName,
                "DM_BrightFieldPos", "Value", out _Slide2Pos);
            if (Math.Abs(_Slide2Pos - 0) < 0.01) _Slide2Pos = -2;

            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName,
                "Mirror_None", "Value", out _Slide3Pos);
            if (Math.Abs(_Slide3Pos - 0) < 0.01) _Slide3Pos = -2;

            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName,
                "Filter_BlueRedPos", "Value", out _Slide4Pos);
            if (Math.Abs(_Slide4Pos - 0) < 0.01) _Slide4Pos = -2;
        }

        public void SwitchStatus()
        {
            try
            {
                // Without device 1 the method returns quietly and nothing moves; a missing MC600
                // proxy instead throws.
                IDevice dev = OmicsMgr.Get.GetDevice(1);
                if (dev == null)
                    return;
                DevProxy SMCC600 = dev.GetDevProxy("MC600");
                if (SMCC600 != null)
                {
                    // x / |x| equals 1 only for positive x. For example, 6 gives Positive with
                    // target 6, and -1.5 gives Negative with target 1.5. A zero from
                    // UpdatePositions gives NaN, which is unequal to 1, so it yields Negative with
                    // target 0.
                    MCMoveDirection slide1_Dir = 1 == _Slide1Pos / Math.Abs(_Slide1Pos) ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;
                    MCMoveDirection slide2_Dir = 1 == _Slide2Pos / Math.Abs(_Slide2Pos) ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;
                    MCMoveDirection slide3_Dir = 1 == _Slide3Pos / Math.Abs(_Slide3Pos) ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;
                    MCMoveDirection slide4_Dir = 1 == _Slide4Pos / Math.Abs(_Slide4Pos) ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;
                    // The motion interface is fetched once and reused for all four moves.
                    IAxisMotionNew smcc600_motion = SMCC600.Get<IAxisMotionNew>();
                    // Absolute moves run in axis order 1 to 4; an exception from one skips the
                    // moves after it.
                    smcc600_motion.MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis1 }, Math.Abs(_Slide1Pos), slide1_Dir, 60000, true, MCMoveType.MCMoveType_Abs);
                    smcc600_motion.MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis2 }, Math.Abs(_Slide2Pos), slide2_Dir, 60000, true, MCMoveType.MCMoveType_Abs);
                    smcc600_motion.MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis3 }, Math.Abs(_Slide3Pos), slide3_Dir, 60000, true, MCMoveType.MCMoveType_Abs);
                    smcc600_motion.MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis4 }, Math.Abs(_Slide4Pos), slide4_Dir, 60000, true, MCMoveType.MCMoveType_Abs);
                }
                else
                {
                    throw new Exception("not found smcc600 device");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the missing-proxy exception above, is traced with an
                // MC600 prefix before it is rethrown.
                System.Diagnostics.Trace.WriteLine("MC600 Move Error: " + ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// A null array, or one whose length is not four, is ignored. Accepted values are stored
        /// without the zero-to-minus-two substitution.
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
        /// Returns Ready immediately regardless of timeout_ms.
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
