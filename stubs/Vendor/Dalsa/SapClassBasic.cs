// Stand-in for the Teledyne DALSA Sapera LT .NET library (DALSA.SaperaLT.SapClassBasic), which is
// not served. It plays a frame grabber with a colour line-scan camera: SapAcquisition is the
// camera (8-bit raw Bayer lines, G B / R G, at 10000 lines/s; the camera file named in its
// constructor is kept, not read), SapBuffer(WithTrash) holds frame buffers in unmanaged memory,
// and SapAcqToBuf, once Grab is called, renders one frame of the buffer's width and height into
// the next buffer from a scene of colour bands that moves down with every line, and raises
// XferNotify at each end of frame until Freeze or Abort.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DALSA.SaperaLT.SapClassBasic
{
    public enum SapFormat { Mono8, Mono16 }

    public class SapLocation
    {
        private readonly int _server, _resource;

        public SapLocation(int serverIndex, int resourceIndex)
        {
            _server = serverIndex;
            _resource = resourceIndex;
        }
    }

    public class SapAcqNotifyEventArgs : EventArgs { }
    public class SapSignalNotifyEventArgs : EventArgs { }

    public class SapXferNotifyEventArgs : EventArgs
    {
        public bool Trash { get; internal set; }
    }

    public delegate void SapSignalNotifyHandler(object sender, SapSignalNotifyEventArgs args);
    public delegate void SapXferNotifyHandler(object sender, SapXferNotifyEventArgs args);

    public class SapXferParams
    {
        public SapFormat Format { get; internal set; } = SapFormat.Mono8;
    }

    /// <summary>The acquisition device: the camera with its transfer format and line rate.</summary>
    public class SapAcquisition : IDisposable
    {
        internal const int LineRate = 10000;

        private readonly SapLocation _location;
        private readonly string _configFile;

        public SapAcquisition(SapLocation location, string configFile)
        {
            _location = location;
            _configFile = configFile;
        }

        public bool Initialized { get; private set; }
        public SapXferParams XferParams { get; } = new SapXferParams();
        public object SignalNotifyContext { get; set; }
        public event SapSignalNotifyHandler SignalNotify;

        public bool Create() { Initialized = true; return true; }
        public bool Destroy() { Initialized = false; return true; }
        public void Dispose() { Destroy(); }
    }

    public class SapBuffer : IDisposable
    {
        public enum MemoryType { ScatterGather, ScatterGatherPhysical }

        private IntPtr[] _mem = new IntPtr[0];

        public static bool IsBufferTypeSupported(SapLocation location, MemoryType type)
        {
            return type == MemoryType.ScatterGather;
        }

        public SapBuffer() : this(1, 640, 480, SapFormat.Mono8, MemoryType.ScatterGather) { }

        public SapBuffer(int count, int width, int height, SapFormat format, MemoryType type)
        {
            Count = count;
            Width = width;
            Height = height;
            Format = format;
        }

        public int Count { get; protected set; }
        public int Width { get; }
        public int Height { get; }
        public SapFormat Format { get; }
        public int BytesPerPixel { get { return Format == SapFormat.Mono8 ? 1 : 2; } }
        public int Index { get; internal set; }
        public bool Initialized { get; private set; }

        public bool Create()
        {
            _mem = new IntPtr[Count];
            for (int i = 0; i < Count; i++)
                _mem[i] = Marshal.AllocHGlobal(Width * Height * BytesPerPixel);
            Initialized = true;
            return true;
        }

        public void Clear()
        {
            var zero = new byte[Width * Height * BytesPerPixel];
            foreach (IntPtr p in _mem)
                Marshal.Copy(zero, 0, p, zero.Length);
        }

        public bool GetAddress(out IntPtr address)
        {
            address = Initialized ? _mem[Index] : IntPtr.Zero;
            return Initialized;
        }

        internal IntPtr Address(int index) { return _mem[index]; }

        public bool Destroy()
        {
            foreach (IntPtr p in _mem)
                Marshal.FreeHGlobal(p);
            _mem = new IntPtr[0];
            Initialized = false;
            return true;
        }

        public void Dispose() { if (Initialized) Destroy(); }
    }

    /// <summary>Frame buffers plus one trash buffer that takes frames while all others wait to be read.</summary>
    public class SapBufferWithTrash : SapBuffer
    {
        public SapBufferWithTrash(int count, int width, int height, SapFormat format, MemoryType type)
            : base(count + 1, width, height, format, type) { }
    }

    public class SapXferPair
    {
        public enum XferEventType { None, StartOfFrame, EndOfFrame }
        public XferEventType EventType { get; set; } = XferEventType.None;
    }

    public class SapXferFrameRateInfo
    {
        internal int Frames;

        public void Reset() { Frames = 0; }
    }

    public class SapTransfer : IDisposable
    {
        private readonly SapAcquisition _acq;
        private readonly SapBuffer _buf;
        private Thread _thread;
        private volatile bool _grabbing;
        private long _line;
        private int _next;

        protected SapTransfer(SapAcquisition acq, SapBuffer buf)
        {
            _acq = acq;
            _buf = buf;
        }

        public SapXferPair[] Pairs { get; } = { new SapXferPair() };
        public object XferNotifyContext { get; set; }
        public event SapXferNotifyHandler XferNotify;
        public SapXferFrameRateInfo FrameRateStatistics { get; } = new SapXferFrameRateInfo();
        public bool Initialized { get; private set; }
        public bool Grabbing { get { return _grabbing; } }

        public bool Create()
        {
            Initialized = _acq.Initialized && _buf.Initialized;
            return Initialized;
        }

        public bool Destroy() { Abort(); Initialized = false; return true; }
        public void Dispose() { Destroy(); }

        /// <summary>Resets the transfer; with resetIndex the next frame goes to buffer 0.</summary>
        public bool Init(bool resetIndex)
        {
            if (resetIndex)
                _next = 0;
            return Initialized;
        }

        public bool Grab()
        {
            if (!Initialized || _grabbing)
                return false;
            _grabbing = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "SapTransfer" };
            _thread.Start();
            return true;
        }

        /// <summary>Stops after the frame in progress.</summary>
        public bool Freeze()
        {
            _grabbing = false;
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join();
            _thread = null;
            return true;
        }

        public bool Abort() { return Freeze(); }

        private void Run()
        {
            int frameMs = Math.Max(1, _buf.Height * 1000 / SapAcquisition.LineRate);
            int frames = _buf is SapBufferWithTrash ? _buf.Count - 1 : _buf.Count;
            var frame = new byte[_buf.Width * _buf.Height * _buf.BytesPerPixel];
            while (_grabbing)
            {
                Thread.Sleep(frameMs);
                if (!_grabbing)
                    break;
                Render(frame);
                int index = _next;
                _next = (_next + 1) % frames;
                Marshal.Copy(frame, 0, _buf.Address(index), frame.Length);
                _buf.Index = index;
                FrameRateStatistics.Frames++;
                if (Pairs[0].EventType == SapXferPair.XferEventType.EndOfFrame)
                    XferNotify?.Invoke(this, new SapXferNotifyEventArgs { Trash = false });
            }
        }

        /// <summary>Raw Bayer G B / R G of red, green and blue bands that cross the lines.</summary>
        private void Render(byte[] frame)
        {
            int w = _buf.Width;
            for (int r = 0; r < _buf.Height; r++)
            {
                long y = _line + r;
                for (int x = 0; x < w; x++)
                {
                    double c;
                    if ((y & 1) == 0)
                        c = (x & 1) == 0 ? 0.5 + 0.4 * Math.Cos(y * 0.02) : 0.5 + 0.4 * Math.Sin((x + y) * 0.015);
                    else
                        c = (x & 1) == 0 ? 0.5 + 0.4 * Math.Sin(x * 0.01) : 0.5 + 0.4 * Math.Cos(y * 0.02);
                    frame[r * w + x] = (byte)(c * 255);
                }
            }
            _line += _buf.Height;
        }
    }

    public class SapAcqToBuf : SapTransfer
    {
        public SapAcqToBuf(SapAcquisition acq, SapBuffer buf) : base(acq, buf) { }
    }
}
