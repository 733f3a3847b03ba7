// Stand-in for a Cavro XMP 6000 / XLP 6000 syringe pump (address 1, 6000 steps full stroke, a
// two-way valve i/o) on its serial line, as VCavroXMP6KPump and VCavroXLP6KPump talk to it: a
// command is "/1" + command + CR, an action ends in "R". The answer is "/0", a status byte, data,
// ETX CR LF; the status is 0x40, plus 0x20 when the pump is idle, plus the error code of the
// command: 2 invalid command, 3 invalid operand, 7 not initialized, 15 command overflow (an action
// other than H while the plunger moves). Actions: Y, W, Z... initialise (plunger to 0), w...
// initialises the valve (to i), I and O turn the valve, A<n> moves the plunger to step n at the
// speed set by V<n> (steps per second), N<n> sets the step mode, H stops the plunger where it is.
// Queries: ? the plunger step, ?6 the valve (i/o), Q the status, & the firmware version.
using System;

namespace BelteVik.Stubs.Devices
{
    public class CavroPump : LineDevice
    {
        public const int FullStroke = 6000;
        public const string Firmware = "XP6000 5.1";

        public bool Initialized;
        public char Valve = 'i';
        public int Speed = 1400, StepMode;

        private int _from, _to;
        private DateTime _start, _end;

        public CavroPump(string link) : base(link) { }

        public bool Busy => DateTime.UtcNow < _end;

        public int Plunger
        {
            get
            {
                double span = (_end - _start).TotalSeconds;
                double done = span <= 0 ? 1 : Math.Min(1, (DateTime.UtcNow - _start).TotalSeconds / span);
                return _from + (int)((_to - _from) * done);
            }
            set { _from = _to = value; _end = _start; }
        }

        protected override void Line(string line)
        {
            if (!line.StartsWith("/1"))
                return;
            string body = line.Substring(2);
            string data = "";
            int error = 0;
            if (body == "?")
                data = Plunger.ToString();
            else if (body == "?6")
                data = Valve.ToString();
            else if (body == "&")
                data = Firmware;
            else if (body != "Q")
                error = Execute(body.EndsWith("R") ? body.Substring(0, body.Length - 1) : body);
            Send("/0" + (char)(0x40 | (Busy ? 0 : 0x20) | error) + data + "\x03\r\n");
        }

        private int Execute(string cmd)
        {
            if (cmd == "")
                return 2;
            char op = cmd[0];
            string operand = cmd.Substring(1);
            int n = 0;
            bool number = int.TryParse(operand, out n);
            if (op == 'H')
            {
                Plunger = Plunger;
                return 0;
            }
            if (Busy)
                return 15;
            switch (op)
            {
                case 'Y':
                case 'W':
                case 'Z':
                    Plunger = 0;
                    Initialized = true;
                    return 0;
                case 'w':
                    Valve = 'i';
                    return 0;
                case 'I':
                case 'O':
                    if (operand != "")
                        return 3;
                    Valve = char.ToLower(op);
                    return 0;
                case 'V':
                    if (!number || n < 1 || n > FullStroke)
                        return 3;
                    Speed = n;
                    return 0;
                case 'N':
                    if (!number || n < 0 || n > 2)
                        return 3;
                    StepMode = n;
                    return 0;
                case 'A':
                    if (!number || n < 0 || n > FullStroke)
                        return 3;
                    if (!Initialized)
                        return 7;
                    _from = Plunger;
                    _to = n;
                    _start = DateTime.UtcNow;
                    _end = _start.AddSeconds(Math.Abs(_to - _from) / (double)Speed);
                    return 0;
                default:
                    return 2;
            }
        }
    }
}
