/*
 * Switches a channel's light on or off and sets its power as a percent.
 */
namespace BelteVik.Instrument.Channel
{
    public interface IChannelLightOper
    {
        void LightOn();

        void LightOff();

        void SetPower(double percent);
    }
}
