/*
 * Updates channel positions, starts a status switch and waits for it, by default up to 30000 ms.
 */
namespace BelteVik.Instrument.Channel
{
    public interface IChannelStatusOper
    {
        void UpdatePositions(float[] positions);
        void SwitchStatus();
        SwitchStatusInfo WaitSwitchStatusDone(long timeout_ms = 30000); 
    }
}
