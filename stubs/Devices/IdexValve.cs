// Stand-in for the IDEX selection valve with a UART line, as VIdexUartValve talks to it in line mode:
// commands end in CR. "M" homes the valve to port 1, "Pxx" (or "+xx"/"-xx", turning one way or the
// other) goes to port xx (hex), answered by an empty line; "S" answers the port in hex, or the
// error code while an error stands; "E" answers the error code (00 none, 42 positioning error for
// a port the valve does not have, 4D command error); "R" answers the firmware version.
using System.Globalization;

namespace BelteVik.Stubs.Devices
{
    public class IdexValve : LineDevice
    {
        public const string Firmware = "5041";
        public int Ports = 10;
        public int Position = 1;
        public int Error;

        public IdexValve(string link) : base(link) { }

        protected override void Line(string line)
        {
            char cmd = line[0];
            int port;
            if (line == "M")
            {
                Position = 1;
                Error = 0;
                Send("\r");
            }
            else if ((cmd == 'P' || cmd == '+' || cmd == '-') && int.TryParse(line.Substring(1), NumberStyles.HexNumber, null, out port))
            {
                if (port >= 1 && port <= Ports)
                {
                    Position = port;
                    Error = 0;
                }
                else
                    Error = 0x42;
                Send("\r");
            }
            else if (line == "S")
                Send((Error != 0 ? Error : Position).ToString("X2") + "\r");
            else if (line == "E")
                Send(Error.ToString("X2") + "\r");
            else if (line == "R")
                Send(Firmware + "\r");
            else
            {
                Error = 0x4D;
                Send("\r");
            }
        }
    }
}
