/*
 * Forwards each IOmicDev call of the partial OmicsDevice to a device proxy fetched anew from ACS
 * or CNILaser through Get<T>(), and keeps no state of its own between calls. Axis methods build an
 * array of LogicAxis and, where values go with them, a value array of the same length whose
 * entries pair with the axes by position, so the first argument belongs to the first axis named.
 * Single-axis queries ask with a one-element array and return element 0 of the answer, and
 * multi-axis queries return the whole array in X, Y, Z, T order. Nothing here checks enablement,
 * homing or ranges before forwarding, so those rules sit with the caller or the proxy.
 */
using System;
using BelteVik.Control.Interface;
using BelteVik.Instrument.Interface;

namespace BelteVik.Instrument
{
    /// <summary>
    /// IOmicDev on the unit's devices: each call goes straight to the ACS stage proxy
    /// (IAxisMotion, IAxisMotionEngineer, IAxisMotionProfile) or the CNI laser proxy (ILaser) for
    /// the axes and colours its name gives. Home and move calls start the motion and return; the
    /// Wait calls wait for it (homing included).
    /// </summary>
    public partial class OmicsDevice : IOmicDev
    {
        #region BaseControl
        /// <summary>
        /// Home takes an array, so one call can name several axes; HomeXYZ below sends X, Y and Z
        /// in a single request.
        /// </summary>
        public void HomeX() => this.ACS.Get<IAxisMotion>().Home(new[] { LogicAxis.X });

        public void HomeY() => this.ACS.Get<IAxisMotion>().Home(new[] { LogicAxis.Y });

        public void HomeZ() => this.ACS.Get<IAxisMotion>().Home(new[] { LogicAxis.Z });

        public void HomeT() => this.ACS.Get<IAxisMotion>().Home(new[] { LogicAxis.T });

        /// <summary>
        /// T is not in this group; home it with HomeT.
        /// </summary>
        public void HomeXYZ() => this.ACS.Get<IAxisMotion>().Home(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });

        /// <summary>
        /// The float argument widens to double in the value array. The widening is exact but shows
        /// the float's binary value, e.g. 0.1f arrives as 0.10000000149011612.
        /// </summary>
        public void MoveXTo(float v) => this.ACS.Get<IAxisMotion>().MoveAxisTo(new[] { LogicAxis.X }, new double[] { v });

        public void MoveYTo(float v) => this.ACS.Get<IAxisMotion>().MoveAxisTo(new[] { LogicAxis.Y }, new double[] { v });

        public void MoveZTo(float v) => this.ACS.Get<IAxisMotion>().MoveAxisTo(new[] { LogicAxis.Z }, new double[] { v });

        public void MoveTTo(float v) => this.ACS.Get<IAxisMotion>().MoveAxisTo(new[] { LogicAxis.T }, new double[] { v });

        /// <summary>
        /// v1 goes to X and v2 to Y by array position, so swapping the arguments swaps the two
        /// axes' targets.
        /// </summary>
        public void MoveXYTo(float v1, float v2) => this.ACS.Get<IAxisMotion>().MoveAxisTo(new[] { LogicAxis.X, LogicAxis.Y }, new double[] { v1, v2 });

        public void MoveXYZTo(float v1, float v2, float v3) =>
            this.ACS.Get<IAxisMotion>().MoveAxisTo(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, new double[] { v1, v2, v3 });

