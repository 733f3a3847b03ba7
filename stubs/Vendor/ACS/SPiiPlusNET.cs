// Stand-in for the ACS Motion Control SPiiPlus .NET library (ACS.SPiiPlusNET), which is not served,
// and for the controller it talks to: axes 0-7 with enable, point-to-point moves that take real time
// under velocity, acceleration, deceleration and jerk, halt, feedback position, incremental position
// events (PEG), digital outputs, and the programs the instrument keeps on the controller: the homing
// routine of the program buffers and the autofocus / map-focus servo of Z with its reflection sensor.
// Only the members VACSControllerXYZ calls. A connection reaches the simulated controller of this
// machine (a loopback address); Simulation.Controller.At(address) shows the PEG pulses it gave.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using ACS.SPiiPlusNET.Simulation;

namespace ACS.SPiiPlusNET
{
    /// <summary>Program buffers of the controller.</summary>
    public enum ProgramBuffer
    {
        ACSC_NONE = -1,
        ACSC_BUFFER_0 = 0,
        ACSC_BUFFER_1 = 1,
        ACSC_BUFFER_2 = 2,
        ACSC_BUFFER_3 = 3,
        ACSC_BUFFER_4 = 4,
        ACSC_BUFFER_5 = 5,
        ACSC_BUFFER_6 = 6,
        ACSC_BUFFER_7 = 7,
        ACSC_BUFFER_8 = 8,
        ACSC_BUFFER_9 = 9,
    }

    public enum Axis
    {
        ACSC_NONE = -1,
        ACSC_AXIS_0 = 0,
        ACSC_AXIS_1 = 1,
        ACSC_AXIS_2 = 2,
        ACSC_AXIS_3 = 3,
        ACSC_AXIS_4 = 4,
        ACSC_AXIS_5 = 5,
        ACSC_AXIS_6 = 6,
        ACSC_AXIS_7 = 7,
    }

    [Flags]
    public enum MotionFlags
    {
        ACSC_NONE = 0,
        ACSC_AMF_RELATIVE = 0x2,
        ACSC_AMF_VELOCITY = 0x4,
    }

    [Flags]
    public enum MotorStates
    {
        ACSC_NONE = 0,
        ACSC_MST_ENABLE = 0x1,
        ACSC_MST_INPOS = 0x10,
        ACSC_MST_MOVE = 0x20,
    }

    public class ACSException : Exception
    {
        public ACSException(string message) : base(message) { }
    }

    public class Api
    {
        private Controller _Controller;

        private Controller C
        {
            get
            {
                if (_Controller == null)
                    throw new ACSException("No communication with a controller");
                return _Controller;
            }
        }

