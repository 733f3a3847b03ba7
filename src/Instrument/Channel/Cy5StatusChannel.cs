/*
 * Moves the four motion-controller axes into the Cy5 channel's configured positions. The
 * constructor reads all four signed targets from the channel config file under the Light, DM,
 * Mirror and Filter keys, and UpdatePositions may replace them. SwitchStatus drives axes 1 to 4 in
 * turn, with the sign as direction and the magnitude as absolute target. WaitSwitchStatusDone is
 * not supported and throws.
 */
using System;

namespace BelteVik.Instrument.Channel
{
    public class Cy5StatusChannel : IChannelStatusOper
    {
        /// <summary>
        /// The -10 start values are always overwritten in the constructor by the out arguments,
        /// which the callee must assign.
        /// </summary>
        private double _Slide1Pos = -10;
        private double _Slide2Pos = -10;
        private double _Slide3Pos = -10;
        private double _Slide4Pos = -10;
        public Cy5StatusChannel()
        {
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName, "Light_LaserPos", "Value", out _Slide1Pos);
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName, "DM_BlueRedPos", "Value", out _Slide2Pos);
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName, "Mirror_None", "Value", out _Slide3Pos);
            BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevChannelCfgName, "Filter_BlueRedPos", "Value", out _Slide4Pos);

            // Values within 0.01 of zero, such as -0.003, become -2, so each direction test in
            // SwitchStatus starts from a non-zero number.
            if (Math.Abs(_Slide1Pos - 0) < 0.01) _Slide1Pos = -2;
            if (Math.Abs(_Slide2Pos - 0) < 0.01) _Slide2Pos = -2;
            if (Math.Abs(_Slide3Pos - 0) < 0.01) _Slide3Pos = -2;
            if (Math.Abs(_Slide4Pos - 0) < 0.01) _Slide4Pos = -2;
        }

        public void SwitchStatus()
        {
            try
            {
                // A missing device 1 ends the call quietly, while a missing MC600 proxy throws and
                // the catch passes the exception on to the caller.
                BelteVik.Control.Interface.IDevice dev = OmicsMgr.Get.GetDevice(1);
                if (null == dev)
                    return;
                BelteVik.Control.Device.DevProxy devProxy = dev.GetDevProxy("MC600");
                if (null != devProxy)
                {
                    // As a sign test, Abs(-2)/-2 = -1 selects Negative and Abs(7)/7 = 1 selects
                    // Positive, while a zero from UpdatePositions yields NaN and so also Negative.
                    BelteVik.Control.Interface.MCMoveDirection slider1Dir = 1 == Math.Abs(_Slide1Pos) / _Slide1Pos ? BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Postive : BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Negative;
                    BelteVik.Control.Interface.MCMoveDirection slider2Dir = 1 == Math.Abs(_Slide2Pos) / _Slide2Pos ? BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Postive : BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Negative;
                    BelteVik.Control.Interface.MCMoveDirection slider3Dir = 1 == Math.Abs(_Slide3Pos) / _Slide3Pos ? BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Postive : BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Negative;
                    BelteVik.Control.Interface.MCMoveDirection slider4Dir = 1 == Math.Abs(_Slide4Pos) / _Slide4Pos ? BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Postive : BelteVik.Control.Interface.MCMoveDirection.MCMoveDirection_Negative;

                    // Axis 1 moves first and axis 4 last, each to Math.Abs of its target as an
                    // absolute move with the same 60000 and true arguments.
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
        /// Only an array of exactly four values is taken, converted from float to double; null or
        /// other lengths are ignored, and zero is kept rather than turned into -2.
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

        public SwitchStatusInfo WaitSwitchStatusDone(long timeout_ms = 30 * 1000)
        {
            // Always throws, so callers cannot wait on this channel's switch through this method.
            throw new NotSupportedException();
        }
    }
}
