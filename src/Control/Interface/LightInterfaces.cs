/*
 * Light source contracts. IIllumination sets per-color exposure, polarity, power, trigger delay
 * and debounce, and raises InvalidTrigger. ILED is implemented by the serial LED driver in this
 * document. ILaser works per CNI color channel. ILight only switches a light and sets its power.
 */
using System.Collections.Generic;

namespace BelteVik.Control.Interface
{
    public interface IIllumination
    {
        void SetExposureTime(IlluminationColor sourceColor, ushort exposureTime);
        void Open(IlluminationColor sourceColor, byte level);
        void Init();
        void SetIlluminationParameters(IlluminationColor sourceColor, SignalPolarity polarity, IList<double> exposureTimes, IList<double> power);
        /// <summary>
        /// Each Get method returns through out parameters the same values its Set counterpart
        /// takes.
        /// </summary>
        void GetIlluminationParameters(out IlluminationColor sourceColor, out SignalPolarity polarity, out IList<double> exposureTimes, out IList<double> power);
        void SetIlluminationParameters(SignalPolarity polarity, IList<double> exposureTimes, IList<double> power);
        void GetIlluminationParameters(out SignalPolarity polarity, out IList<double> exposureTimes, out IList<double> power);
        void SetIlluminationOnOff(IlluminationColor sourceColor, SignalPolarity polarity, bool lightOnOff, IList<double> laserPowerVoltage);
        void GetIlluminationOnOff(out IlluminationColor sourceColor, out SignalPolarity polarity, out bool lightOnOff, out IList<double> laserPowerVoltage);
        void SetDelayTrigger(double delayExposure);
        /// <summary>
        /// The delay and debounce getters return nullable values through out parameters, so a
        /// result may come back empty.
        /// </summary>
        void GetDelayTrigger(out double? delayExposure);
        void SetDebounce(byte debounce);
        void GetDebounce(out byte? debounce, out byte? debounceAutoTuned);
        bool Arm { get; set; }
        event InvalidTriggerEventHanle InvalidTrigger;
    }

    public interface ILED
    {
        USHIOStatusUnit GetUnitStatus();
        USHIOStatusLed GetLedStatus();
        bool LightOn();
        bool LightOff();
        string GetFirmwareVirsion();
        string GetSerailNumber();
        bool IncreaseIntensity();
        bool DecreaseIntensity();
        /// <summary>
        /// tensity defaults to 50. The serial LED driver accepts 10 to 100 and returns false
        /// without sending anything for other values.
        /// </summary>
        bool SetIntensity(int tensity = 50);
    }

    public interface ILaser
    {
        bool OpenLaser(CNILaserColorChannel channel);
        bool CloseLaser(CNILaserColorChannel channel);
        /// <summary>
        /// Returns a bool and also passes state out through a parameter, so the caller gets two
        /// separate booleans.
        /// </summary>
        bool IsOpenLaser(CNILaserColorChannel channel, out bool state);
        bool SetPower(CNILaserColorChannel channel, int power);
        bool GetPower(CNILaserColorChannel channel, out int power);
    }

    public interface ILight
    {
        bool OpenLight();
        bool OffLight();
        bool SetPower(int power);
    }
}