        public void OpenCommEthernetTCP(string address, int port)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip) || !IPAddress.IsLoopback(ip))
                throw new ACSException(string.Format("No controller answers at {0}:{1}", address, port));
            _Controller = Controller.At(address);
            _Controller.Attach();
        }

        public void CloseComm()
        {
            if (_Controller != null)
                _Controller.Detach();
            _Controller = null;
        }

        public void Enable(Axis axis) => C.Enable((int)axis, true);
        public void Disable(Axis axis) => C.Enable((int)axis, false);
        public MotorStates GetMotorState(Axis axis) => C.State((int)axis);
        public void ToPoint(MotionFlags flags, Axis axis, double point) =>
            C.ToPoint((int)axis, point, 0, (flags & MotionFlags.ACSC_AMF_RELATIVE) != 0);
        public void ExtToPoint(MotionFlags flags, Axis axis, double point, double velocity, double endVelocity) =>
            C.ToPoint((int)axis, point, (flags & MotionFlags.ACSC_AMF_VELOCITY) != 0 ? velocity : 0, (flags & MotionFlags.ACSC_AMF_RELATIVE) != 0);
        public void Halt(Axis axis) => C.Halt((int)axis);
        public void WaitMotionEnd(Axis axis, int timeout) => C.WaitMotionEnd((int)axis, timeout);
        public double GetFPosition(Axis axis) => C.Position((int)axis);

        public void SetVelocity(Axis axis, double velocity) { lock (C.Lock) C.Ax((int)axis).Vel = velocity; }
        public double GetVelocity(Axis axis) { lock (C.Lock) return C.Ax((int)axis).Vel; }
        public void SetAcceleration(Axis axis, double acceleration) { lock (C.Lock) C.Ax((int)axis).Acc = acceleration; }
        public double GetAcceleration(Axis axis) { lock (C.Lock) return C.Ax((int)axis).Acc; }
        public void SetDeceleration(Axis axis, double deceleration) { lock (C.Lock) C.Ax((int)axis).Dec = deceleration; }
        public void SetJerk(Axis axis, double jerk) { lock (C.Lock) C.Ax((int)axis).Jerk = jerk; }
        public double GetJerk(Axis axis) { lock (C.Lock) return C.Ax((int)axis).Jerk; }

        public object ReadVariable(string variable, ProgramBuffer nBuf = ProgramBuffer.ACSC_NONE) => C.Read(variable, (int)nBuf);
        public void WriteVariable(object value, string variable, ProgramBuffer nBuf = ProgramBuffer.ACSC_NONE) => C.Write(value, variable, (int)nBuf);
        /// <summary>Every program buffer holds the homing routine; a null label runs it from its start.</summary>
        public void RunBuffer(ProgramBuffer buffer, string label) => C.RunHoming((int)buffer);
        public void WaitProgramEnd(ProgramBuffer buffer, int timeout) => C.WaitProgramEnd((int)buffer, timeout);

        public void PegInc(MotionFlags flags, Axis axis, double width, double firstPoint, double interval, double lastPoint) =>
            C.PegInc((int)axis, width, firstPoint, interval, lastPoint);
        public void StartPegNT(Axis axis) => C.Peg((int)axis, true);
        public void StopPegNT(Axis axis) => C.Peg((int)axis, false);

        public void SetOutput(int port, int bit, int value)
        {
            lock (C.Lock)
                C.Outputs[port] = value != 0 ? C.Outputs[port] | (1 << bit) : C.Outputs[port] & ~(1 << bit);
        }
    }
}

namespace ACS.SPiiPlusNET.Simulation
{
    /// <summary>
    /// The simulated controller at one address. It stays powered for the whole process and
    /// advances about every millisecond while a connection is open. Positions are in mm.
    /// </summary>
    public class Controller
    {
        private static readonly Dictionary<string, Controller> _At = new Dictionary<string, Controller>();
        private static readonly Stopwatch _Clock = Stopwatch.StartNew();

        public static Controller At(string address)
        {
            lock (_At)
            {
                Controller c;
                if (!_At.TryGetValue(address, out c))
                    _At[address] = c = new Controller();
                return c;
            }
        }

        /// <summary>The positions at which the PEG of the axis pulsed since it was last configured.</summary>
        public List<double> PegPulses(int axis)
        {
            lock (Lock)
                return new List<double>(Ax(axis).Pulses);
        }

        // The instrument: X, Y and Z on axes 0, 1 and 2. Each axis has its home switch at mechanical
        // 0 (closed below it) and an encoder index every millimetre from 0.3 mm; at power-up the
        // feedback reads 0 wherever the axis stands. A slide lies under the objective, and the
        // reflection sensor on the objective gives a sum that falls off away from its surface and a
        // difference that grows with the distance to it.
        private const int X = 0, Y = 1, Z = 2;
        private const double IndexPitch = 1.0, IndexPhase = 0.3;
        private static readonly double[] PowerUp = { 3.7, 2.9, 1.3, 0.8, 0, 0, 0, 0 };
        private static double Surface(double x, double y) => -3.4 + 0.002 * x + 0.001 * y;

        internal readonly object Lock = new object();
        internal readonly int[] Outputs = new int[8];
        private readonly AxisState[] _Axes = new AxisState[8];
        private readonly Dictionary<string, object> _Globals = new Dictionary<string, object>();
        private readonly Dictionary<string, object>[] _BufferVars = new Dictionary<string, object>[10];
        /// <summary>The axis each buffer is homing, -1 while it does not run.</summary>
        private readonly int[] _Homing = new int[10];
        private int _Connections;
        private Thread _Thread;
        private ManualResetEvent _Stop;
        private double _LastTick;

