/*
 * Declares motion and laser control for a stage with X, Y, Z and T axes. It covers homing,
 * absolute and relative moves, waits for motion to end, and enable, disable and halt calls. It
 * also has status queries, position-triggered pulses, velocity, acceleration and jerk profiles,
 * and red and green laser control. Moves and waits are declared as separate calls.
 */
namespace BelteVik.Instrument.Interface
{
	public interface IOmicDev
    {
        #region BaseControl
        void HomeX();

        void HomeY();

        void HomeZ();

        void HomeT();

        void HomeXYZ();

        /// <summary>
        /// The To methods take target positions, while the RelMove methods take offsets.
        /// </summary>
        void MoveXTo(float v);

        void MoveYTo(float v);

        void MoveZTo(float v);

        void MoveTTo(float v);

        void MoveXYTo(float v1, float v2);

        void MoveXYZTo(float v1, float v2, float v3);

        void MoveXYZTTo(float v1, float v2, float v3, float v4);

        void RelMoveX(float v);

        void RelMoveY(float v);

        void RelMoveZ(float v);

        void RelMoveT(float v);

        void RelMoveXY(float v1, float v2);

        void RelMoveXYZ(float v1, float v2, float v3);

        void RelMoveXYZT(float v1, float v2, float v3, float v4);

        /// <summary>
        /// Every Wait method defaults its timeout to 30,000, and the parameter name does not state
        /// its unit.
        /// </summary>
        void WaitXDone(int timeout = 30_000);

        void WaitYDone(int timeout = 30_000);

        void WaitZDone(int timeout = 30_000);

        void WaitXYDone(int timeout = 30_000);

        void WaitXYZDone(int timeout = 30_000);

        void WaitXYZTDone(int timeout = 30_000);

        void EnableX();

        void DisableX();

        void EnableY();

        void DisableY();

        void EnableZ();

        void DisableZ();

        void EnableT();

        void DisableT();

        void EnableXY();

        void DisableXY();

        void EnableXYZ();

        void DisableXYZ();

        void EnableXYZT();

        void DisableXYZT();

        void HaltX();

        void HaltY();

        void HaltZ();

        void HaltT();

        void HaltXY();

        void HaltXYZ();

        void HaltXYZT();

        /// <summary>
        /// The single-axis queries return one bool and the grouped ones return an array of bools.
        /// </summary>
        bool IsXEnable();

        bool IsYEnable();

        bool IsZEnable();

        bool IsTEnable();

        bool[] IsXYEnable();

        bool[] IsXYZEnable();

        bool[] IsXYZTEnable();

        bool IsXHome();

        bool IsYHome();

        bool IsZHome();

        bool[] IsXYHome();

        bool[] IsXYZHome();

        bool[] IsXYZTHome();

        /// <summary>
        /// MoveToLoadPosition and IsAtLoadPosition pair a move with a check of where the stage is.
        /// </summary>
        void MoveToLoadPosition();
        bool IsAtLoadPosition();
        #endregion

        #region Peg
        /// <summary>
        /// EnableYPeg and PegYConfig take the same four values: start and end points, the interval
        /// between pulses and a pulse width, while PegXConfig takes none.
        /// </summary>
        void  EnableYPeg(double startPoint, double endPoint, double interval, double pulseWidth_m);

        void DisableYPeg();

        void PegYConfig(double startPoint, double endPoint, double interval, double pulseWidth_m);

        void PegXConfig();
        #endregion

        #region Motion Profile
        /// <summary>
        /// Setters come per axis and in grouped forms with one value per named axis, and the getter
        /// region mirrors them, returning arrays for the grouped forms.
        /// </summary>
        void SetXVel(double v);

        void SetYVel(double v);

        void SetZVel(double v);

        void SetTVel(double v);

        void SetXYVel(double v1, double v2);

        void SetXYZVel(double v1, double v2, double v3);

        void SetXYZTVel(double v1, double v2, double v3, double v4);

        void SetXAcc(double v);

        void SetYAcc(double v);
        void SetZAcc(double v);

        void SetTAcc(double v);

        void SetXYZAcc(double v1, double v2, double v3);

        void SetXYZTAcc(double v1, double v2, double v3, double v4);

        void SetXJerk(double v);

        void SetYJerk(double v);

        void SetZJerk(double v);

        void SetTJerk(double v);

        void SetXYZJerk(double v1, double v2, double v3);

        void SetXYZTJerk(double v1, double v2, double v3, double v4);

        #region GetMotion Profile
        double GetXVel();

        double GetYVel();

        double GetZVel();

        double GetTVel();

        double[] GetXYZVel();

        double[] GetXYZTVel();

        double GetXAcc();

        double GetYAcc();

        double GetZAcc();


        double GetTAcc();


        double[] GetXYZAcc();


        double[] GetXYZTAcc();


        double GetXJerk();


        double GetYJerk();


        double GetZJerk();


        double GetTJerk();


        double[] GetXYZJerk();


        double[] GetXYZTJerk();
        #endregion 

        #endregion

        #region Laser
        /// <summary>
        /// Each laser has its own enable, disable and power call, and the signatures do not state
        /// the range of the power value.
        /// </summary>
        void EnableRedLaser();

        void DisableRedLaser();

        void EnableGreenLaser();

        void DisableGreenLaser();

        void SetRedLaserPower(double power);

        void SetGreenLaserPower(double power);
        #endregion
    }
}
