// Stand-in for the Sugaar CUBE LED fiber-optic light source on its serial line, as
// VSugaarCUBELEDFiberoptic talks to it. "+" and "-" switch the LED on and off, "^" and "v" raise
// and lower the intensity by one percent, "NN\r" sets it (0-100): these answer nothing when
// accepted. "###z" answers the unit type (1 = white), "###x" the LED state ("+" on, "l" off), "?"
// the firmware version ("V..."), "#\r" the 10-character serial number. Answers end with CR LF;
// anything else is answered "E".
using System.Linq;

namespace BelteVik.Stubs.Devices
{
    public class CubeLed : PtyDevice
    {
        public const string Version = "V1.02", SerialNumber = "CUBE000417";
        public bool On;
        public int Intensity = 50;

        private string _pending = "";

        public CubeLed(string link) : base(link) { }

        protected override void Receive(byte b)
        {
            string p = _pending + (char)b;
            _pending = "";
            if (p == "\r" || p == "\n")
                return;
            if (p.All(char.IsDigit) || "###".StartsWith(p))
            {
                _pending = p;
                return;
            }
            int value;
            if (p == "+")
                On = true;
            else if (p == "-")
                On = false;
            else if (p == "^")
                Intensity = System.Math.Min(100, Intensity + 1);
            else if (p == "v")
                Intensity = System.Math.Max(0, Intensity - 1);
            else if (p.EndsWith("\r") && int.TryParse(p.TrimEnd('\r'), out value) && value <= 100)
                Intensity = value;
            else if (p == "###z")
                Send("1\r\n");
            else if (p == "###x")
                Send(On ? "+\r\n" : "l\r\n");
            else if (p == "?")
                Send(Version + "\r\n");
            else if (p == "#\r")
                Send(SerialNumber + "\r\n");
            else
                Send("E\r\n");
        }
    }
}