        private Controller()
        {
            for (int i = 0; i < _Axes.Length; i++)
                _Axes[i] = new AxisState { Origin = PowerUp[i] };
            // the variables the controller's programs declare
            foreach (string name in new[] { "AFEnable", "AFMode", "AFTarget", "AFDeadband", "AFGain", "AFPolarity", "AFMinVoltage",
                "AFGain2", "AFLevel2", "AFTargetPos", "AFSignal", "AFSum", "AFDiff",
                "MapEnable", "MapY0", "MapYN", "MapZ0", "MapZN", "MapCnt", "MapTarget" })
                _Globals[name] = 0.0;
            _Globals["MapZ"] = new double[200];
            for (int b = 0; b < _BufferVars.Length; b++)
            {
                _BufferVars[b] = new Dictionary<string, object>();
                foreach (string name in new[] { "HomeAxis", "HomeVel", "HomeOffset", "HomeCommut", "HomeStepOverIndex", "HomeToIndex", "HomeDone" })
                    _BufferVars[b][name] = 0.0;
                _Homing[b] = -1;
            }
        }

        internal static double Now => _Clock.Elapsed.TotalSeconds;

        internal class AxisState
        {
            public bool Enabled;
            /// <summary>Mechanical position at which the feedback reads 0.</summary>
            public double Origin;
            /// <summary>Feedback position while no motion runs, and where the next one starts.</summary>
            public double Rest;
            public Motion Motion;
            public readonly Queue<Plan> Queue = new Queue<Plan>();
            public double Vel = 10, Acc = 100, Dec = 100, Jerk = 1000;
            /// <summary>Feedback position at the last tick.</summary>
            public double Last;
            public bool PegArmed;
            public double PegFirst, PegInterval, PegLast, PegWidth;
            public int PegNext;
            public readonly List<double> Pulses = new List<double>();

            public double Position(double now) => Motion == null ? Rest : Motion.At(now);
            public bool Moving => Motion != null || Queue.Count > 0;
            public double PlannedEnd => Queue.Count > 0 ? Queue.Last().Target : Motion != null ? Motion.End : Rest;
        }

        internal class Plan
        {
            public double Target, Vel;
            public Action Done;
        }

        internal class Motion
        {
            public double T0, Duration, End;
            /// <summary>Position at a time since the start.</summary>
            public Func<double, double> Path;
            public Action Done;

            public double At(double now) => now - T0 >= Duration ? End : Path(now - T0);
        }

        internal AxisState Ax(int axis)
        {
            if (axis < 0 || axis >= _Axes.Length)
                throw new ACSException("Invalid axis " + axis);
            return _Axes[axis];
        }

        internal void Attach()
        {
            lock (Lock)
            {
                _Connections++;
                if (_Thread != null)
                    return;
                _LastTick = Now;
                ManualResetEvent stop = _Stop = new ManualResetEvent(false);
                _Thread = new Thread(() => { while (!stop.WaitOne(1)) Tick(); }) { IsBackground = true, Name = "ACS controller" };
                _Thread.Start();
            }
        }

        internal void Detach()
        {
            Thread t = null;
            lock (Lock)
            {
                if (--_Connections > 0)
                    return;
                _Stop.Set();
                t = _Thread;
                _Thread = null;
            }
            t.Join();
        }

        internal void Enable(int axis, bool on)
        {
            lock (Lock)
            {
                AxisState x = Ax(axis);
                // disabling kills the motion where it stands
                if (!on)
                    Kill(axis, Now);
                x.Enabled = on;
            }
        }

        internal MotorStates State(int axis)
        {
            lock (Lock)
            {
                AxisState x = Ax(axis);
                return (x.Enabled ? MotorStates.ACSC_MST_ENABLE : 0) | (x.Moving ? MotorStates.ACSC_MST_MOVE : MotorStates.ACSC_MST_INPOS);
            }
        }

