// Stand-in for the DVP camera SDK .NET wrapper (namespace DVPCameraType: DVPCamera and its types),
// which is not served. It plays the autofocus camera of this instrument: one 2592 x 1944 Bayer
// sensor with user id UD00300000018. The camera keeps the trigger, formats, exposure, RGB gain,
// ROI, anti-flicker and AE settings it is given. Started, it delivers frames of the ROI size to
// the registered stream callback on its own thread: one per dvpTriggerFire in trigger mode (BUSY
// while a frame is still exposing), one per exposure otherwise. Pixels come from a scene of fine
// vertical bars drifting with each frame, scaled by exposure and gain, one byte per pixel. The
// scene lies tilted across the columns: only the bars near FocusColumn (set by a test) are in
// focus, the others lose contrast with their distance from it.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DVPCameraType
{
    public enum dvpStatus { DVP_STATUS_OK, DVP_STATUS_BUSY, DVP_STATUS_INVALID_HANDLE, DVP_STATUS_NOT_FOUND, DVP_STATUS_DENIED }
    public enum dvpOpenMode { OPEN_NORMAL }
    public enum dvpStreamEvent { STREAM_EVENT_ARRIVED }
    public enum dvpStreamState { STATE_STOPED, STATE_RUNNING }
    public enum dvpTriggerSource { SOURCE_SOFTWARE }
    public enum dvpStreamFormat { FORMAT_BYR8, FORMAT_MONO }
    public enum dvpAntiFlick { ANTIFLICK_DISABLE }
    public enum dvpAeOperation { AE_OP_OFF }

    public struct dvpCameraInfo
    {
        public string UserID;
        public string SerialNumber;
    }

    public struct dvpRegion
    {
        public int X, Y, W, H;
    }

    public struct dvpFrame
    {
        public int iWidth, iHeight;
        public uint uBytes;
        public dvpStreamFormat format;
        public ulong uFrameID;
    }

    public static class DVPCamera
    {
        public delegate int dvpStreamCallback(uint handle, dvpStreamEvent _event, IntPtr pContext, ref dvpFrame refFrame, IntPtr pBuffer);

        private const int SensorW = 2592, SensorH = 1944;
        /// <summary>Columns from FocusColumn at which the bars keep 1/e of their contrast.</summary>
        private const double DepthOfField = 64;

        /// <summary>The sensor column in focus; the sensor centre unless a test sets another.</summary>
        public static volatile int FocusColumn = SensorW / 2;
        private static readonly dvpCameraInfo Attached = new dvpCameraInfo { UserID = "UD00300000018", SerialNumber = "DVP2592S0001" };
        private static readonly object Sync = new object();
        private static uint _lastHandle;
        private static Cam _open;

        private class Cam
        {
            public uint Handle;
            public bool Trigger;
            public dvpStreamFormat Target = dvpStreamFormat.FORMAT_BYR8;
            public double ExposureUs = 10000;
            public float Gain = 1;
            public dvpRegion Roi = new dvpRegion { W = SensorW, H = SensorH };
            public dvpStreamCallback Callback;
            public IntPtr Context;
            public volatile bool Running;
            public volatile bool Exposing;
            public Thread Stream;
            public readonly AutoResetEvent Fire = new AutoResetEvent(false);
            public ulong Frames;
        }

        private static dvpStatus With(uint handle, Action<Cam> act)
        {
            lock (Sync)
            {
                if (_open == null || _open.Handle != handle || handle == 0)
                    return dvpStatus.DVP_STATUS_INVALID_HANDLE;
                act(_open);
                return dvpStatus.DVP_STATUS_OK;
            }
        }

        /// <summary>
        /// Always reports exactly one camera, whether or not one is attached, where the SDK's
        /// dvpRefresh counts the cameras it actually finds.
        /// </summary>
        public static dvpStatus dvpRefresh(ref uint count) { count = 1; return dvpStatus.DVP_STATUS_OK; }

        public static dvpStatus dvpEnum(uint index, ref dvpCameraInfo info)
        {
            if (index != 0)
                return dvpStatus.DVP_STATUS_NOT_FOUND;
            info = Attached;
            return dvpStatus.DVP_STATUS_OK;
        }

        public static dvpStatus dvpOpenByUserId(string userId, dvpOpenMode mode, ref uint handle)
        {
            lock (Sync)
            {
                if (userId != Attached.UserID)
                    return dvpStatus.DVP_STATUS_NOT_FOUND;
                if (_open != null)
                    return dvpStatus.DVP_STATUS_DENIED;
                _open = new Cam { Handle = ++_lastHandle };
                handle = _open.Handle;
                return dvpStatus.DVP_STATUS_OK;
            }
        }

        public static dvpStatus dvpIsValid(uint handle, ref bool valid)
        {
            lock (Sync)
                valid = handle != 0 && _open != null && _open.Handle == handle;
            return dvpStatus.DVP_STATUS_OK;
        }

        public static dvpStatus dvpRegisterStreamCallback(uint handle, dvpStreamCallback proc, dvpStreamEvent ev, IntPtr context)
        {
            return With(handle, c => { c.Callback = proc; c.Context = context; });
        }

        public static dvpStatus dvpGetStreamState(uint handle, ref dvpStreamState state)
        {
            dvpStreamState s = dvpStreamState.STATE_STOPED;
            dvpStatus st = With(handle, c => s = c.Running ? dvpStreamState.STATE_RUNNING : dvpStreamState.STATE_STOPED);
            state = s;
            return st;
        }

        public static dvpStatus dvpSetTriggerState(uint handle, bool on) { return With(handle, c => c.Trigger = on); }
        /// <summary>
        /// Only the handle is checked and the source is dropped, so dvpTriggerFire is the only
        /// trigger there is, whereas the SDK applies the chosen trigger source to the camera.
        /// </summary>
        public static dvpStatus dvpSetTriggerSource(uint handle, dvpTriggerSource source) { return With(handle, c => { }); }
        /// <summary>
        /// The source format is ignored and frames stay one byte per pixel, whereas the SDK sets
        /// the format the camera sends with this call.
        /// </summary>
        public static dvpStatus dvpSetSourceFormat(uint handle, dvpStreamFormat format) { return With(handle, c => { }); }
        public static dvpStatus dvpSetTargetFormat(uint handle, dvpStreamFormat format) { return With(handle, c => c.Target = format); }
        public static dvpStatus dvpSetExposure(uint handle, double us) { return With(handle, c => c.ExposureUs = us); }
        /// <summary>
        /// The gain state is ignored, so the gain from dvpSetRgbGain scales every frame even when
        /// this is set off, whereas the SDK applies RGB gains only while they are enabled.
        /// </summary>
        public static dvpStatus dvpSetRgbGainState(uint handle, bool on) { return With(handle, c => { }); }
        /// <summary>
        /// The three gains are averaged into one brightness scale, so r=2, g=1, b=0 acts like a
        /// uniform gain of 1, whereas the SDK applies each gain to its own colour channel.
        /// </summary>
        public static dvpStatus dvpSetRgbGain(uint handle, float r, float g, float b) { return With(handle, c => c.Gain = (r + g + b) / 3); }
        public static dvpStatus dvpSetAntiFlick(uint handle, dvpAntiFlick mode) { return With(handle, c => { }); }
        public static dvpStatus dvpSetAeOperation(uint handle, dvpAeOperation op) { return With(handle, c => { }); }

        public static dvpStatus dvpSetRoi(uint handle, dvpRegion roi)
        {
            if (roi.X < 0 || roi.Y < 0 || roi.W <= 0 || roi.H <= 0 || roi.X + roi.W > SensorW || roi.Y + roi.H > SensorH)
                return dvpStatus.DVP_STATUS_DENIED;
            return With(handle, c => c.Roi = roi);
        }

        public static dvpStatus dvpStart(uint handle)
        {
            return With(handle, c =>
            {
                if (c.Running)
                    return;
                c.Running = true;
                c.Stream = new Thread(() => Stream(c)) { IsBackground = true, Name = "dvpStream" };
                c.Stream.Start();
            });
        }

        public static dvpStatus dvpTriggerFire(uint handle)
        {
            dvpStatus st = dvpStatus.DVP_STATUS_OK;
            dvpStatus h = With(handle, c =>
            {
                if (!c.Running || !c.Trigger)
                    st = dvpStatus.DVP_STATUS_DENIED;
                else if (c.Exposing)
                    st = dvpStatus.DVP_STATUS_BUSY;
                else
                {
                    c.Exposing = true;
                    c.Fire.Set();
                }
            });
            return h != dvpStatus.DVP_STATUS_OK ? h : st;
        }

        public static dvpStatus dvpStop(uint handle)
        {
            Cam cam = null;
            dvpStatus st = With(handle, c => { cam = c; c.Running = false; c.Fire.Set(); });
            if (cam?.Stream != null && cam.Stream != Thread.CurrentThread)
                cam.Stream.Join();
            return st;
        }

        public static dvpStatus dvpClose(uint handle)
        {
            dvpStatus st = dvpStop(handle);
            if (st == dvpStatus.DVP_STATUS_OK)
                lock (Sync)
                    _open = null;
            return st;
        }

        private static void Stream(Cam c)
        {
            while (c.Running)
            {
                int exposeMs = Math.Max(1, (int)(c.ExposureUs / 1000));
                if (c.Trigger)
                {
                    if (!c.Fire.WaitOne(100) || !c.Running)
                        continue;
                    Thread.Sleep(exposeMs);
                }
                else
                    Thread.Sleep(exposeMs);
                Deliver(c);
                c.Exposing = false;
            }
        }

        /// <summary>Vertical bars across the ROI, drifting one column per frame, sharp at FocusColumn.</summary>
        private static void Deliver(Cam c)
        {
            dvpRegion roi = c.Roi;
            double level = Math.Min(1.0, c.ExposureUs / 20000.0) * c.Gain;
            var pix = new byte[roi.W * roi.H];
            for (int y = 0; y < roi.H; y++)
                for (int x = 0; x < roi.W; x++)
                {
                    double contrast = Math.Exp(-Math.Pow((roi.X + x - FocusColumn) / DepthOfField, 2));
                    double v = (0.5 + 0.4 * contrast * Math.Sin((roi.X + x + (long)c.Frames) * 0.8) * Math.Cos((roi.Y + y) * 0.01)) * level;
                    pix[y * roi.W + x] = (byte)Math.Min(255, v * 255);
                }
            var frame = new dvpFrame { iWidth = roi.W, iHeight = roi.H, uBytes = (uint)pix.Length, format = c.Target, uFrameID = c.Frames++ };
            IntPtr buf = Marshal.AllocHGlobal(pix.Length);
            try
            {
                Marshal.Copy(pix, 0, buf, pix.Length);
                c.Callback?.Invoke(c.Handle, dvpStreamEvent.STREAM_EVENT_ARRIVED, c.Context, ref frame, buf);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
    }
}
