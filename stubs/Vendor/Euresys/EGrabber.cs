// Stand-in for the Euresys eGrabber .NET library (namespace Euresys: GenTL,
// EGrabberCallbackMultiThread, NewBufferData, ScopedBuffer, gc), which is not served.
// It plays a Coaxlink frame grabber with one CoaXPress camera per interface index of a GenTL.
// The camera keeps every feature written to it (remote, device, stream, interface and system
// modules) and returns it when read; reading a feature it does not have throws. Its Default and
// UserSet1..4 user sets hold the power-on registers, UserSetLoad loads the selected one.
// Once started, the grabber fills its buffers with frames of Width x (stream BufferHeight, else
// Height) pixels in the depth of PixelFormat (Mono8: 1 byte, Mono10/Mono12: 2 bytes, little
// endian), computed from a scene of light and dark bands seen through the sensor's per-column
// dark offset (DSNU) and response (PRNU), the active corrections, Gain, BlackLevel, ReverseX and
// OffsetX/OffsetY, and hands each to onNewBufferEvent on its own thread. A line-scan camera
// (DeviceScanTypeReg 1) moves down the scene by its lines; an area camera gives one frame per
// AcquisitionFrameRate period. With TriggerMode on, the lines come from the trigger cable
// (StandIns.TriggerCable, pulsed by the stage's position events), one a pulse or
// TriggerRescalerRate a pulse with TriggerRescalerMode 1, and a frame is given once its lines are
// in; with it off, frames are timed by AcquisitionLineRate / AcquisitionFrameRate. StartCycle
// gives one frame at once. A grabber gives no more frames once its GenTL is disposed.
// UserSetLoad, DSNUGenerate, DSNULoad and PRNUGenerate run in the background and report
// "@done <command>" as "True" when finished: DSNUGenerate averages dark lines into the offset
// table, PRNUGenerate averages flat lines into the gain table, DSNULoad reloads the saved offset
// table.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Euresys
{
    public static class gc
    {
        public enum BUFFER_INFO_CMD { BUFFER_INFO_BASE }
        public enum DEVICE_INFO_CMD { DEVICE_INFO_SERIAL_NUMBER, DEVICE_INFO_VERSION }
    }

    /// <summary>The GenTL system: holds the camera of each interface index.</summary>
    public class GenTL : IDisposable
    {
        private readonly Dictionary<int, SimCamera> _cameras = new Dictionary<int, SimCamera>();
        private bool _disposed;

        internal SimCamera Camera(int index)
        {
            lock (_cameras)
            {
                if (_disposed)
                    throw new ObjectDisposedException("GenTL");
                if (index < 0)
                    throw new ArgumentOutOfRangeException(nameof(index), "no interface " + index);
                if (!_cameras.TryGetValue(index, out SimCamera cam))
                    _cameras[index] = cam = new SimCamera(index);
                return cam;
            }
        }

        public void Dispose()
        {
            lock (_cameras)
                _disposed = true;
        }

        internal bool Disposed { get { lock (_cameras) return _disposed; } }
    }

    public struct NewBufferData
    {
        internal int Slot;
        public ulong timestamp;
    }

    public delegate void NewBufferEventCallback(EGrabberCallbackMultiThread grabber, NewBufferData data);

    /// <summary>Hands a delivered buffer back to the grabber's queue when disposed.</summary>
    public class ScopedBuffer : IDisposable
    {
        private readonly EGrabberCallbackMultiThread _grabber;
        private readonly int _slot;

        public ScopedBuffer(EGrabberCallbackMultiThread grabber, NewBufferData data)
        {
            _grabber = grabber;
            _slot = data.Slot;
        }

        public void getInfo(gc.BUFFER_INFO_CMD cmd, out IntPtr value)
        {
            value = _grabber.BufferBase(_slot);
        }

        public void Dispose()
        {
            _grabber.Requeue(_slot);
        }
    }

    public class EGrabberCallbackMultiThread : IDisposable
    {
        private readonly GenTL _genTL;
        private readonly SimCamera _cam;
        private readonly List<IntPtr> _buffers = new List<IntPtr>();
        private readonly Queue<int> _free = new Queue<int>();
        private int _bufferBytes;
        private bool _eventsEnabled = true;
        private volatile bool _running;
        private Thread _thread;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);

        public EGrabberCallbackMultiThread(GenTL genTL, int interfaceIndex)
        {
            _genTL = genTL;
            _cam = genTL.Camera(interfaceIndex);
        }

        public NewBufferEventCallback onNewBufferEvent { get; set; }

        #region modules
        public void setIntegerRemoteModule(string f, long v) { _cam.Set(_cam.Remote, f, v); }
        public void setFloatRemoteModule(string f, double v) { _cam.Set(_cam.Remote, f, v); }
        public void setStringRemoteModule(string f, string v) { _cam.Set(_cam.Remote, f, v); }
        public long getIntegerRemoteModule(string f) { return Convert.ToInt64(_cam.Get(_cam.Remote, f)); }
        public double getFloatRemoteModule(string f) { return Convert.ToDouble(_cam.Get(_cam.Remote, f)); }

        public string getStringRemoteModule(string f)
        {
            if (f.StartsWith("@done "))
                return _cam.IsDone(f.Substring(6)) ? "True" : "False";
            return Convert.ToString(_cam.Get(_cam.Remote, f));
        }

        public void executeRemoteModule(string command)
        {
            if (command == "StartCycle")
                _wake.Set();
            else
                _cam.Execute(command);
        }

        public void setIntegerDeviceModule(string f, long v) { _cam.Set(_cam.Device, f, v); }
        public void setIntegerStreamModule(string f, long v) { _cam.Set(_cam.Stream, f, v); }
        public void setStringStreamModule(string f, string v) { _cam.Set(_cam.Stream, f, v); }
        public string getStringInterfaceModule(string f) { return Convert.ToString(_cam.Get(_cam.Interface, f)); }

        public void executeSystemModule(string command)
        {
            if (command != "StopScan")
                throw new ArgumentException("no system command " + command);
            _cam.StopScan();
        }

        public void getInfoDeviceModule(gc.DEVICE_INFO_CMD cmd, out string value)
        {
            value = Convert.ToString(_cam.Get(_cam.Remote,
                cmd == gc.DEVICE_INFO_CMD.DEVICE_INFO_SERIAL_NUMBER ? "DeviceSerialNumber" : "DeviceVersion"));
        }

        /// <summary>Understands the scripts that switch every stream EventNotification on or off.</summary>
        public void runScript(string script)
        {
            Match m = Regex.Match(script, @"\$ee\('EventSelector'\).*set\('EventNotification\['\+s\+'\]',\s*(true|false)\)");
            if (!m.Success)
                throw new NotSupportedException("script not understood: " + script);
            _cam.Set(_cam.Stream, "EventNotification", m.Groups[1].Value == "true");
        }
        #endregion

        public void enableAllEvent() { _eventsEnabled = true; }
        public void disableAllEvent() { _eventsEnabled = false; }

        #region buffers and acquisition
        public void reallocBuffers(ulong count)
        {
            if (_running)
                throw new InvalidOperationException("reallocBuffers while acquiring");
            FreeBuffers();
            _bufferBytes = _cam.FrameGeometry().Bytes;
            for (int i = 0; i < (int)count; i++)
            {
                _buffers.Add(Marshal.AllocHGlobal(_bufferBytes));
                _free.Enqueue(i);
            }
        }

        public void flushBuffers()
        {
            lock (_free)
                _free.Clear();
        }

        public void resetBufferQueue()
        {
            lock (_free)
            {
                _free.Clear();
                for (int i = 0; i < _buffers.Count; i++)
                    _free.Enqueue(i);
            }
        }

        internal IntPtr BufferBase(int slot) { return _buffers[slot]; }

        internal void Requeue(int slot)
        {
            lock (_free)
                if (!_free.Contains(slot))
                    _free.Enqueue(slot);
        }

        public void start()
        {
            if (_buffers.Count == 0)
                throw new InvalidOperationException("no buffers announced");
            if (_running)
                throw new InvalidOperationException("already started");
            _cam.Execute("AcquisitionStart");
            _running = true;
            _thread = new Thread(Acquire) { IsBackground = true, Name = "EGrabber" };
            _thread.Start();
        }

        public void stop()
        {
            _running = false;
            _wake.Set();
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join();
            _thread = null;
            _cam.Execute("AcquisitionStop");
        }

        private void Acquire()
        {
            byte[] frame = new byte[0];
            while (_running)
            {
                FrameGeometry geo = _cam.FrameGeometry();
                if (frame.Length != geo.Bytes)
                    frame = new byte[geo.Bytes];
                _wake.WaitOne(geo.Triggered ? 5 : geo.PeriodMs);
                if (!_running)
                    break;
                if (!_cam.Acquiring || _genTL.Disposed || (geo.Triggered && !_cam.TakeTriggeredLines(geo.Height)))
                    continue;
                int slot;
                lock (_free)
                {
                    if (_free.Count == 0)
                        continue; // no buffer queued: the frame is lost
                    slot = _free.Dequeue();
                }
                _cam.Render(geo, frame);
                Marshal.Copy(frame, 0, _buffers[slot], Math.Min(frame.Length, _bufferBytes));
                NewBufferEventCallback cb = onNewBufferEvent;
                if (!_eventsEnabled || cb == null)
                {
                    Requeue(slot);
                    continue;
                }
                try
                {
                    cb(this, new NewBufferData { Slot = slot, timestamp = (ulong)Stopwatch.GetTimestamp() });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("onNewBufferEvent: " + ex.Message);
                }
            }
        }

        private void FreeBuffers()
        {
            foreach (IntPtr p in _buffers)
                Marshal.FreeHGlobal(p);
            _buffers.Clear();
            lock (_free)
                _free.Clear();
        }

        public void Dispose()
        {
            if (_running)
                stop();
            FreeBuffers();
        }
        #endregion
    }

    internal struct FrameGeometry
    {
        public int Width, Height, OffsetX, OffsetY, Bits;
        public bool LineScan, ReverseX, Triggered;
        public double Gain, BlackLevel;
        public int PeriodMs;
        public int Bytes { get { return Width * Height * (Bits > 8 ? 2 : 1); } }
    }

    /// <summary>The camera on one interface and the grabber's stream, interface and system state.</summary>
    internal class SimCamera
    {
        private const int SensorWidth = 4096;
        private const int SensorHeight = 256;
        private const int CalibrationLines = 64;

        public readonly Dictionary<string, object> Remote = new Dictionary<string, object>();
        public readonly Dictionary<string, object> Device = new Dictionary<string, object>();
        public readonly Dictionary<string, object> Stream = new Dictionary<string, object>();
        public readonly Dictionary<string, object> Interface = new Dictionary<string, object>();
        private readonly Dictionary<string, Dictionary<string, object>> _userSets = new Dictionary<string, Dictionary<string, object>>();
        private readonly HashSet<string> _pending = new HashSet<string>();
        private readonly object _sync = new object();

        // sensor: dark offset and response of each column (fraction of full scale)
        private readonly double[] _dsnu = new double[SensorWidth];
        private readonly double[] _prnu = new double[SensorWidth];
        // corrections applied by the camera, and the offset table saved by DSNUGenerate
        private double[] _dsnuCorr = new double[SensorWidth];
        private double[] _prnuCorr = new double[SensorWidth];
        private double[] _dsnuSaved = new double[SensorWidth];
        private long _line;
        private long _frames;

        // lines given by trigger pulses and not yet taken into a frame
        private double _triggeredLines;

        public bool Acquiring { get; private set; }

        public SimCamera(int index)
        {
            StandIns.TriggerCable.Pulse += OnTriggerPulse;
            for (int x = 0; x < SensorWidth; x++)
            {
                _dsnu[x] = 0.01 + 0.005 * ((x * 37) % 11) / 10.0;
                _prnu[x] = 1 + (((x * 53) % 9) - 4) / 200.0;
                _prnuCorr[x] = 1;
            }
            var factory = new Dictionary<string, object>
            {
                ["DeviceSerialNumber"] = "SIMCXP" + index.ToString("D4"),
                ["DeviceVersion"] = "1.0",
                ["Width"] = (long)SensorWidth,
                ["Height"] = (long)SensorHeight,
                ["OffsetX"] = 0L,
                ["OffsetY"] = 0L,
                ["ReverseX"] = 0L,
                ["PixelFormat"] = 257L,
                ["ExposureTime"] = 1000L,
                ["Gain"] = 1.0,
                ["AnalogGain"] = 1L,
                ["Gamma"] = 1.0,
                ["BlackLevel"] = 0.0,
                ["AcquisitionFrameRate"] = 10L,
                ["AcquisitionLineRate"] = 10000L,
                ["DeviceScanTypeReg"] = 0L,
                ["TriggerMode"] = 0L,
            };
            foreach (string set in new[] { "Default", "UserSet1", "UserSet2", "UserSet3", "UserSet4" })
                _userSets[set] = new Dictionary<string, object>(factory);
            LoadUserSet("Default");
            Interface["SerialNumber"] = "SIMGRB" + index.ToString("D4");
        }

        public void Set(Dictionary<string, object> module, string feature, object value)
        {
            lock (_sync)
                module[feature] = value;
        }

        public object Get(Dictionary<string, object> module, string feature)
        {
            lock (_sync)
            {
                if (!module.TryGetValue(feature, out object v))
                    throw new KeyNotFoundException("feature " + feature + " not found");
                return v;
            }
        }

        private long Int(string f) { return Convert.ToInt64(Get(Remote, f)); }
        private double Float(string f) { return Convert.ToDouble(Get(Remote, f)); }

        public bool IsDone(string command)
        {
            lock (_sync)
                return !_pending.Contains(command);
        }

        public void Execute(string command)
        {
            Action work;
            switch (command)
            {
                case "AcquisitionStart": lock (_sync) _triggeredLines = 0; Acquiring = true; return;
                case "AcquisitionStop": Acquiring = false; return;
                case "UserSetLoad": work = () => LoadUserSet(Convert.ToString(Get(Remote, "UserSetSelector"))); break;
                case "DSNUGenerate": work = GenerateDsnu; break;
                case "PRNUGenerate": work = GeneratePrnu; break;
                case "DSNULoad": work = () => { lock (_sync) _dsnuCorr = (double[])_dsnuSaved.Clone(); }; break;
                default: throw new ArgumentException("no command " + command);
            }
            lock (_sync)
                _pending.Add(command);
            // the command takes as long as the camera needs to read its calibration lines
            int ms = Math.Max(20, (int)(CalibrationLines * 1000 / Math.Max(1, Int("AcquisitionLineRate"))));
            new Thread(() =>
            {
                Thread.Sleep(ms);
                work();
                lock (_sync)
                    _pending.Remove(command);
            }) { IsBackground = true }.Start();
        }

        private void OnTriggerPulse()
        {
            lock (_sync)
            {
                if (!Acquiring || Convert.ToInt64(Remote["TriggerMode"]) != 1)
                    return;
                bool rescaled = Remote.TryGetValue("TriggerRescalerMode", out object mode) && Convert.ToInt64(mode) == 1;
                _triggeredLines += rescaled ? Convert.ToDouble(Remote["TriggerRescalerRate"]) : 1;
            }
        }

        /// <summary>Takes the lines of one frame when the trigger pulses have given them.</summary>
        public bool TakeTriggeredLines(int lines)
        {
            lock (_sync)
            {
                if (_triggeredLines < lines)
                    return false;
                _triggeredLines -= lines;
                return true;
            }
        }

        public void StopScan()
        {
            lock (_sync)
                _line = 0;
        }

        private void LoadUserSet(string name)
        {
            if (!_userSets.TryGetValue(name, out Dictionary<string, object> set))
                throw new ArgumentException("no user set " + name);
            lock (_sync)
                foreach (var kv in set)
                    Remote[kv.Key] = kv.Value;
        }

        /// <summary>Averages dark lines (no light) of every column into the offset table.</summary>
        private void GenerateDsnu()
        {
            var table = new double[SensorWidth];
            for (int x = 0; x < SensorWidth; x++)
            {
                double sum = 0;
                for (int l = 0; l < CalibrationLines; l++)
                    sum += Sensor(x, 0);
                table[x] = sum / CalibrationLines;
            }
            lock (_sync)
            {
                _dsnuCorr = table;
                _dsnuSaved = (double[])table.Clone();
            }
        }

        /// <summary>Averages flat lines, offset-corrected, into gains that bring each column to the mean.</summary>
        private void GeneratePrnu()
        {
            var flat = new double[SensorWidth];
            double mean = 0;
            for (int x = 0; x < SensorWidth; x++)
            {
                double sum = 0;
                for (int l = 0; l < CalibrationLines; l++)
                    sum += Sensor(x, 0.5) - _dsnuCorr[x];
                flat[x] = sum / CalibrationLines;
                mean += flat[x] / SensorWidth;
            }
            var table = new double[SensorWidth];
            for (int x = 0; x < SensorWidth; x++)
                table[x] = mean / flat[x];
            lock (_sync)
                _prnuCorr = table;
        }

        private double Sensor(int x, double light)
        {
            return light * _prnu[x] + _dsnu[x];
        }

        private static int PixelBits(long format)
        {
            switch (format)
            {
                case 257: case 17301505: return 8;   // Mono8
                case 258: case 17825795: return 10;  // Mono10
                case 259: return 12;                 // Mono12
                default: throw new ArgumentException("PixelFormat " + format + " not supported");
            }
        }

        public FrameGeometry FrameGeometry()
        {
            lock (_sync)
            {
                var g = new FrameGeometry
                {
                    Width = (int)Int("Width"),
                    Height = (int)(Stream.ContainsKey("BufferHeight") ? Convert.ToInt64(Stream["BufferHeight"]) : Int("Height")),
                    OffsetX = (int)Int("OffsetX"),
                    OffsetY = (int)Int("OffsetY"),
                    Bits = PixelBits(Int("PixelFormat")),
                    LineScan = Int("DeviceScanTypeReg") == 1,
                    ReverseX = Int("ReverseX") != 0,
                    Triggered = Int("TriggerMode") == 1,
                    Gain = Float("Gain") * Float("AnalogGain"),
                    BlackLevel = Float("BlackLevel"),
                };
                double ms = g.LineScan ? g.Height * 1000.0 / Float("AcquisitionLineRate") : 1000.0 / Float("AcquisitionFrameRate");
                g.PeriodMs = Math.Max(1, (int)ms);
                return g;
            }
        }

        /// <summary>Renders the next frame: bands of light across x, waves along the scan.</summary>
        public void Render(FrameGeometry g, byte[] frame)
        {
            double[] dsnuCorr, prnuCorr;
            long y0;
            lock (_sync)
            {
                dsnuCorr = _dsnuCorr;
                prnuCorr = _prnuCorr;
                y0 = g.LineScan ? _line : g.OffsetY + _frames;
                _line += g.Height;
                _frames++;
            }
            int max = (1 << g.Bits) - 1;
            int bpp = g.Bits > 8 ? 2 : 1;
            var cols = new int[g.Width];
            var bands = new double[g.Width];
            for (int c = 0; c < g.Width; c++)
            {
                int x = g.OffsetX + (g.ReverseX ? g.Width - 1 - c : c);
                cols[c] = Math.Min(Math.Max(x, 0), SensorWidth - 1);
                bands[c] = 0.4 * Math.Sin(cols[c] * 0.02);
            }
            for (int r = 0; r < g.Height; r++)
            {
                double wave = Math.Cos((y0 + r) * 0.03);
                for (int c = 0; c < g.Width; c++)
                {
                    int x = cols[c];
                    double light = (0.5 + bands[c] * wave) * g.Gain;
                    double v = (Sensor(x, light) - dsnuCorr[x]) * prnuCorr[x];
                    long dn = (long)(v * max + g.BlackLevel);
                    dn = Math.Min(Math.Max(dn, 0), max);
                    int i = (r * g.Width + c) * bpp;
                    frame[i] = (byte)dn;
                    if (bpp == 2)
                        frame[i + 1] = (byte)(dn >> 8);
                }
            }
        }
    }
}