        internal double Position(int axis)
        {
            lock (Lock)
                return Ax(axis).Position(Now);
        }

        /// <summary>A move given while the axis moves runs after the moves before it.</summary>
        internal void ToPoint(int axis, double point, double vel, bool relative)
        {
            lock (Lock)
            {
                AxisState x = Ax(axis);
                if (!x.Enabled)
                    throw new ACSException("Axis " + axis + ": the motor is disabled");
                x.Queue.Enqueue(new Plan { Target = relative ? x.PlannedEnd + point : point, Vel = vel > 0 ? vel : x.Vel });
                if (x.Motion == null)
                    StartNext(x, Now);
            }
        }

        /// <summary>Ends the motion and the moves queued after it, decelerating at DEC.</summary>
        internal void Halt(int axis)
        {
            lock (Lock)
            {
                AxisState x = Ax(axis);
                AbortHoming(axis);
                x.Queue.Clear();
                if (x.Motion == null)
                    return;
                double now = Now, p = x.Position(now), v = (p - x.Motion.At(now - 0.001)) / 0.001;
                double dec = x.Dec, td = Math.Abs(v) / dec;
                x.Rest = p;
                x.Motion = new Motion { T0 = now, Duration = td, End = p + v * td / 2, Path = t => p + v * t - Math.Sign(v) * dec * t * t / 2 };
            }
        }

        internal void WaitMotionEnd(int axis, int timeout)
        {
            Ax(axis);
            Wait(() => !_Axes[axis].Moving, timeout, "Axis " + axis + ": the motion did not end");
        }

        internal object Read(string name, int buffer)
        {
            lock (Lock)
            {
                object v = Vars(name, buffer)[name];
                return v is double[] ? ((double[])v).Clone() : v;
            }
        }

        internal void Write(object value, string name, int buffer)
        {
            lock (Lock)
            {
                Dictionary<string, object> vars = Vars(name, buffer);
                if (vars[name] is double[])
                {
                    double[] src = ((Array)value).Cast<object>().Select(Convert.ToDouble).ToArray();
                    double[] dst = (double[])vars[name];
                    if (src.Length > dst.Length)
                        throw new ACSException(string.Format("{0} holds {1} values", name, dst.Length));
                    Array.Copy(src, dst, src.Length);
                }
                else
                    vars[name] = Convert.ToDouble(value);
            }
        }

        /// <summary>
        /// The homing routine: it enables the axis (commutating it when HomeCommut), leaves the
        /// switch if it stands on it, runs onto the switch at HomeVel, with HomeToIndex on to the
        /// first index past it (the second with HomeStepOverIndex), sets the feedback there to
        /// HomeOffset and sets HomeDone.
        /// </summary>
        internal void RunHoming(int buffer)
        {
            lock (Lock)
            {
                if (buffer < 0 || buffer >= _BufferVars.Length)
                    throw new ACSException("Invalid buffer " + buffer);
                if (_Homing[buffer] >= 0)
                    throw new ACSException("Buffer " + buffer + " is running");
                Dictionary<string, object> v = _BufferVars[buffer];
                int axis = (int)(double)v["HomeAxis"];
                AxisState x = Ax(axis);
                double now = Now, vel = (double)v["HomeVel"], offset = (double)v["HomeOffset"];
                double mark = (double)v["HomeToIndex"] != 0 ? IndexPhase + ((double)v["HomeStepOverIndex"] != 0 ? IndexPitch : 0) : 0;
                v["HomeDone"] = 0.0;
                Kill(axis, now);
                x.Enabled = true;
                List<double> targets = new List<double>();
                if (x.Origin + x.Rest <= 0)
                    targets.Add(0.5);
                targets.Add(0);
                if (mark != 0)
                    targets.Add(mark);
                foreach (double m in targets)
                    x.Queue.Enqueue(new Plan { Target = m - x.Origin, Vel = vel });
                x.Queue.Last().Done = () =>
                {
                    x.Origin = mark - offset;
                    x.Rest = x.Last = offset;
                    v["HomeDone"] = 1.0;
                    _Homing[buffer] = -1;
                };
                _Homing[buffer] = axis;
                StartNext(x, now);
            }
        }

