/*
 * Drives a CoaxPress camera through a Euresys EGrabber: it opens a grabber on a shared GenTL
 * instance, writes camera, stream and device registers from a CameraSetting, and hands each
 * acquired frame to ImageReceived as a managed byte array. Connect runs OpenCamera, then
 * SetGrabberConfig, then StartRecord (skipped for the Viewworks type), and DisConnect runs
 * StopRecord then CloseCamera. SetGrabberConfig sizes imageData and clears buffersAllocated, and
 * StartRecord relies on both, so it must run before the first StartRecord. The GenTL instance and
 * the count of open grabbers are static and shared by all instances. Two register sets are written
 * depending on cameraInfo.cameraType, and any other type is rejected.
 */
using Euresys;
using System;
using System.Runtime.InteropServices;
using BelteVik.Control.Device;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Helper.Data;
using BelteVik.Control.Interface;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using BelteVik.Helper.Config;
using DataModels.Enums;


namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// Grabbers based on Euresys framework - including CoaxLink and ViewWorks
    /// </summary>
    public class VCoaxlinkGrabber : DevBase, ICamera
    {
        #region Interface Members
        /// <summary>
        /// ImageReceived is raised from the acquisition callback set up in StartRecord, on a
        /// Euresys thread, so handlers must not assume a UI thread.
        /// </summary>
        public event ImageReceiveEventHandle ImageReceived;
        public event CameraExposureEndHandle CameraExposureEventHandle;
        public event ImageReceiveDelegate ImageReceiveEvent;

        /// <summary>
        /// Returns grabberIndex, the index passed to the GenTL grabber, which is separate from
        /// cameraInfo.cameraIndex used in config sections and log lines.
        /// </summary>
        public int CameraIndex
        {
            get
            {
                return grabberIndex;
            }
        }

        /// <summary>
        /// Created on first access and reused by every instance; CloseCamera disposes it once
        /// openGrabbers drops to 0.
        /// </summary>
        public static GenTL ShareGenTL
        {
            get
            {
                if (genTL == null)
                {
                    genTL = new GenTL();
                }

                return genTL;
            }
        }

        public EGrabberCallbackMultiThread Grabber
        {
            get
            {
                return grabber;
            }
        }

        public string Name { get { return GetDeviceName(); } }
        #endregion

        #region Global Constants
        #region Camera CONFIG

        private const string CONFIG_CATEGORY_CAMERA = "Camera";
        #endregion

        #region NATIVE GRABBER CONSTS
        /// <summary>
        /// Number of acquisition buffers StartRecord allocates through reallocBuffers.
        /// </summary>
        private const int BUFFER_COUNT = 2;
        private const int ARRAY_HEIGHT = 128;
        private enum CameraControlMethods
        {
            NC = 0,
            RC = 1,
            RG = 2,
            EXTERNAL = 3,
        }

        private enum ExposureModes
        {
            Timed = 0,
            TriggerWidth = 1,
            TimedSync = 256,
            TimedTriggerControl = 512,
        }

        private enum FlashStrobeActiveStates
        {
            NonConducting = 0,
            Conducting = 1,
        }
        private enum FlashStrobeModes
        {
            Disabled = 0,
            Automatic = 1,
            Programmed = 2,
        }

        private enum OperationMode_Viewworks
        {
            TDI = 0,
            Area = 1
        }

        private enum PixelFormat_ViewerWorks
        {
            Mono8 = 257,
            Mono10 = 258,
            Mono12 = 259,
        }

        private enum PixelFormats
        {
            Mono8 = 17301505,
            Mono10 = 17825795,
        }

        private enum TDIScanDirection_ViewWorks
        {
            Forward = 0,
            Reverse = 1,
            LineIn = 2
        }

        private enum TriggerActivations
        {
            FallingEdge = 0,
            RisingEdge = 1,
        }

        private enum TriggerSources
        {
            Trigger = 16,
            IO_Connector = 65536,
        }

        private enum Trigger_ViewWorks
        {
            Off = 0,
            On = 1
        }
        #endregion
        #endregion
        #region Non Static Members
        /// <summary>
        /// Config file name used by every Ini-backed property below; taken from DevHelper when the
        /// instance is built.
        /// </summary>
        private string CAMERA_CONFIG_NAME = DevHelper.Get.CameraCfgName;
        private static GenTL genTL;
        /// <summary>
        /// Static count across all instances: OpenCamera increments it after the grabber is built,
        /// CloseCamera decrements it, and the shared GenTL is disposed when it returns to 0.
        /// </summary>
        private static int openGrabbers = 0;
        /// <summary>
        /// False makes the next StartRecord call reallocBuffers; SetGrabberConfig clears it after
        /// each successful write-out, so new sizes take effect instead of old buffers only being
        /// flushed.
        /// </summary>
        private bool buffersAllocated = false;
        private EGrabberCallbackMultiThread grabber = null;
        /// <summary>
        /// Sized by SetGrabberConfig to one frame: width × height bytes at 8 bits, twice that at 10
        /// or 12 bits (e.g. 2048×1024 at 10 bits gives 4194304). Only its Length is used, to size
        /// each copied frame.
        /// </summary>
        private byte[] imageData;
        /// <summary>
        /// Set by StartRecord and cleared by StopRecord; both return early based on it, so repeated
        /// calls do nothing.
        /// </summary>
        private bool running = false;
        private int grabberIndex = 0;
        private CameraSetting cameraSetting;
        private CameraInfo cameraInfo;
        private int imageCounter;

        private ImageInfoQueue _imageInfo = new ImageInfoQueue();
        /// <summary>
        /// Reads key "BitsPerPixel" from the "Camera" section; BitsPerPixel below reads a different
        /// key, "CameraBitsPerPixel", from the same section.
        /// </summary>
        public int CameraBitsPerPixel
        {
            get
            {
                int bitsPerPixels = 12;
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "BitsPerPixel", out bitsPerPixels);
                return bitsPerPixels;
            }
        }

        public int InitialExposureTime_ms
        {
            get
            {
                // The local name hides the class constant, so these values are read from section
                // "C-" plus the camera index, e.g. "C-1". cameraInfo must be non-null.
                string CONFIG_CATEGORY_CAMERA = string.Format("C-{0}", cameraInfo.cameraIndex);
                int time = 1;
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "ExposureTime", out time);
                return time;
            }
        }

        public float InitialGain
        {
            get
            {
                string CONFIG_CATEGORY_CAMERA = string.Format("C-{0}", cameraInfo.cameraIndex);
                int gain = 1;
                // The value is read as an integer and widened to float, so a fractional gain
                // cannot come from the config.
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "Gain", out gain);
                return gain;
            }
        }
        public float InitialGama
        {
            get
            {
                string CONFIG_CATEGORY_CAMERA = string.Format("C-{0}", cameraInfo.cameraIndex);
                int gama = 1;
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "Gama", out gama);
                return gama;
            }
        }
        public int XResolution
        {
            get
            {
                int xResolution = 1;
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "xResolution", out xResolution);
                return xResolution;
            }
        }

        public int YResolution
        {
            get
            {
                int yResolution = 1;
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "yResolution", out yResolution);
                return yResolution;
            }
        }

        /// <summary>
        /// Any stored value above 0 means hardware trigger; the setter writes back 1 or 0 to the
        /// same key.
        /// </summary>
        public bool IsHardwareTrigger
        {
            get
            {
                int trigger = 0;
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "IsHardwareTrigger", out trigger);
                return trigger > 0;
            }
            set
            {
                IniMgr.Get.SetIntToConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "IsHardwareTrigger", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Prefers the in-memory setting and falls back to the integer config value only when no
        /// setting exists. The setter changes only the setting, is ignored without one, and never
        /// writes the config.
        /// </summary>
        public double PixelSize
        {
            get
            {
                if (cameraSetting != null)
                {
                    return cameraSetting.pixelSize;
                }

                int pixelSize = 1;
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "PixelSize", out pixelSize);

                return pixelSize;
            }

            set
            {
                if (cameraSetting == null)
                {
                    return;
                }

                cameraSetting.pixelSize = (float)value;
            }
        }

        public ImageInfoQueue ImageInfos
        {
            get
            {
                return _imageInfo;
            }
        }

        public int BitsPerPixel
        {

            get
            {
                int bitsPerPixels = 1;
                IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CONFIG_CATEGORY_CAMERA, "CameraBitsPerPixel", out bitsPerPixels);
                return bitsPerPixels;
            }
        }

        /// <summary>
        /// Timers around the buffer-info call and the frame copy in the acquisition callback;
        /// PrintStatsInfo reports them and ResetStats clears them. OpenCamera replaces swImageCopy
        /// with a fresh instance.
        /// </summary>
        public StopwatchStats swEuresysGetImageInfo = new StopwatchStats();
        public StopwatchStats swImageCopy = new StopwatchStats();
        #endregion
        #region Constructors
        /// <summary>
        /// Leaves cameraSetting and cameraInfo null; Connect, SetGrabberConfig and StartRecord
        /// dereference cameraInfo, which only the three-argument constructor sets.
        /// </summary>
        public VCoaxlinkGrabber(string name) : base(name)
        {
        }

        public VCoaxlinkGrabber(string name, int deviceIndex) : base(name)
        {
            Construct(name, deviceIndex);
        }

        /// <summary>
        /// Stores the setting and info Connect uses; grabberIndex stays 0 unless Connect(int)
        /// supplies one.
        /// </summary>
        public VCoaxlinkGrabber(string name, CameraSetting setting, CameraInfo camInfo) : base(name)
        {
            cameraSetting = setting;
            cameraInfo = camInfo;
        }

        private void Construct(string name, int devIndex)
        {
            grabberIndex = devIndex;
        }
        #endregion
        #region Interface Methods
        public void Init()
        {
        }

        /// <summary>
        /// The order matters: the grabber must exist before registers are written, and registers
        /// and imageData must be set before acquisition starts. A Viewworks camera is left stopped,
        /// so a caller has to call StartRecord for it.
        /// </summary>
        public override void Connect()
        {
            OpenCamera();
            SetGrabberConfig(cameraSetting);
            if (cameraInfo.cameraType != CameraType.CoaxEuresysViewworks)
            {
                StartRecord();
            }
        }

        public override void Connect(int grbIndex)
        {
            // The index must be set before Connect, because OpenCamera builds the grabber from it.
            grabberIndex = grbIndex;
            Connect();
        }

        public override void DisConnect()
        {
            // Acquisition is stopped first so no new frames arrive while the grabber is disposed.
            StopRecord();
            CloseCamera();
        }

        #region EuresysGetMethods
        /// <summary>
        /// Builds the grabber on the shared GenTL for grabberIndex, counts it and loads the Default
        /// user set; any failure is traced and rethrown wrapped, and Connected is then not set.
        /// </summary>
        public void OpenCamera()
        {
            try
            {
                grabber = new EGrabberCallbackMultiThread(ShareGenTL, grabberIndex);
                openGrabbers++;
                swImageCopy = new StopwatchStats();
                ResetCamera();
                Connected = true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                throw new Exception("Exception opening FrameGrabber", ex);
            }
        }

        public void ResetCamera()
        {
            grabber.setStringRemoteModule("UserSetSelector", "Default");
            grabber.executeRemoteModule("UserSetLoad");

            string done;
            System.Diagnostics.Stopwatch stimer = System.Diagnostics.Stopwatch.StartNew();
            ThreadUtils.Delay(10);
            do
            {
                done = grabber.getStringRemoteModule("@done UserSetLoad");
                ThreadUtils.Delay(5);
            } while (done != "True");
        }

        /// <summary>
        /// Same load-and-wait sequence as ResetCamera for the set named by the enum's ToString,
        /// then logs the elapsed time.
        /// </summary>
        public void LoadUserSet(UserSet userSet)
        {
            grabber.setStringRemoteModule("UserSetSelector", userSet.ToString());
            grabber.executeRemoteModule("UserSetLoad");
            string done;
            System.Diagnostics.Stopwatch stimer = System.Diagnostics.Stopwatch.StartNew();
            ThreadUtils.Delay(10);
            do
            {
                done = grabber.getStringRemoteModule("@done UserSetLoad");
                ThreadUtils.Delay(5);
            } while (done != "True");
            Console.WriteLine("Completed loading UserSet {0} in {1} ms", userSet, stimer.ElapsedMilliseconds);
        }

       

        /// <summary>
        /// Stops acquisition, loads the requested user set, then writes registers for the camera
        /// type. The setting is stored and buffers marked for reallocation only when every write
        /// succeeds; any exception is traced and rethrown, leaving earlier writes applied.
        /// </summary>
        public void SetGrabberConfig(CameraSetting setting)
        {
            try
            {
                Console.WriteLine("Setting FG [{0}]", cameraInfo.cameraIndex);
                Console.WriteLine("Gain {0}; Exposure {1}ms", setting.gain, setting.exposureTime);
                StopRecord();
                // A user set is loaded only when it differs from the one the camera has selected
                // (OpenCamera's reset selects Default), and before any register write, because
                // loading a set overwrites them.
                if (grabber != null && setting.userSet.ToString() != grabber.getStringRemoteModule("UserSetSelector"))
                    LoadUserSet(setting.userSet);

                // Without a grabber nothing is written and the setting is not stored.
                if (grabber == null) return;

                // ReverseX is written before the vertical-flip check, so a rejected setting still
                // leaves the horizontal flip applied.
                grabber.setIntegerRemoteModule("ReverseX", setting.horizFlip ? 1 : 0);
                if (setting.vertFlip) throw new Exception("This camera does not support Vertical Flip!");
                grabber.setIntegerRemoteModule("Width", setting.xResolution);
                grabber.setIntegerRemoteModule("OffsetX", setting.xOffset);
                if (cameraInfo.cameraType == CameraType.CoaxlinkGrabber)
                {
                    grabber.setIntegerRemoteModule("Height", setting.yResolution);
                    grabber.setIntegerRemoteModule("OffsetY", setting.yOffset);

                    // The frame rate is fixed at 10 and not taken from the setting.
                    grabber.setIntegerRemoteModule("AcquisitionFrameRate", 10);

                    // Exposure is held in ms and written in µs; the readback catches values the
                    // camera adjusted, e.g. 5 ms writes 5000, and a readback of 4992 throws,
                    // reported as 4 ms by integer division.
                    grabber.setIntegerRemoteModule("ExposureTime", setting.exposureTime * 1000);
                    long actualExposure = grabber.getIntegerRemoteModule("ExposureTime");
                    if (actualExposure != setting.exposureTime * 1000)
                        throw new Exception(string.Format("Could not set-up the correct exposure. Intended {0} ms; Set {1} ms",
                            setting.exposureTime, actualExposure / 1000));

                    grabber.setFloatRemoteModule("Gain", setting.gain);
                    // Only 8 and 10 bits are accepted on this path; any other depth throws after
                    // exposure and gain were already written.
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
                    else
                        throw new Exception(Str.SafeFmt("Invalid Setting for FG[{0}] - CameraBitsPerPixel = {1} not supported by camera",
                            cameraInfo.cameraIndex, setting.bitsPerPixel));

                    // Hardware trigger selects trigger-controlled timed exposure and free run
                    // selects plain timed exposure; any other mode throws.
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

                    // Triggers come from the IO connector on the rising edge, and the strobe fires
                    // automatically with no delay, conducting while active. CameraControlMethod is
                    // written to the device module, not the remote module like the rest.
                    grabber.setIntegerRemoteModule("TriggerSource", (int)TriggerSources.IO_Connector);
                    grabber.setIntegerRemoteModule("TriggerActivation", (int)TriggerActivations.RisingEdge);
                    grabber.setIntegerRemoteModule("FlashStrobeMode", (int)FlashStrobeModes.Automatic);
                    grabber.setIntegerRemoteModule("FlashStrobeDelay", 0);
                    grabber.setIntegerRemoteModule("FlashStrobeActiveState", (int)FlashStrobeActiveStates.Conducting);
                    grabber.setIntegerDeviceModule("CameraControlMethod", (int)CameraControlMethods.NC);
                }

                else if (cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
                {
                    // BitsPerPixel; All the depths may not be applicable for sensor
                    switch (setting.bitsPerPixel)
                    {
                        // The stream-module LUT configuration matches the chosen depth, e.g.
                        // M_10x10 for 10 bits; 10 and 12 bits both take two bytes per pixel in
                        // imageData.
                        case 8:
                            grabber.setIntegerRemoteModule("PixelFormat", (int)PixelFormat_ViewerWorks.Mono8);
                            imageData = new byte[setting.xResolution * setting.yResolution];
                            grabber.setStringStreamModule("LUTConfiguration", "M_8x8");
                            break;
                        case 10:
                            grabber.setIntegerRemoteModule("PixelFormat", (int)PixelFormat_ViewerWorks.Mono10);
                            imageData = new byte[setting.xResolution * setting.yResolution * 2];
                            grabber.setStringStreamModule("LUTConfiguration", "M_10x10");
                            break;
                        case 12:
                            grabber.setIntegerRemoteModule("PixelFormat", (int)PixelFormat_ViewerWorks.Mono12);
                            imageData = new byte[setting.xResolution * setting.yResolution * 2];
                            grabber.setStringStreamModule("LUTConfiguration", "M_12x12");
                            break;
                        default:
                            throw new Exception(Str.SafeFmt("Invalid Setting for FG[{0}] - CameraBitsPerPixel = {1} not supported by camera",
                            cameraInfo.cameraIndex, setting.bitsPerPixel));
                    }

                    // stream module
                    grabber.setIntegerStreamModule("ScanLength", setting.yResolution);
                    // ScanLength and BufferHeight both equal yResolution, the same height used to
                    // size imageData.
                    grabber.setIntegerStreamModule("BufferHeight", setting.yResolution);

                    // remote module
                    grabber.setIntegerRemoteModule("AnalogGain", (int)setting.gain);
                    // AnalogGain, just written, takes the float gain truncated to an integer, e.g.
                    // 2.7 becomes 2. TriggerMode is set On here and again in the TDI branch; the
                    // area branch switches it Off.
                    grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.On);
                    grabber.setIntegerRemoteModule("TriggerActivation", (int)TriggerActivations.RisingEdge);

                    // TDI mode runs at setting.lineRate; any rate above 250000 Hz throws, e.g.
                    // 300000.
                    if (setting.useTDI)
                    {
                        grabber.setIntegerRemoteModule("OperationMode", (int)OperationMode_Viewworks.TDI);
                        grabber.setIntegerRemoteModule("DeviceScanTypeReg", 1);
                        int lineRate_Hz = setting.lineRate;
                        if (lineRate_Hz > 250000)
                            throw new Exception(Str.SafeFmt("Invalid Line Rate Camera [{0}] computed ({1}) for Exposure = {2}ms and CameraBitsPerPixel = {3}!",
                                cameraInfo.cameraIndex, lineRate_Hz, setting.exposureTime, setting.bitsPerPixel));
                        grabber.setIntegerRemoteModule("AcquisitionLineRate", lineRate_Hz);

                        TDIScanDirection_ViewWorks tdiDirection;
                        Enum.TryParse(setting.scanDirection.ToString("g"), out tdiDirection);
                        // The register receives the numeric value of setting.scanDirection as it
                        // is.
                        grabber.setIntegerRemoteModule("ScanDirection", (int)setting.scanDirection);

                        grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.On);
                        // A rescaler rate of exactly 1, or any rate of 0 or below, disables
                        // rescaling; any other, e.g. 0.5, enables it with that rate.
                        if (setting.triggerRescalerRate == 1f || setting.triggerRescalerRate <= 0f)
                            grabber.setIntegerRemoteModule("TriggerRescalerMode", 0);
                        else
                        {
                            grabber.setIntegerRemoteModule("TriggerRescalerMode", 1);
                            grabber.setFloatRemoteModule("TriggerRescalerRate", setting.triggerRescalerRate);
                        }
                    }
                    else  // non-tdicamera
                    {
                        // Area mode runs without trigger or rescaling and is timed by
                        // ExposureTime.
                        grabber.setIntegerRemoteModule("OperationMode", (int)OperationMode_Viewworks.Area);
                        grabber.setIntegerRemoteModule("DeviceScanTypeReg", 0);
                        grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.Off);
                        grabber.setIntegerRemoteModule("TriggerRescalerMode", 0);
                        // ms to µs, as on the Coaxlink path.
                        grabber.setIntegerRemoteModule("ExposureTime", setting.exposureTime * 1000);
                    }
                }
                else
                    throw new Exception(string.Format("Camera {0} is not implemneted as a coax express camera", cameraInfo.cameraType));

                // Written for both camera types; clearing buffersAllocated afterwards makes the
                // next StartRecord reallocate for the new sizes.
                grabber.setFloatRemoteModule("BlackLevel", setting.blackLevel);
                cameraSetting = setting;
                buffersAllocated = false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Set FrameGrabber Config Error: {0}", ex.Message));
                throw;
            }
        }


        #region External Trigger Configuration
        /// <summary>
        /// Switches the exposure mode between external trigger control and timed exposure
        /// </summary>
        /// <param name="useExternalTrigger"></param>
        public void SetGrabberConfig4Trigger(bool useExternalTrigger = true)
        {
            // Only ExposureMode changes; trigger source and edge stay as SetGrabberConfig wrote
            // them.
            if (useExternalTrigger)
                grabber.setIntegerRemoteModule("ExposureMode", (int)ExposureModes.TimedTriggerControl);
            else
                grabber.setIntegerRemoteModule("ExposureMode", (int)ExposureModes.Timed);
        }
        #endregion

        /// <summary>
        /// Turns off notification for every stream-port event selector, disposes the grabber and
        /// decrements the shared count; every exception is swallowed, so Connected stays unchanged
        /// if disposal throws.
        /// </summary>
        public void CloseCamera()
        {
            try
            {
                if (grabber != null)
                {
                    grabber.runScript("var p = grabbers[0].StreamPort; for (var s of p.$ee('EventSelector')) {p.set('EventNotification['+s+']', false);}");
                    grabber.Dispose();
                    openGrabbers--;
                }

                if (ShareGenTL != null && openGrabbers == 0)
                {
                    // The shared GenTL is disposed with the last open grabber. Nulling the
                    // field makes the next access create a new one.
                    ShareGenTL.Dispose();
                    genTL = null;
                }

                Connected = false;
            }
            catch (Exception)
            {
            }
        }


        #region Euresys Trigger Methods

        /// <summary>
        /// Issues one StartCycle command to the camera; the info argument is not used.
        /// </summary>
        public void SoftTrigger(ImageInfo info = null)
        {
            grabber.executeRemoteModule("StartCycle");
        }
        #endregion
        #region Camera Settings
        /// <summary>
        /// Returns the raw register value, which SetExposureTime and SetGrabberConfig write in µs,
        /// so 5 ms reads back as 5000. Any failure, including a null grabber, yields 0.
        /// </summary>
        public float GetExposureTime()
        {
            try
            {
                return grabber.getIntegerRemoteModule("ExposureTime");
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Any failure, including a null grabber, yields 0 rather than an exception.
        /// </summary>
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

        public void SetExposureTime(float ms)
        {
            try
            {
                // The float product is truncated toward zero, e.g. 2.5 ms gives 2500 and 0.0004 ms
                // gives 0; any error is swallowed, so a rejected value goes unreported.
                grabber.setIntegerRemoteModule("ExposureTime", (long)(ms * 1000)); //exposureTime in microseconds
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

        /// <summary>
        /// Gamma get and set follow the gain pair: reads return 0 on failure and writes ignore
        /// errors.
        /// </summary>
        public float GetGamma()
        {
            try
            {
                return (float)grabber.getFloatRemoteModule("Gamma");
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public void SetGamma(float gamaValue)
        {
            try
            {
                grabber.setFloatRemoteModule("Gamma", gamaValue);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A mono camera has no white balance.
        /// </summary>
        public bool SetWB(float r, float g, float b)
        {
            return false;
        }
        #endregion
        #region Image Acquisition
        /// <summary>
        /// Needs cameraInfo, cameraSetting and imageData, so SetGrabberConfig must have run. A
        /// second call while running only logs; a null grabber is traced and nothing starts.
        /// </summary>
        public void StartRecord()
        {
            if (running == true)
            {
                Console.WriteLine("Started Capture on FG [{0}] is already running", grabberIndex);
                return;
            }
            if (grabber == null)
            {
                System.Diagnostics.Trace.WriteLine("StartRecord出错，grabber == null");
                return;
            }
            // For Viewworks, AcquisitionStop is sent to the camera before events and buffers are
            // set up.
            if (cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
            {
                grabber.executeRemoteModule("AcquisitionStop");
            }

            // Enables grabber events, then turns on notification for every event selector the
            // stream port lists; CloseCamera's script turns them off again.
            grabber.enableAllEvent();
            grabber.runScript("var p = grabbers[0].StreamPort; for (var s of p.$ee('EventSelector')) {p.set('EventNotification['+s+']', true);}");
            // The first start after a config allocates BUFFER_COUNT (2) buffers; later restarts
            // keep them, flushing pending ones and resetting the queue so frames from a previous
            // run are not delivered.
            if (buffersAllocated == false)
            {
                grabber.reallocBuffers(BUFFER_COUNT);
                buffersAllocated = true;
            }
            else
            {
                grabber.flushBuffers();
                grabber.resetBufferQueue();
            }

            // Restarts at 0 for each start and counts every callback.
            imageCounter = 0;

            // Define the onNewBuffer callback.
            // It is called in a Euresys.EGenTL thread
            grabber.onNewBufferEvent = delegate (EGrabberCallbackMultiThread g, NewBufferData data)
            {
                // Scoped buffers are re-queued in the acquisition engine at the end of the scope
                using (ScopedBuffer buffer = new ScopedBuffer(g, data))
                {
                    imageCounter++;
                    IntPtr bufferPointer;
                    ImageEventData imgEventData;
                    byte[] frameData;
                    try
                    {
                        // read the buffer memory
                        swEuresysGetImageInfo.Start();
                        // The copy reads imageData.Length bytes from this base address, so each
                        // buffer must hold at least one configured frame.
                        buffer.getInfo(gc.BUFFER_INFO_CMD.BUFFER_INFO_BASE, out bufferPointer);
                        swEuresysGetImageInfo.Stop();
                        swImageCopy.Start();
                        // copy the data into managed memory to process the image outside of the onNewBufferEvent callback
                        // each frame gets its own array, so the next callback does not overwrite it
                        frameData = new byte[imageData.Length];
                        Marshal.Copy(bufferPointer, frameData, 0, imageData.Length);
                        swImageCopy.Stop();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception copying data for FG [{0}]: {1}", grabberIndex, ex.Message);
                        // Rethrowing here raises on the EGenTL thread, and no event is raised for
                        // this frame.
                        throw;
                    }
                    imgEventData = new ImageEventData();
                    imgEventData.data = frameData;
                    // Non-TDI 8-bit frames get TDI_Use and TDI frames of 9 to 16 bits get
                    // TDI_And12; any other combination, e.g. 8-bit TDI, keeps the imgType
                    // ImageEventData starts with.
                    if (!cameraSetting.useTDI && cameraSetting.bitsPerPixel == 8)
                        imgEventData.imgType = ImageTypeName.TDI_Use;
                    if (cameraSetting.useTDI && cameraSetting.bitsPerPixel > 8 && cameraSetting.bitsPerPixel <= 16)
                    {
                        imgEventData.imgType = ImageTypeName.TDI_And12;
                    }
                    imgEventData.imageInfo = new ImageInfo()
                    {
                        Width = cameraSetting.xResolution,
                        Height = cameraSetting.yResolution,
                    };
                    // Handlers run synchronously inside the using block, so the buffer is requeued
                    // only after they return; frameData is a fresh array the handlers may keep.
                    ImageReceived?.Invoke(imgEventData);
                }
            };

            // The callback is attached before start so the first frame is handled.
            grabber.start();
            running = true;
        }

        /// <summary>
        /// Does nothing unless StartRecord got as far as starting; Viewworks also gets
        /// AcquisitionStop and StopScan, with StopScan errors traced and ignored, and events are
        /// disabled last.
        /// </summary>
        public void StopRecord()
        {
            if (running == true)
            {
                grabber.stop();

                if (cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
                {
                    grabber.executeRemoteModule("AcquisitionStop");
                    try
                    {
                        grabber.executeSystemModule("StopScan");
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("StopRecord error:" + e.Message);
                    }
                }
                grabber.disableAllEvent();
                running = false;
            }
        }

        /// <summary>
        /// Viewworks only: switches the trigger off so the camera runs freely, starts acquisition,
        /// runs DSNUGenerate, polls its done flag every 5 ms after 10 ms, then stops and sets
        /// TriggerMode On whatever it was before. Frames taken meanwhile still reach ImageReceived,
        /// and StartRecord needs SetGrabberConfig to have run first.
        /// </summary>
        public void DoDarkFrame()
        {
            if (cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
            {
                grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.Off);
                StartRecord();
                grabber.executeRemoteModule("DSNUGenerate");
                string done;
                System.Diagnostics.Stopwatch stimer = System.Diagnostics.Stopwatch.StartNew();
                ThreadUtils.Delay(10);
                do
                {
                    done = grabber.getStringRemoteModule("@done DSNUGenerate");
                    ThreadUtils.Delay(5);
                } while (done != "True");
                stimer.Stop();
                StopRecord();
                grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.On);
                Console.WriteLine("DSNU Generate completed for Camera [{0}] in {1} ms", cameraInfo.cameraIndex, stimer.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Same sequence as DoDarkFrame, running DSNULoad and polling its done flag.
        /// </summary>
        public void LoadDSNU()
        {
            if (cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
            {
                grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.Off);
                StartRecord();
                grabber.executeRemoteModule("DSNULoad");
                string done;
                System.Diagnostics.Stopwatch stimer = System.Diagnostics.Stopwatch.StartNew();
                ThreadUtils.Delay(10);
                do
                {
                    done = grabber.getStringRemoteModule("@done DSNULoad");
                    ThreadUtils.Delay(5);
                } while (done != "True");
                stimer.Stop();
                StopRecord();
                grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.On);
                Console.WriteLine("DSNU Generate completed for Camera [{0}] in {1} ms", cameraInfo.cameraIndex, stimer.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Same sequence as DoDarkFrame, running PRNUGenerate and polling its done flag.
        /// </summary>
        public void DoPRNUFrame()
        {
            if (cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
            {
                grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.Off);
                StartRecord();
                grabber.executeRemoteModule("PRNUGenerate");
                string done;
                System.Diagnostics.Stopwatch stimer = System.Diagnostics.Stopwatch.StartNew();
                ThreadUtils.Delay(10);
                do
                {
                    done = grabber.getStringRemoteModule("@done PRNUGenerate");
                    ThreadUtils.Delay(5);
                } while (done != "True");
                stimer.Stop();
                StopRecord();
                grabber.setIntegerRemoteModule("TriggerMode", (int)Trigger_ViewWorks.On);
                Console.WriteLine("DSNU Generate completed for Camera [{0}] in {1} ms", cameraInfo.cameraIndex, stimer.ElapsedMilliseconds);
            }
        }
        #endregion
        #region Device Information
        /// <summary>
        /// Reads the serial number from the interface module; any failure, including a null
        /// grabber, gives an empty string.
        /// </summary>
        public string GetFrameGrabberSN()
        {
            try
            {
                return grabber.getStringInterfaceModule("SerialNumber");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Name returns this device serial number, so Name is empty while no grabber is open or the
        /// query fails.
        /// </summary>
        public string GetDeviceName()
        {
            try
            {
                grabber.getInfoDeviceModule(gc.DEVICE_INFO_CMD.DEVICE_INFO_SERIAL_NUMBER, out string serialNumber);
                return serialNumber;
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
                // The device version string; empty on any failure.
                grabber.getInfoDeviceModule(gc.DEVICE_INFO_CMD.DEVICE_INFO_VERSION, out string version);
                return version;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        #endregion
        #region Stats methods
        /// <summary>
        /// Prints both timers' summaries tagged with grabberIndex.
        /// </summary>
        public void PrintStatsInfo()
        {
            Console.WriteLine("Image Copy on FG [{0}] Stats: {1}", grabberIndex, swImageCopy.ToString());
            Console.WriteLine("Image GetInfo on FG [{0}] Stats: {1}", grabberIndex, swEuresysGetImageInfo.ToString());
        }

        public void ResetStats()
        {
            swImageCopy.Reset();
            swEuresysGetImageInfo.Reset();
        }
        #endregion
        #endregion
        #endregion
    }
}
