// Stand-in for the cable from the stage controller's position-event (PEG) output to the frame
// grabber's trigger input: the ACS stand-in pulses it at each position event, and a Coaxlink
// camera stand-in with its trigger on takes one line per pulse (times its trigger rescaler).
using System;

namespace StandIns
{
    public static class TriggerCable
    {
        public static event Action Pulse;

        public static void Fire()
        {
            Pulse?.Invoke();
        }
    }
}