        internal void WaitProgramEnd(int buffer, int timeout)
        {
            Wait(() => _Homing[buffer] < 0, timeout, "Buffer " + buffer + ": the program did not end");
        }

        internal void PegInc(int axis, double width, double first, double interval, double last)
        {
            lock (Lock)
            {
                AxisState x = Ax(axis);
                x.PegArmed = false;
                x.PegWidth = width;
                x.PegFirst = first;
                x.PegInterval = interval;
                x.PegLast = last;
                x.Pulses.Clear();
            }
        }

        internal void Peg(int axis, bool start)
        {
            lock (Lock)
            {
                AxisState x = Ax(axis);
                x.PegArmed = start;
                x.PegNext = 0;
                x.Last = x.Position(Now);
            }
        }

        private Dictionary<string, object> Vars(string name, int buffer)
        {
            Dictionary<string, object> vars = buffer < 0 ? _Globals : _BufferVars[buffer];
            if (!vars.ContainsKey(name))
                throw new ACSException("Variable " + name + " is not declared" + (buffer < 0 ? "" : " in buffer " + buffer));
            return vars;
        }

        private double G(string name) => (double)_Globals[name];

        private void Wait(Func<bool> done, int timeout, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                lock (Lock)
                    if (done())
                        return;
                if (sw.ElapsedMilliseconds >= timeout)
                    throw new ACSException(string.Format("{0} within {1} ms", what, timeout));
                Thread.Sleep(1);
            }
        }

        private void AbortHoming(int axis)
        {
            for (int b = 0; b < _Homing.Length; b++)
                if (_Homing[b] == axis)
                    _Homing[b] = -1;
        }

        private void Kill(int axis, double now)
        {
            AxisState x = _Axes[axis];
            AbortHoming(axis);
            x.Queue.Clear();
            x.Rest = x.Position(now);
            x.Motion = null;
        }

        private static void StartNext(AxisState x, double now)
        {
            x.Motion = null;
            if (x.Queue.Count == 0)
                return;
            Plan p = x.Queue.Dequeue();
            x.Motion = Ptp(x.Rest, p.Target, p.Vel, x.Acc, x.Dec, x.Jerk, now);
            x.Motion.Done = p.Done;
        }

        /// <summary>
        /// A trapezoid in velocity (ACC up, DEC down, peak VEL or less), averaged over a window of
        /// max(ACC, DEC) / JERK so that the acceleration ramps at JERK at most.
        /// </summary>
        private static Motion Ptp(double p0, double p1, double v, double a, double d, double j, double now)
        {
            double dist = Math.Abs(p1 - p0), s = Math.Sign(p1 - p0);
            if (v * v / (2 * a) + v * v / (2 * d) > dist)
                v = Math.Sqrt(2 * dist * a * d / (a + d));
            double ta = v / a, td = v / d, tc = v > 0 ? (dist - v * ta / 2 - v * td / 2) / v : 0, T = ta + tc + td;
            Func<double, double> trap = t => t <= 0 ? 0 : t < ta ? a * t * t / 2 : t < ta + tc ? v * ta / 2 + v * (t - ta) : t < T ? dist - d * (T - t) * (T - t) / 2 : dist;
            double tj = j > 0 ? Math.Max(a, d) / j : 0;
            Func<double, double> path = tj > 0 ? (Func<double, double>)(t => p0 + s * Average(trap, t - tj, t)) : t => p0 + s * trap(t);
            return new Motion { T0 = now, Duration = T + tj, End = p1, Path = path };
        }

        private static double Average(Func<double, double> f, double from, double to)
        {
            const int n = 16;
            double h = (to - from) / n, sum = f(from) + f(to);
            for (int i = 1; i < n; i++)
                sum += f(from + i * h) * (i % 2 == 1 ? 4 : 2);
            return sum * h / 3 / (to - from);
        }

