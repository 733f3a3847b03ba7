/*
 * Drives a Euresys Coaxlink frame grabber through the Euresys GenTL wrapper and hands each
 * acquired frame to listeners as a new byte array. Connect opens the grabber on a GenTL instance
 * shared by all instances, resets the camera to its Default user set, then SetGrabberConfig writes
 * geometry, exposure, gain, pixel format and trigger features. StartRecord prepares buffers and
 * installs a callback that copies every new buffer and raises ImageReceived; StopRecord stops it.
 * A static counter of open grabbers decides when CloseCamera disposes the shared GenTL. OpenCamera
 * must precede every other grabber call, and SetGrabberConfig must precede StartRecord because it
 * sizes imageData, whose length sets the bytes copied per frame.
 */
using Euresys;
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using BelteVik.Control.Interface;
using BelteVik.Control.Helper.Common;

using System.Diagnostics;
using System.Collections.Concurrent;
using BelteVik.Control.Helper.Data;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using BelteVik.Helper.Config;

namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// Implements ICamera on DevBase. The Connected flag it sets comes from DevBase, and
    /// cameraInfo, which SetGrabberConfig and StartRecord read, is assigned only by the
    /// three-argument constructor.
    /// </summary>
    public class VAFCoaxlinkGrabber : DevBase, ICamera
    {
        const string CONFIG_CATEGORY_CAMERA = "AFCamera";
        private const int BUFFER_COUNT = 2;
        private String CAMERA_CONFIG_NAME = DevHelper.Get.CameraCfgName;
        /// <summary>
        /// Created lazily by ShareGenTL, and set back to null by CloseCamera when the last grabber
        /// closes.
        /// </summary>
        private static Euresys.GenTL genTL = null;
        /// <summary>
        /// Incremented by OpenCamera only after the grabber constructor succeeds, and decremented
        /// by CloseCamera, across all instances.
        /// </summary>
        private static int openGrabbers = 0;
        public static Euresys.GenTL ShareGenTL
        {
            get { if (genTL == null) genTL = new Euresys.GenTL(); return genTL; }
        }

        /// <summary>
        /// SetGrabberConfig clears this so the next StartRecord reallocates buffers for the new
        /// size and format instead of only flushing the old ones.
        /// </summary>
        private bool buffersAllocated = false;
        private Euresys.EGrabberCallbackMultiThread grabber = null;
        /// <summary>
        /// Only its Length is used per frame, as the byte count to copy: 8 bits at 2048 x 1000
        /// gives 2,048,000 bytes; 10 bits gives 4,096,000.
        /// </summary>
        private byte[] imageData;
        /// <summary>
        /// Keeps StartRecord and StopRecord from starting or stopping twice.
        /// </summary>
        private bool running = false;

        #region Properties

        public event ImageReceiveEventHandle ImageReceived;
        public event CameraExposureEndHandle CameraExposureEventHandle;
        public event ImageReceiveDelegate ImageReceiveEvent;

        public string Name => GetDeviceName();

        public int CameraBitsPerPixel
        {
            // Each access reads the ini file again. Because i is an out argument, GetIntFromConfig
            // always overwrites the initial 12, so that value is never returned.
            get { int i = 12; IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "BitsPerPixel", out i); return i; }
        }

        public int InitialExposureTime_ms
        {
            get { int i = 1; IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "ExposureTime", out i); return i; }
        }

        public float InitialGain
        {
            // Stored as an integer in the config, so a fractional gain there cannot be
            // represented.
            get { int i = 1; IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "Gain", out i); return i; }

        }

        public float InitialGama
        {
            get { int i = 1; IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "Gama", out i); return i; }

        }

        public int XResolution
        {
            get { int i = 1; IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "xResolution", out i); return i; }
        }

        public int YResolution
        {
            get { int i = 1; IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "yResolution", out i); return i; }
        }

        public bool IsHardwareTrigger { get { return false; } set { } }

        public double PixelSize
        {
            // Prefers the live camera setting and falls back to the integer config value when no
            // setting was supplied.
            get
            {
                if (cameraSetting != null)
                    return cameraSetting.pixelSize;
                else
                {
                    int i = 1; IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "PixelSize", out i); return i;
                }
            }
            set
            {
                // Without a camera setting the assigned value is dropped.
                if (cameraSetting == null) return;
                cameraSetting.pixelSize = (float)value;
            }
        }

        public ImageInfoQueue ImageInfos
        {
            get { return _imageInfo; }
        }

        private ImageInfoQueue _imageInfo = new ImageInfoQueue();

        public int BitsPerPixel
        {
            get { int i = 1; IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "CameraBitsPerPixel", out i); return i; }
        }
        #endregion

        /// <summary>
        /// Supplied by the three-argument constructor. SetGrabberConfig replaces cameraSetting only
        /// after all its feature writes succeed.
        /// </summary>
        CameraSetting cameraSetting;
        CameraInfo cameraInfo;

        /// <summary>
        /// Timing stats for the per-frame pointer lookup and copy in the StartRecord callback;
        /// ResetStats clears both.
        /// </summary>
        public StopwatchStats swEuresysGetImageInfo = new StopwatchStats();
        public StopwatchStats swImageCopy = new StopwatchStats();

        #region Constructor
        /// <summary>
        /// Reset by StartRecord and incremented once per delivered buffer.
        /// </summary>
        int imageCounter = 0;
        /// <summary>
        /// Selects which grabber OpenCamera opens on the shared GenTL; it stays 0 unless set by a
        /// constructor or Connect(int).
        /// </summary>
        private int grabberIndex = 0;

        public VAFCoaxlinkGrabber(string name) : base(name)
        {
        }

        public VAFCoaxlinkGrabber(string name, int grabIndex) : base(name)
        {
            Construct(name, grabIndex);
        }

        public VAFCoaxlinkGrabber(string name, CameraSetting setting, CameraInfo camInfo) : base(name)
        {
            cameraSetting = setting;
            cameraInfo = camInfo;
        }

        void Construct(string name, int grabIndex)
        {
            grabberIndex = grabIndex;
        }
        #endregion
        #region Override Method

        public override void Connect()
        {
            OpenCamera();
            // Uses cameraSetting as supplied to the constructor or by an earlier SetGrabberConfig
            // call.
            SetGrabberConfig(cameraSetting);
        }

        public override void Connect(int grbIndex)
        {
            grabberIndex = grbIndex;
            Connect();
        }

        public override void DisConnect()
        {
            // StopRecord runs first because it calls into the grabber, which CloseCamera disposes.
            StopRecord();
            CloseCamera();
        }
        #endregion

        public void OpenCamera()
        {
            try
            {
                grabber = new EGrabberCallbackMultiThread(ShareGenTL, grabberIndex);
                openGrabbers++;
                swImageCopy = new StopwatchStats();
                // Loads the Default user set so configuration starts from a known state; Connected
                // becomes true only after this reset completes.
                ResetCamera();
                Connected = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("OpenCamera Error grabberIndex:{0}", grabberIndex) + "\r\n" + ex.Message);
                // The grabber index is logged because the rethrown message does not include it.
                throw new Exception("Exception opening FrameGrabber", ex);
            }
        }

        /// <summary>
        /// These enums hold the integer values written directly to the camera's enumeration
        /// features through the set*RemoteModule calls.
        /// </summary>
        private enum PixelFormats
        {
            Mono8 = 17301505,
            Mono10 = 17825795
        }
        private enum FlashStrobeModes
        {
            Disabled = 0,
            Automatic = 1,
            Programmed = 2,
        }
        private enum FlashStrobeActiveStates
        {
            NonConducting = 0,
            Conducting = 1,

        }
        private enum CameraControlMethods
        {
            NC = 0,
            RC = 1,
            RG = 2,
            EXTERNAL = 3
        }
        private enum ExposureModes
        {
            Timed = 0,
            TriggerWidth = 1,
            TimedSync = 256,
            TimedTriggerControl = 512
        }
        private enum TriggerSources
        {
            IO_Connector = 65536,
            Trigger = 16,
        }
        private enum TriggerActivations
        {
            FallingEdge = 0,
            RisingEdge = 1
        }

        #region factory reset

        public void ResetCamera()
        {
            grabber.setStringRemoteModule("UserSetSelector", "Default");
            grabber.executeRemoteModule("UserSetLoad");
            string reply;
            Stopwatch sw = Stopwatch.StartNew();
            ThreadUtils.Delay(10);
            do
            {
                reply = grabber.getStringRemoteModule("@done UserSetLoad");
                ThreadUtils.Delay(5);
            } while (reply != "True");
        }

        /// <summary>
        /// Same load-and-poll sequence as ResetCamera for any user set, with the elapsed time
        /// written to the console.
        /// </summary>
        public void LoadUserSet(UserSet userSet)
        {
            grabber.setStringRemoteModule("UserSetSelector", userSet.ToString());
            grabber.executeRemoteModule("UserSetLoad");
            string reply;
            Stopwatch sw = Stopwatch.StartNew();
            ThreadUtils.Delay(10);
            do
            {
                reply = grabber.getStringRemoteModule("@done UserSetLoad");
                ThreadUtils.Delay(5);
            } while (reply != "True");
            Console.WriteLine("Completed loading UserSet {0} in {1} ms", userSet, sw.ElapsedMilliseconds);
        }

        #endregion

        public void SetGrabberConfig(CameraSetting setting)
        {
            try
            {
                // Acquisition is stopped before any feature is written; afterwards the caller must
                // call StartRecord again.
                StopRecord();

                // Loads the user set only when it differs from the one the camera has selected
                // (OpenCamera's reset selects Default). A reload would overwrite the values
                // written below, so it has to run first.
                if (setting.userSet.ToString() != grabber.getStringRemoteModule("UserSetSelector"))
                    LoadUserSet(setting.userSet);

                // Basic settings
                grabber.setIntegerRemoteModule("ReverseX", setting.horizFlip ? 1 : 0);
                // ReverseX has already been written when this throws, so the camera keeps a partly
                // applied configuration.
                if (setting.vertFlip) throw new Exception("This camera does not support Vertical Flip!");
                grabber.setIntegerRemoteModule("Width", setting.xResolution);
                grabber.setIntegerRemoteModule("OffsetX", setting.xOffset);


                // Only CoaxlinkGrabber is accepted. For other types the Width and OffsetX writes
                // above have already happened when the exception is thrown.
                if (cameraInfo.cameraType == CameraType.CoaxlinkGrabber)
                {
                    grabber.setIntegerRemoteModule("Height", setting.yResolution);
                    grabber.setIntegerRemoteModule("OffsetY", setting.yOffset);
                    grabber.setIntegerRemoteModule("AcquisitionFrameRate", 10);

                    // The setting is in milliseconds and the feature takes microseconds, so 5 ms
                    // is written as 5000.
                    grabber.setIntegerRemoteModule("ExposureTime",setting.exposureTime * 1000); 
                  

                    // Reads the value back because the camera may store a different exposure. The
                    // message converts it with integer division, so 4999 is reported as 4 ms.
                    long ExposureTime = grabber.getIntegerRemoteModule("ExposureTime");
                    if(ExposureTime != (setting.exposureTime *1000))
                    {
                        throw new Exception(string.Format("Could not set-up the correct exposure. Intended {0} ms; Set {1} ms",
                        setting.exposureTime, ExposureTime / 1000));
                    }

                    grabber.setFloatRemoteModule("Gain", setting.gain);
                    // Bit depth picks both the pixel format and the copy size: one byte per pixel
                    // for 8 bits, two for 10. Any other depth throws after exposure and gain are
                    // already set.
                    if (setting.bitsPerPixel == 8)
                    {
                        grabber.setIntegerRemoteModule("PixelFormat", (int)PixelFormats.Mono8);
                        imageData = new byte[setting.xResolution * setting.yResolution];
                    }
                    else if (setting.bitsPerPixel == 10)
                    {
                        grabber.setIntegerRemoteModule("PixelFormat", (int)PixelFormats.Mono10);
                        imageData = new byte[setting.xResolution * setting.yResolution * 2];
                    }
                    else throw new Exception(Str.SafeFmt("Invalid Setting for FG[{0}] - CameraBitsPerPixel = {1} not supported by camera", new object[] { cameraInfo.cameraIndex, setting.bitsPerPixel }));

                    // Reads the mode from the setting's own cameraInfo, not from the cameraInfo
                    // field used in the type check above.
                    switch (setting.cameraInfo.cameraMode)
                    {
                        case CameraMode.HardwareTriggerCamera:
                            grabber.setIntegerRemoteModule("ExposureMode", (int)ExposureModes.TimedTriggerControl);
                            break;
                            

                        case CameraMode.FreeRunCamera:
                            grabber.setIntegerRemoteModule("ExposureMode", (int)ExposureModes.Timed);
                            break;
                        default:
                            throw new Exception("Incorrect Camera Mode");
                    }
                    // Trigger source, activation and strobe are written in both modes; only
                    // ExposureMode differs between them.
                    grabber.setIntegerRemoteModule("TriggerSource", (int)TriggerSources.IO_Connector);
                    grabber.setIntegerRemoteModule("TriggerActivation", (int)TriggerActivations.RisingEdge);

                    grabber.setIntegerRemoteModule("FlashStrobeMode", (int)FlashStrobeModes.Automatic);
                    grabber.setIntegerRemoteModule("FlashStrobeDelay", 0);
                    grabber.setIntegerRemoteModule("FlashStrobeActiveState", (int)FlashStrobeActiveStates.Conducting);

                    // Unlike the features above, this is written to the device module, not the
                    // remote module.
                    grabber.setIntegerDeviceModule("CameraControlMethod", (int)CameraControlMethods.NC);

                }
                else
                    throw new Exception(String.Format("Camera {0} is not implemneted as a coax express camera",
                    cameraInfo.cameraType));

                grabber.setFloatRemoteModule("BlackLevel", setting.blackLevel);
                cameraSetting = setting;
                // Forces StartRecord to reallocate buffers for the new frame size.
                buffersAllocated = false;

            }
            catch (Exception)
            {
                throw;
            }
        }

        public void SetGrabberConfig4Trigger(bool useExternalTrigger = true)
        {
            // Changes only ExposureMode, as SetGrabberConfig's mode switch does, and leaves
            // cameraSetting unchanged.
            if (useExternalTrigger)
                grabber.setIntegerRemoteModule("ExposureMode", (int)ExposureModes.TimedTriggerControl);
            else
                grabber.setIntegerRemoteModule("ExposureMode", (int)ExposureModes.Timed);
        }

        public void CloseCamera()
        {
            try
            {
                if (grabber != null)
                {
                    // The script turns off every stream-port event notification that StartRecord's
                    // matching script turned on. Any exception in this method is swallowed, so
                    // closing never throws.
                    grabber.runScript("var p = grabbers[0].StreamPort; for (var s of p.$ee('EventSelector')) {p.set('EventNotification['+s+']', false);}");
                    grabber.Dispose();
                    openGrabbers--;
                }
                // The GenTL instance is static and shared by every grabber. It is disposed with
                // the last open grabber, and ShareGenTL creates a new one on next use.
                if (genTL != null && openGrabbers == 0)
                {
                    genTL.Dispose();
                    genTL = null;
                }
                Connected = false;
            }
            catch (Exception)
            {
            }
        }

        public void SoftTrigger(ImageInfo info = null)
        {
            // Sends StartCycle to the camera to start one cycle from software.
            grabber.executeRemoteModule("StartCycle");
        }

        public float GetExposureTime()
        {
            try
            {
                // Returns the raw feature value, which SetExposureTime and SetGrabberConfig write
                // as ms × 1000, so 5 ms reads back as 5000. Returns 0 on any error.
                return grabber.getIntegerRemoteModule("ExposureTime");
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public float GetGain()
        {
            try
            {
                return (float)grabber.getFloatRemoteModule("Gain");
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public float GetGamma()
        {
            throw new NotImplementedException();
        }

        public void SetExposureTime(float ms)
        {
            try
            {
                // The cast truncates toward zero: 2.5 ms becomes 2500, and 0.0015 ms becomes 1.
                // Errors are ignored.
                grabber.setIntegerRemoteModule("ExposureTime", (int)(ms * 1000));
            }
            catch (Exception)
            {
            }
        }

        public void SetGain(float gainValue)
        {
            try
            {
                grabber.setFloatRemoteModule("Gain", gainValue);
            }
            catch (Exception)
            {
            }
        }

        public void SetGamma(float gamaValue)
        {
            throw new NotImplementedException();
        }
        public void StartRecord()
        {
            // For the Viewworks camera type, acquisition is stopped on the camera before events
            // and buffers are prepared.
            if (running) return;
            if (cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
            {
                grabber.executeRemoteModule("AcquisitionStop");
            }
            grabber.enableAllEvent();
            grabber.runScript("var p = grabbers[0].StreamPort; for (var s of p.$ee('EventSelector')) {p.set('EventNotification['+s+']', true);}");
            // BUFFER_COUNT buffers are allocated the first time after a configuration. Later
            // starts reuse them, flushing queued frames and resetting the queue.
            if (!buffersAllocated)
            {
                grabber.reallocBuffers(BUFFER_COUNT);
                buffersAllocated = true;
            }
            else
            {
                grabber.flushBuffers();
                grabber.resetBufferQueue();
            }
            imageCounter = 0;
            // Assigned on every start, replacing any earlier handler. The buffer is held only
            // inside the using block, so the data is copied out before ImageReceived is raised.
            grabber.onNewBufferEvent = delegate (EGrabberCallbackMultiThread g, NewBufferData data)
            {
                using (ScopedBuffer buffer = new ScopedBuffer(g, data))
                {
                    imageCounter++;
                    IntPtr pointer;
                    ImageEventData eventData;
                    byte[] frameData;

                    try
                    {
                        swEuresysGetImageInfo.Start();
                        // Gets the address of the buffer's image data; Marshal.Copy then reads
                        // imageData.Length bytes from it.
                        buffer.getInfo(Euresys.gc.BUFFER_INFO_CMD.BUFFER_INFO_BASE, out pointer);
                        swEuresysGetImageInfo.Stop();

                        swImageCopy.Start();
                        frameData = new byte[imageData.Length];
                        Marshal.Copy(pointer, frameData, 0, imageData.Length);
                        swImageCopy.Stop();
                    }
                    catch (Exception)
                    {
                        // Exceptions are rethrown into the grabber's callback thread, and no event
                        // is raised for that frame.
                        throw;
                    }

                    eventData = new ImageEventData();
                    // Every frame gets its own array, so callbacks running at once do not share
                    // one and a listener may keep the reference.
                    eventData.data = frameData;

                    // Only ImageReceived is raised here; ImageReceiveEvent and
                    // CameraExposureEventHandle are not raised anywhere in this class.
                    ImageReceived?.Invoke(eventData);
                }
            };
            // The handler is installed before start so the first buffer already has a handler.
            grabber.start();
            running = true;
        }

        public void StopRecord()
        {
            // Does nothing when not running. For the Viewworks type it also stops acquisition on
            // the camera and ignores errors from StopScan.
            if (running)
            {
                grabber.stop();
                if (cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
                {
                    grabber.executeRemoteModule("AcquisitionStop");
                    try
                    {
                        grabber.executeSystemModule("StopScan");
                    }
                    catch (Exception) { }
                }
                grabber.disableAllEvent();
                running = false;
            }
            else
            {

            }

        }


        public void DoDarkFrame()
        {
        }

        public string GetFrameGrabberSN()
        {
            try
            {

                // Reads the serial number of the interface module; any error returns an empty
                // string.
                return grabber.getStringInterfaceModule("SerialNumber");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public string GetDeviceName()
        {
            try
            {
                // Returns the device module's serial number, which the Name property exposes; any
                // error returns an empty string.
                grabber.getInfoDeviceModule(gc.DEVICE_INFO_CMD.DEVICE_INFO_SERIAL_NUMBER, out string devName);
                return devName;
            }
            catch (Exception)
            {
                return string.Empty;
            }

        }

        public string GetVersion()
        {
            try
            {
                // Any error returns an empty string.
                grabber.getInfoDeviceModule(gc.DEVICE_INFO_CMD.DEVICE_INFO_VERSION, out string version);
                return version;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        public Bitmap ToBitmap()
        {
            throw new NotImplementedException();
        }

        public void PrintStatsInfo()
        {
        }

        public void ResetStats()
        {
            // Clears both per-frame timers that the StartRecord callback fills.
            swImageCopy.Reset();
            swEuresysGetImageInfo.Reset();
        }

        public void Init()
        {

        }

        public bool SetWB(Single r, Single g, Single b)
        {
            throw new NotImplementedException();
        }
    }
}