        /// <summary>
        /// Four axes in one request: v1 X, v2 Y, v3 Z, v4 T.
        /// </summary>
        public void MoveXYZTTo(float v1, float v2, float v3, float v4) =>
            this.ACS.Get<IAxisMotion>().MoveAxisTo(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T }, new double[] { v1, v2, v3, v4 });

        /// <summary>
        /// v goes to MoveAxisRelative instead of MoveAxisTo, with the same float-to-double widening
        /// as the absolute moves.
        /// </summary>
        public void RelMoveX(float v) => this.ACS.Get<IAxisMotion>().MoveAxisRelative(new[] { LogicAxis.X }, new double[] { v });

        public void RelMoveY(float v) => this.ACS.Get<IAxisMotion>().MoveAxisRelative(new[] { LogicAxis.Y }, new double[] { v });

        public void RelMoveZ(float v) => this.ACS.Get<IAxisMotion>().MoveAxisRelative(new[] { LogicAxis.Z }, new double[] { v });

        public void RelMoveT(float v) => this.ACS.Get<IAxisMotion>().MoveAxisRelative(new[] { LogicAxis.T }, new double[] { v });

        public void RelMoveXY(float v1, float v2) => this.ACS.Get<IAxisMotion>().MoveAxisRelative(new[] { LogicAxis.X, LogicAxis.Y }, new double[] { v1, v2 });

        public void RelMoveXYZ(float v1, float v2, float v3) =>
            this.ACS.Get<IAxisMotion>().MoveAxisRelative(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, new double[] { v1, v2, v3 });

        /// <summary>
        /// Same positional pairing as MoveXYZTTo: v1 X, v2 Y, v3 Z, v4 T.
        /// </summary>
        public void RelMoveXYZT(float v1, float v2, float v3, float v4) =>
            this.ACS.Get<IAxisMotion>().MoveAxisRelative(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T }, new double[] { v1, v2, v3, v4 });

        /// <summary>
        /// timeout defaults to 30_000 and is passed to WaitForMotionEnd unchanged. A Wait call
        /// names only its own axes, so after MoveXYZTTo use WaitXYZTDone: WaitXYZDone does not name
        /// T.
        /// </summary>
        public void WaitXDone(int timeout = 30_000) => this.ACS.Get<IAxisMotion>().WaitForMotionEnd(new[] { LogicAxis.X }, timeout);

        public void WaitYDone(int timeout = 30_000) => this.ACS.Get<IAxisMotion>().WaitForMotionEnd(new[] { LogicAxis.Y }, timeout);

        public void WaitZDone(int timeout = 30_000) => this.ACS.Get<IAxisMotion>().WaitForMotionEnd(new[] { LogicAxis.Z }, timeout);

        public void WaitXYDone(int timeout = 30_000) => this.ACS.Get<IAxisMotion>().WaitForMotionEnd(new[] { LogicAxis.X, LogicAxis.Y }, timeout);

        /// <summary>
        /// Covers X, Y and Z only, matching MoveXYZTo and RelMoveXYZ.
        /// </summary>
        public void WaitXYZDone(int timeout = 30_000) =>
            this.ACS.Get<IAxisMotion>().WaitForMotionEnd(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, timeout);

        public void WaitXYZTDone(int timeout = 30_000) =>
            this.ACS.Get<IAxisMotion>().WaitForMotionEnd(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T }, timeout);

        /// <summary>
        /// Enable and Disable come in the same axis groups as the moves, and each sends one request
        /// for its whole group.
        /// </summary>
        public void EnableX() => this.ACS.Get<IAxisMotion>().EnableAxis(new[] { LogicAxis.X });

        public void DisableX() => this.ACS.Get<IAxisMotion>().DisableAxis(new[] { LogicAxis.X });

        public void EnableY() => this.ACS.Get<IAxisMotion>().EnableAxis(new[] { LogicAxis.Y });

        public void DisableY() => this.ACS.Get<IAxisMotion>().DisableAxis(new[] { LogicAxis.Y });

        public void EnableZ() => this.ACS.Get<IAxisMotion>().EnableAxis(new[] { LogicAxis.Z });

        public void DisableZ() => this.ACS.Get<IAxisMotion>().DisableAxis(new[] { LogicAxis.Z });

        public void EnableT() => this.ACS.Get<IAxisMotion>().EnableAxis(new[] { LogicAxis.T });

        public void DisableT() => this.ACS.Get<IAxisMotion>().DisableAxis(new[] { LogicAxis.T });

        public void EnableXY() => this.ACS.Get<IAxisMotion>().EnableAxis(new[] { LogicAxis.X, LogicAxis.Y });

        public void DisableXY() => this.ACS.Get<IAxisMotion>().DisableAxis(new[] { LogicAxis.X, LogicAxis.Y });

        public void EnableXYZ() => this.ACS.Get<IAxisMotion>().EnableAxis(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });

        public void DisableXYZ() => this.ACS.Get<IAxisMotion>().DisableAxis(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });

        public void EnableXYZT() => this.ACS.Get<IAxisMotion>().EnableAxis(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T });

        public void DisableXYZT() => this.ACS.Get<IAxisMotion>().DisableAxis(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T });

        /// <summary>
        /// Halt takes the axes as separate arguments instead of an array, unlike the other
        /// IAxisMotion calls here.
        /// </summary>
        public void HaltX() => this.ACS.Get<IAxisMotion>().Halt(LogicAxis.X);

        public void HaltY() => this.ACS.Get<IAxisMotion>().Halt(LogicAxis.Y);

        public void HaltZ() => this.ACS.Get<IAxisMotion>().Halt(LogicAxis.Z);

        public void HaltT() => this.ACS.Get<IAxisMotion>().Halt(LogicAxis.T);

        public void HaltXY() => this.ACS.Get<IAxisMotion>().Halt(LogicAxis.X, LogicAxis.Y);

        public void HaltXYZ() => this.ACS.Get<IAxisMotion>().Halt(LogicAxis.X, LogicAxis.Y, LogicAxis.Z);

        public void HaltXYZT() => this.ACS.Get<IAxisMotion>().Halt(LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T);

        /// <summary>
        /// IsAxisEnabled answers one flag per axis asked. This form asks with one axis and returns
        /// index 0, so an empty answer would throw IndexOutOfRangeException.
        /// </summary>
        public bool IsXEnable() => this.ACS.Get<IAxisMotion>().IsAxisEnabled(new[] { LogicAxis.X })[0];

        public bool IsYEnable() => this.ACS.Get<IAxisMotion>().IsAxisEnabled(new[] { LogicAxis.Y })[0];

        public bool IsZEnable() => this.ACS.Get<IAxisMotion>().IsAxisEnabled(new[] { LogicAxis.Z })[0];

        public bool IsTEnable() => this.ACS.Get<IAxisMotion>().IsAxisEnabled(new[] { LogicAxis.T })[0];

        /// <summary>
        /// The flags follow the order of the request: [0] X, [1] Y.
        /// </summary>
        public bool[] IsXYEnable() => this.ACS.Get<IAxisMotion>().IsAxisEnabled(new[] { LogicAxis.X, LogicAxis.Y });

        public bool[] IsXYZEnable() => this.ACS.Get<IAxisMotion>().IsAxisEnabled(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });

        public bool[] IsXYZTEnable() => this.ACS.Get<IAxisMotion>().IsAxisEnabled(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T });

        /// <summary>
        /// The homed state is read the same way as the enabled state, one flag per axis asked,
        /// taking index 0 here.
        /// </summary>
        public bool IsXHome() => this.ACS.Get<IAxisMotion>().IsAxisHomed(new[] { LogicAxis.X })[0];

        public bool IsYHome() => this.ACS.Get<IAxisMotion>().IsAxisHomed(new[] { LogicAxis.Y })[0];

        public bool IsZHome() => this.ACS.Get<IAxisMotion>().IsAxisHomed(new[] { LogicAxis.Z })[0];

        public bool[] IsXYHome() => this.ACS.Get<IAxisMotion>().IsAxisHomed(new[] { LogicAxis.X, LogicAxis.Y });

        public bool[] IsXYZHome() => this.ACS.Get<IAxisMotion>().IsAxisHomed(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });

        /// <summary>
        /// The flags come back as [0] X, [1] Y, [2] Z, [3] T.
        /// </summary>
        public bool[] IsXYZTHome() => this.ACS.Get<IAxisMotion>().IsAxisHomed(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T });

        /// <summary>
        /// No coordinates are passed from here; the proxy decides where the load position is.
        /// </summary>
        public void MoveToLoadPosition() => this.ACS.Get<IAxisMotion>().MoveToLoadPosition();

        /// <summary>
        /// Asks the proxy each time; this class keeps no record of an earlier MoveToLoadPosition.
        /// </summary>
        public bool IsAtLoadPosition() => this.ACS.Get<IAxisMotion>().IsAtLoadPosition();
        #endregion

        #region Peg
        /// <summary>
        /// pulseWidth_m is in ms (ConfigurePEG's pulseWidth_ms).
        /// </summary>
        public void EnableYPeg(double startPoint, double endPoint, double interval, double pulseWidth_m)
        {
            // ConfigurePEG runs first and EnablePEG second. PegYConfig below does only the first
            // step, and DisableYPeg undoes only the second. Each step fetches IAxisMotionEngineer
            // separately.
            this.ACS.Get<IAxisMotionEngineer>().ConfigurePEG(LogicAxis.Y, startPoint, endPoint, interval, pulseWidth_m);
            this.ACS.Get<IAxisMotionEngineer>().EnablePEG(LogicAxis.Y);
        }

        public void DisableYPeg() => this.ACS.Get<IAxisMotionEngineer>().DisablePEG(LogicAxis.Y);

        /// <summary>
        /// Changes the Y PEG settings without calling EnablePEG or DisablePEG.
        /// </summary>
        public void PegYConfig(double startPoint, double endPoint, double interval, double pulseWidth_m) =>
            this.ACS.Get<IAxisMotionEngineer>().ConfigurePEG(LogicAxis.Y, startPoint, endPoint, interval, pulseWidth_m);

        /// <summary>
        /// The stage sets up PEG only from a start, an end, an interval and a pulse width
        /// (ConfigurePEG), and this call names none of them.
        /// </summary>
        public void PegXConfig() =>
            throw new NotSupportedException("PegXConfig: X PEG is set up with IAxisMotionEngineer.ConfigurePEG(LogicAxis.X, start, end, interval, pulseWidth_ms)");
        #endregion

        #region Motion Profile
        /// <summary>
        /// Profile values pass as double with no conversion or check, so their units and ranges are
        /// whatever SetVelocity accepts; new[] { v } is a double[] here.
        /// </summary>
        public void SetXVel(double v) => this.ACS.Get<IAxisMotionProfile>().SetVelocity(new[] { LogicAxis.X }, new[] { v });

        public void SetYVel(double v) => this.ACS.Get<IAxisMotionProfile>().SetVelocity(new[] { LogicAxis.Y }, new[] { v });

        public void SetZVel(double v) => this.ACS.Get<IAxisMotionProfile>().SetVelocity(new[] { LogicAxis.Z }, new[] { v });

        public void SetTVel(double v) => this.ACS.Get<IAxisMotionProfile>().SetVelocity(new[] { LogicAxis.T }, new[] { v });

        /// <summary>
        /// Pairs by position, as the moves do: v1 for X, v2 for Y.
        /// </summary>
        public void SetXYVel(double v1, double v2) => this.ACS.Get<IAxisMotionProfile>().SetVelocity(new[] { LogicAxis.X, LogicAxis.Y }, new[] { v1, v2 });

        public void SetXYZVel(double v1, double v2, double v3) =>
            this.ACS.Get<IAxisMotionProfile>().SetVelocity(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, new[] { v1, v2, v3 });

        /// <summary>
        /// Four values in X, Y, Z, T order, one velocity per axis.
        /// </summary>
        public void SetXYZTVel(double v1, double v2, double v3, double v4) =>
            this.ACS.Get<IAxisMotionProfile>().SetVelocity(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T }, new[] { v1, v2, v3, v4 });

        /// <summary>
        /// Acceleration goes through its own IAxisMotionProfile call, so setting it leaves the
        /// velocity call untouched.
        /// </summary>
        public void SetXAcc(double v) => this.ACS.Get<IAxisMotionProfile>().SetAcceleration(new[] { LogicAxis.X }, new[] { v });

        public void SetYAcc(double v) => this.ACS.Get<IAxisMotionProfile>().SetAcceleration(new[] { LogicAxis.Y }, new[] { v });

        public void SetZAcc(double v) => this.ACS.Get<IAxisMotionProfile>().SetAcceleration(new[] { LogicAxis.Z }, new[] { v });

        public void SetTAcc(double v) => this.ACS.Get<IAxisMotionProfile>().SetAcceleration(new[] { LogicAxis.T }, new[] { v });

        public void SetXYZAcc(double v1, double v2, double v3) =>
            this.ACS.Get<IAxisMotionProfile>().SetAcceleration(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, new[] { v1, v2, v3 });

        public void SetXYZTAcc(double v1, double v2, double v3, double v4) =>
            this.ACS.Get<IAxisMotionProfile>().SetAcceleration(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T }, new[] { v1, v2, v3, v4 });

        /// <summary>
        /// Jerk follows the same pattern as acceleration, one value per named axis.
        /// </summary>
        public void SetXJerk(double v) => this.ACS.Get<IAxisMotionProfile>().SetJerk(new[] { LogicAxis.X }, new[] { v });

        public void SetYJerk(double v) => this.ACS.Get<IAxisMotionProfile>().SetJerk(new[] { LogicAxis.Y }, new[] { v });

        public void SetZJerk(double v) => this.ACS.Get<IAxisMotionProfile>().SetJerk(new[] { LogicAxis.Z }, new[] { v });

        public void SetTJerk(double v) => this.ACS.Get<IAxisMotionProfile>().SetJerk(new[] { LogicAxis.T }, new[] { v });

        public void SetXYZJerk(double v1, double v2, double v3) =>
            this.ACS.Get<IAxisMotionProfile>().SetJerk(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, new[] { v1, v2, v3 });

        public void SetXYZTJerk(double v1, double v2, double v3, double v4) =>
            this.ACS.Get<IAxisMotionProfile>().SetJerk(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T }, new[] { v1, v2, v3, v4 });

        /// <summary>
        /// Returns element 0 of the one-element answer, the same shape that the setters send.
        /// </summary>
        public double GetXVel() => this.ACS.Get<IAxisMotionProfile>().GetVelocity(new[] { LogicAxis.X })[0];

        public double GetYVel() => this.ACS.Get<IAxisMotionProfile>().GetVelocity(new[] { LogicAxis.Y })[0];

        public double GetZVel() => this.ACS.Get<IAxisMotionProfile>().GetVelocity(new[] { LogicAxis.Z })[0];

        public double GetTVel() => this.ACS.Get<IAxisMotionProfile>().GetVelocity(new[] { LogicAxis.T })[0];

        /// <summary>
        /// Three values in X, Y, Z order.
        /// </summary>
        public double[] GetXYZVel() => this.ACS.Get<IAxisMotionProfile>().GetVelocity(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });

        public double[] GetXYZTVel() => this.ACS.Get<IAxisMotionProfile>().GetVelocity(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T });

        public double GetXAcc() => this.ACS.Get<IAxisMotionProfile>().GetAcceleration(new[] { LogicAxis.X })[0];

        public double GetYAcc() => this.ACS.Get<IAxisMotionProfile>().GetAcceleration(new[] { LogicAxis.Y })[0];

        public double GetZAcc() => this.ACS.Get<IAxisMotionProfile>().GetAcceleration(new[] { LogicAxis.Z })[0];

        public double GetTAcc() => this.ACS.Get<IAxisMotionProfile>().GetAcceleration(new[] { LogicAxis.T })[0];

        /// <summary>
        /// Three accelerations in X, Y, Z order.
        /// </summary>
        public double[] GetXYZAcc() => this.ACS.Get<IAxisMotionProfile>().GetAcceleration(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });

        public double[] GetXYZTAcc() => this.ACS.Get<IAxisMotionProfile>().GetAcceleration(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T });

        public double GetXJerk() => this.ACS.Get<IAxisMotionProfile>().GetJerk(new[] { LogicAxis.X })[0];

        public double GetYJerk() => this.ACS.Get<IAxisMotionProfile>().GetJerk(new[] { LogicAxis.Y })[0];

        public double GetZJerk() => this.ACS.Get<IAxisMotionProfile>().GetJerk(new[] { LogicAxis.Z })[0];

        public double GetTJerk() => this.ACS.Get<IAxisMotionProfile>().GetJerk(new[] { LogicAxis.T })[0];

        public double[] GetXYZJerk() => this.ACS.Get<IAxisMotionProfile>().GetJerk(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });

        /// <summary>
        /// Four jerks in X, Y, Z, T order.
        /// </summary>
        public double[] GetXYZTJerk() => this.ACS.Get<IAxisMotionProfile>().GetJerk(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T });
        #endregion

        #region Laser
        /// <summary>
        /// Each colour maps to one CNILaserColorChannel member, and OpenLaser and CloseLaser take
        /// only that channel.
        /// </summary>
        public void EnableRedLaser() => this.CNILaser.Get<ILaser>().OpenLaser(CNILaserColorChannel.CNILaserColorChannel_Red);

        public void DisableRedLaser() => this.CNILaser.Get<ILaser>().CloseLaser(CNILaserColorChannel.CNILaserColorChannel_Red);

        public void EnableGreenLaser() => this.CNILaser.Get<ILaser>().OpenLaser(CNILaserColorChannel.CNILaserColorChannel_Green);

        public void DisableGreenLaser() => this.CNILaser.Get<ILaser>().CloseLaser(CNILaserColorChannel.CNILaserColorChannel_Green);

        /// <summary>
        /// The power is truncated to a whole value, as the light channels send it.
        /// </summary>
        public void SetRedLaserPower(double power) => this.CNILaser.Get<ILaser>().SetPower(CNILaserColorChannel.CNILaserColorChannel_Red, (int)power);

        /// <summary>
        /// Same cast as the red setter: 42.7 becomes 42, and -0.5 becomes 0, since the cast
        /// truncates toward zero. Values outside the int range are not clamped here.
        /// </summary>
        public void SetGreenLaserPower(double power) => this.CNILaser.Get<ILaser>().SetPower(CNILaserColorChannel.CNILaserColorChannel_Green, (int)power);
        #endregion
    }
}