        private void Tick()
        {
            lock (Lock)
            {
                double now = Now, dt = Math.Min(now - _LastTick, 0.1);
                _LastTick = now;
                foreach (AxisState x in _Axes)
                {
                    if (x.Motion != null && now - x.Motion.T0 >= x.Motion.Duration)
                    {
                        x.Rest = x.Motion.End;
                        Action done = x.Motion.Done;
                        x.Motion = null;
                        done?.Invoke();
                        StartNext(x, now);
                    }
                    double p = x.Position(now);
                    if (x.PegArmed && p != x.Last)
                        FirePeg(x, p);
                    x.Last = p;
                }
                Focus(now, dt);
            }
        }

        /// <summary>Pulses at each point from PegFirst by PegInterval up to PegLast the axis passes, in order.</summary>
        private static void FirePeg(AxisState x, double p)
        {
            int count = (int)Math.Floor((x.PegLast - x.PegFirst) / x.PegInterval + 1e-9) + 1;
            while (x.PegNext < count)
            {
                double point = x.PegFirst + x.PegNext * x.PegInterval;
                if ((x.Last - point) * (p - point) > 0)
                    break;
                x.Pulses.Add(point);
                x.PegNext++;
                StandIns.TriggerCable.Fire();
            }
        }

        /// <summary>
        /// The sensor signals, and the Z servo while Z is enabled and not in a move: map focus
        /// follows the map at the Y position, autofocus follows AFTargetPos (AFMode 1) or brings
        /// AFSignal to AFTarget (AFMode 0), in 1 ms steps.
        /// </summary>
        private void Focus(double now, double dt)
        {
            AxisState z = _Axes[Z];
            double y = _Axes[Y].Position(now);
            double surface = Surface(_Axes[X].Origin + _Axes[X].Position(now), _Axes[Y].Origin + y);
            bool servo = z.Enabled && !z.Moving;
            if (G("MapEnable") != 0)
            {
                double target = MapZ(y);
                _Globals["MapTarget"] = target;
                if (servo)
                    z.Rest += Clamp(target - z.Rest, z.Vel * dt);
            }
            int steps = Math.Max(1, (int)Math.Round(dt / 0.001));
            double h = dt / steps;
            for (int n = 0; n < steps; n++)
            {
                double d = z.Origin + z.Position(now) - surface;
                double sum = 4.0 * Math.Exp(-d * d), signal = Math.Max(-1, Math.Min(1, d / 0.5)), diff = sum * signal;
                _Globals["AFSum"] = sum;
                _Globals["AFDiff"] = diff;
                _Globals["AFSignal"] = signal;
                if (!servo || G("AFEnable") == 0 || G("MapEnable") != 0)
                    break;
                double step = 0;
                if (G("AFMode") != 0)
                    step = (G("AFTargetPos") - z.Rest) * Math.Min(1, G("AFGain") * h);
                else
                {
                    double err = signal - G("AFTarget");
                    if (sum >= G("AFMinVoltage") && Math.Abs(err) > G("AFDeadband"))
                        step = -G("AFPolarity") * (Math.Abs(err) > G("AFLevel2") ? G("AFGain2") : G("AFGain")) * err * h;
                }
                z.Rest += Clamp(step, z.Vel * h);
            }
        }

        /// <summary>MapZ0 before MapY0, MapZN past MapYN, between them the MapCnt values of MapZ spread evenly.</summary>
        private double MapZ(double y)
        {
            double y0 = G("MapY0"), yn = G("MapYN"), t = yn == y0 ? 0 : (y - y0) / (yn - y0);
            int cnt = (int)G("MapCnt");
            double[] map = (double[])_Globals["MapZ"];
            if (t < 0 || cnt == 0)
                return G("MapZ0");
            if (t > 1)
                return G("MapZN");
            if (cnt == 1)
                return map[0];
            double i = t * (cnt - 1);
            int k = Math.Min((int)i, cnt - 2);
            return map[k] + (map[k + 1] - map[k]) * (i - k);
        }

        private static double Clamp(double step, double max) => Math.Max(-max, Math.Min(max, step));
    }
}
