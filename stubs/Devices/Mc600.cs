// Stand-in for the MC600 slider motor controller (axes X, Y, Z, T) on its serial line, as
// VMC600Controller talks to it: "Command axis,value" lines ending in CR, answered with "OK", "E01"
// (unknown command) or "E02" (bad parameter); "Position? X" answers "X unit,position,OK"; a move,
// home or stop answers "OK" at once and "X position,OK" when the axis has come to rest. Positions
// are in mm; a move takes the time of a trapezoidal profile at the axis speed and acceleration.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BelteVik.Stubs.Devices
{
    public class Mc600 : LineDevice
    {
        /// <summary>Time the controller takes to report an axis in position after it stops.</summary>
        private const int SettleMs = 100;
        /// <summary>Distance between the axes' home switches, the first one this far past zero.</summary>
        private const double HomeSwitchMm = 0.5;

        public class Axis
        {
            public readonly string Name;
            /// <summary>Last value of each Set command, e.g. Settings["SetSpeed"] = "12".</summary>
            public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
            public double From, To;
            public DateTime Start, End;
            public Timer Done;

            public Axis(string name)
            {
                Name = name;
                Settings["SetUnit"] = "m";
                Settings["SetSpeed"] = "10";
                Settings["SetAccSpeed"] = "100";
                Settings["SetHomeSpeed"] = "10";
            }

            public double Setting(string name) => double.Parse(Settings[name], CultureInfo.InvariantCulture);

            public double Position
            {
                get
                {
                    double span = (End - Start).TotalSeconds;
                    double done = span <= 0 ? 1 : Math.Min(1, (DateTime.UtcNow - Start).TotalSeconds / span);
                    return From + (To - From) * done;
                }
            }

            public bool Moving => DateTime.UtcNow < End;
        }

        public readonly Dictionary<string, Axis> Axes = new[] { "X", "Y", "Z", "T" }.ToDictionary(n => n, n => new Axis(n));

        public Mc600(string link) : base(link) { }

        private static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        protected override void Line(string line)
        {
            int space = line.IndexOf(' ');
            string cmd = space < 0 ? line : line.Substring(0, space);
            string[] args = space < 0 ? new string[0] : line.Substring(space + 1).Split(',');
            if (cmd == "Hello")
            {
                Send("OK\r");
                return;
            }
            if (cmd == "loaddefault")
            {
                foreach (var name in Axes.Keys.ToList())
                    Axes[name] = new Axis(name);
                Send("OK\r");
                return;
            }
            if (cmd == "GonAxisHome")
            {
                var selected = Axes.Values.Where((a, i) => i < args.Length && args[i].Trim() == "Y").ToList();
                Send("OK\r");
                // The reference run drives each axis onto its home switch and back to zero; the
                // switches sit HomeSwitchMm apart past zero, so the axes come to rest one by one.
                foreach (var axis in selected)
                    Move(axis, 0, axis.Setting("SetHomeSpeed"), 2 * HomeSwitchMm * (Axes.Keys.ToList().IndexOf(axis.Name) + 1));
                return;
            }
            bool known = cmd == "Position?" || cmd == "GoPosition" || cmd == "GoHome" || cmd == "GoOrigion"
                || cmd == "STOP" || (cmd.StartsWith("Set") && args.Length == 2);
            Axis ax;
            if (!known || args.Length == 0 || !Axes.TryGetValue(args[0].Trim(), out ax))
            {
                Send(known ? "E02\r" : "E01\r");
                return;
            }
            double value;
            switch (cmd)
            {
                case "Position?":
                    Send(string.Format("{0} {1},{2},OK\r", ax.Name, ax.Settings["SetUnit"], Num(ax.Position)));
                    return;
                case "GoPosition":
                    // axis, work state O|C, A(bsolute)|R(elative), P(ositive)|N(egative), distance
                    if (args.Length != 5 || !double.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                        || (args[2] != "A" && args[2] != "R") || (args[3] != "P" && args[3] != "N"))
                    {
                        Send("E02\r");
                        return;
                    }
                    double signed = args[3] == "P" ? value : -value;
                    Send("OK\r");
                    Move(ax, args[2] == "A" ? signed : ax.Position + signed, ax.Setting("SetSpeed"));
                    return;
                case "GoHome":
                case "GoOrigion":
                    Send("OK\r");
                    Move(ax, 0, ax.Setting("SetHomeSpeed"));
                    return;
                case "STOP":
                    Send("OK\r");
                    Move(ax, ax.Position, 1);
                    return;
            }
            bool isRate = cmd == "SetSpeed" || cmd == "SetAccSpeed" || cmd == "SetHomeSpeed" || cmd == "SetInitSpeed";
            if (isRate && !(double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0))
            {
                Send("E02\r");
                return;
            }
            ax.Settings[cmd] = args[1].Trim();
            Send("OK\r");
        }

        /// <summary>
        /// Starts the axis towards target (a running move stops where it is) and sends the
        /// completion frame once it is at rest.
        /// </summary>
        private void Move(Axis ax, double target, double speed, double search = 0)
        {
            ax.Done?.Dispose();
            double from = ax.Position;
            double distance = Math.Abs(target - from) + search, acc = ax.Setting("SetAccSpeed");
            double seconds = distance >= speed * speed / acc ? distance / speed + speed / acc : 2 * Math.Sqrt(distance / acc);
            ax.From = from;
            ax.To = target;
            ax.Start = DateTime.UtcNow;
            ax.End = ax.Start.AddSeconds(seconds);
            ax.Done = new Timer(_ =>
            {
                lock (this)
                    Send(string.Format("{0} {1},OK\r", ax.Name, Num(ax.To)));
            }, null, (int)(seconds * 1000) + SettleMs, Timeout.Infinite);
        }
    }
}
