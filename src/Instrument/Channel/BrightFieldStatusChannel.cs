/*
 * Drives four motion-controller axes into the positions configured for bright-field imaging. The
 * constructor loads three signed targets from the channel config file and fixes the fourth at -2.
 * UpdatePositions can overwrite all four targets. SwitchStatus sends them to axes 1 to 4 in order,
 * where the sign picks the direction and the magnitude the absolute target. WaitSwitchStatusDone
 * reports Ready without waiting.
 */
using System;

namespace BelteVik.Instrument.Channel
{
    public class BrightFieldStatusChannel : IChannelStatusOper
    {
        /// <summary>
        /// The -10 start values are always replaced in the constructor. Slides 1 to 3 are replaced
        /// through the out arguments, which the callee must assign, and slide 4 by direct
        /// assignment.
        /// </summary>
        private double _Slide1Pos = -10;
        private double _Slide2Pos = -10;
        private double _Slide3Pos = -10;
        private double _Slide4Pos = -10;
        public BrightFieldStatusChannel()
        {
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName, "Light_BrightFieldPos", "Value", out _Slide1Pos);
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName, "DM_BrightFieldPos", "Value", out _Slide2Pos);
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName, "Mirror_RefPos", "Value", out _Slide3Pos);
            _Slide4Pos = -2;

            // A target within 0.01 of zero becomes -2, so no axis reaches SwitchStatus with a zero
            // from config; for example 0.004 turns into -2.
            if (Math.Abs(_Slide1Pos - 0) < 0.01) _Slide1Pos = -2;
            if (Math.Abs(_Slide2Pos - 0) < 0.01) _Slide2Pos = -2;
            if (Math.Abs(_Slide3Pos - 0) < 0.01) _Slide3Pos = -2;
            if (Math.Abs(_Slide4Pos - 0) < 0.01) _Slide4Pos = -2;
        }

        public void SwitchStatus()
        {
            try
            {
                // With no device at index 1 the method returns without moving anything, while a
                // missing MC600 proxy raises an exception below.
                BelteVik.Control.Interface.IDevice dev = OmicsMgr.Get.GetDevice(1);
                if (null == dev)
                    return;
                BelteVik.Control.Device.DevProxy devProxy = dev.GetDevProxy("MC600");
                if (null != devProxy)
                {
                    // Abs(x)/x is 1 for a positive target and -1 for a negative one, so 12.5 gives
                    // Positive and -35.5 gives Negative. A zero set through UpdatePositions gives
                    // NaN, which is not 1, so it maps to Negative.
                    BelteVik.Control.Interface.MCMoveDirection slider1Dir = 1 == Math.Abs(_Slide1Pos) / _Slide1Pos ? BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Postive : BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Negative;
                    BelteVik.Control.Interface.MCMoveDirection slider2Dir = 1 == Math.Abs(_Slide2Pos) / _Slide2Pos ? BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Postive : BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Negative;
                    BelteVik.Control.Interface.MCMoveDirection slider3Dir = 1 == Math.Abs(_Slide3Pos) / _Slide3Pos ? BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Postive : BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Negative;
                    BelteVik.Control.Interface.MCMoveDirection slider4Dir = 1 == Math.Abs(_Slide4Pos) / _Slide4Pos ? BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Postive : BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Negative;

                    // Axes move one after another, each to its target's magnitude as an absolute
                    // position with the same 60000 and true arguments, and each call looks up
                    // IAxisMotionNew on the proxy again.
                    devProxy.Get<BelteVik.Control.Interface.IAxisMotionNew>().MoveTo(new BelteVik.Control.Interface.LogicAxisNew[1] { BelteVik.Control.Interface.LogicAxisNew.LogicAxis1 }, Math.Abs(_Slide1Pos), slider1Dir, 60000, true, BelteVik.Control.Interface.MCMoveType.MCMoveType_Abs);
                    devProxy.Get<BelteVik.Control.Interface.IAxisMotionNew>().MoveTo(new BelteVik.Control.Interface.LogicAxisNew[] { BelteVik.Control.Interface.LogicAxisNew.LogicAxis2 }, Math.Abs(_Slide2Pos), slider2Dir, 60000, true, BelteVik.Control.Interface.MCMoveType.MCMoveType_Abs);
                    devProxy.Get<BelteVik.Control.Interface.IAxisMotionNew>().MoveTo(new BelteVik.Control.Interface.LogicAxisNew[] { BelteVik.Control.Interface.LogicAxisNew.LogicAxis3 }, Math.Abs(_Slide3Pos), slider3Dir, 60000, true, BelteVik.Control.Interface.MCMoveType.MCMoveType_Abs);
                    devProxy.Get<BelteVik.Control.Interface.IAxisMotionNew>().MoveTo(new BelteVik.Control.Interface.LogicAxisNew[] { BelteVik.Control.Interface.LogicAxisNew.LogicAxis4 }, Math.Abs(_Slide4Pos), slider4Dir, 60000, true, BelteVik.Control.Interface.MCMoveType.MCMoveType_Abs);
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
        /// Replaces all four targets only when exactly four values arrive; null or any other length
        /// leaves the old targets in place, and unlike the constructor a zero is not turned into
        /// -2.
        /// </summary>
        public void UpdatePositions(float[] positions)
        {
            if (null != positions && positions.Length == 4)
            {
                _Slide1Pos = positions[0];
                _Slide2Pos = positions[1];
                _Slide3Pos = positions[2];
                _Slide4Pos = positions[3];
            }
        }

        /// <summary>
        /// Returns Ready at once, without checking the axes, and ignores timeout_ms.
        /// </summary>
        public SwitchStatusInfo WaitSwitchStatusDone(long timeout_ms = 30 * 1000)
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
