/*
 * Drives a Sapera LT camera and passes each captured frame on as raw bytes. Connect builds three
 * objects in a fixed order: an acquisition loaded from a .ccf file, a multi-frame buffer sized
 * from the setting, and an acquisition-to-buffer transfer. It then allocates imageData.
 * StartRecord begins grabbing, and each end-of-frame notification copies the buffer into
 * imageData, optionally scales the pixels by white-balance gains and raises ImageReceived.
 * StopRecord halts grabbing, and DisConnect stops, destroys and disposes the objects. Connect must
 * run before StartRecord, XResolution or YResolution.
 */
using DALSA.SaperaLT.SapClassBasic;
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using BelteVik.Control.Interface;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Helper.Data;
using DataModels.Enums;

namespace BelteVik.Control.Device.Physical
{
    public class VDaslaTDICamera : DevBase, ICamera
    {
        private const string CONFIG_CATEGORY_CAMERA = "DaslaCamera";
        /// <summary>
        /// Number of frames passed to SapBufferWithTrash when the buffer is created.
        /// </summary>
        private const int Default_Nbr_buffers = 50;

        SapAcquisition _Acquisition;
        /// <summary>
        /// Set to true only when Grab succeeds; StopRecord does nothing unless it is set.
        /// </summary>
        bool _bRecordOn;
        SapAcqToBuf _Xfer;
        CameraSetting cameraSetting;

        /// <summary>
        /// Chooses between the acquisition path and the buffer-only path in CreateAcqObject.
        /// </summary>
        bool _online = true;           
        SapBuffer frameBuffer;
        /// <summary>
        /// Allocated in Connect and overwritten in place by every frame.
        /// </summary>
        byte[] imageData;

        SapLocation _ServerLocation = new SapLocation(1, 0);
        /// <summary>
        /// The acquisition loads this file; the buffer size comes from cameraSetting, not from this
        /// file.
        /// </summary>
        string baseConfigPath = @"C:\CONFIG\DEVCFG\Camera\DalsaViewWorks-8K.ccf";

        /// <summary>
        /// Used as both the file and the section name when BitsPerPixel is read.
        /// </summary>
        private readonly string CAMERA_CONFIG_NAME = DevHelper.Get.CameraCfgName;

        /// <summary>
        /// 初始化构造函数
        /// </summary>
        /// <param name="setting">相机基本配置</param>
        public VDaslaTDICamera(string name, CameraSetting setting) : base(name)
        {
            cameraSetting = setting;
            // A null setting is rejected here because CreateAcqObject and xfer_XferNotify read it
            // without checks.
            if (cameraSetting == null)
            {
                throw new Exception(string.Format("Invalid setting used in the camera constructor!", setting));
            }
        }

        public event CameraExposureEndHandle CameraExposureEventHandle;
        public event ImageReceiveEventHandle ImageReceived;

        public int BitsPerPixel
        {
            get
            {
                int bit = 12;

                // Reads the ini value on every access, with no caching.
                BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(CAMERA_CONFIG_NAME, CAMERA_CONFIG_NAME, "BitsPerPixel", out bit);
               return  bit;
            }
        }

        public ImageInfoQueue ImageInfos => throw new NotImplementedException();

        public int InitialExposureTime_ms => throw new NotImplementedException();

        public float InitialGain => throw new NotImplementedException();

        public float InitialGama => throw new NotImplementedException();

        public bool IsHardwareTrigger { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public string Name => CONFIG_CATEGORY_CAMERA;
        public double PixelSize => throw new NotImplementedException();

        /// <summary>
        /// Reads the live buffer, so it only works between Connect and DisConnect, which sets
        /// frameBuffer to null.
        /// </summary>
        public int XResolution => frameBuffer.Width;

        public int YResolution => frameBuffer.Height;

        static void AcqCallback(object sender, SapAcqNotifyEventArgs argsSignal)
        {

        }


        /// <summary>
        /// Attached to SignalNotify in CreateAcqObject; the notification is received and ignored.
        /// </summary>
        static void GetSignalStatus(object sender, SapSignalNotifyEventArgs argsSignal)
        {        }

        /// <summary>
        /// 初始化对象
        /// </summary>
        /// <returns></returns>
        bool CreateAcqObject()
        {
            // The buffer is built after the acquisition because it takes XferParams.Format from
            // it. The transfer is built last because it needs both.
            if (_online)
            {
                _Acquisition = new SapAcquisition(_ServerLocation, baseConfigPath);
                InitialBuffer(cameraSetting.xResolution, cameraSetting.yResolution);
                _Xfer = new SapAcqToBuf(_Acquisition, frameBuffer);

                // With EndOfFrame on the first pair, xfer_XferNotify fires once for each completed
                // frame.
                _Xfer.Pairs[0].EventType = SapXferPair.XferEventType.EndOfFrame;
                _Xfer.XferNotify += new SapXferNotifyHandler(xfer_XferNotify);
                _Xfer.XferNotifyContext = this;

                _Acquisition.SignalNotify += new SapSignalNotifyHandler(GetSignalStatus);
                _Acquisition.SignalNotifyContext = this;
            }
            else
            {
                frameBuffer = new SapBuffer(); //with no camera, work off dummy buffer for software testing
            }


            // If allocation fails, every object is released and nulled, so a later Connect starts
            // from scratch.
            if (!CreateObjects())
            {
                DisposeObjects();
                Trace.WriteLine("VDaslaTDICamera CreateObjects False!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Allocates the acquisition, then the buffer, then the transfer, skipping any that are
        /// already initialized. A failed acquisition or transfer destroys everything and returns
        /// false.
        /// </summary>
        bool CreateObjects()
        {        
            if ((_Acquisition != null) && !_Acquisition.Initialized)
            {
                if (!_Acquisition.Create())
                {
                    DestroyObjects();
                    return false;
                }
            }
            if ((frameBuffer != null) && !frameBuffer.Initialized)
            {
                if (!frameBuffer.Create())
                {
                    DestroyObjects();
                }
                // Zeroes the freshly created buffer, so frames read before the first transfer are
                // black.
                frameBuffer.Clear();
            }

            if ((_Xfer != null) && !_Xfer.Initialized)
            {
                if (!_Xfer.Create())
                {
                    DestroyObjects();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 销毁对象
        /// </summary>
        void DestroyObjects()
        {  
            // Releases the objects in the reverse order of creation, transfer first, because it
            // depends on the other two. The objects themselves stay in their fields.
            if ((_Xfer != null) && _Xfer.Initialized) _Xfer.Destroy();      
            if ((frameBuffer != null) && frameBuffer.Initialized) frameBuffer.Destroy();           
            if ((_Acquisition != null) && _Acquisition.Initialized) _Acquisition.Destroy();
        }

        /// <summary>
        /// 释放对象
        /// </summary>
        void DisposeObjects()
        {
            // Nulling each field makes the later null checks in DestroyObjects and CreateObjects
            // skip the disposed objects.
            if (_Xfer != null) {
                _Xfer.Dispose();
                _Xfer = null;
            }
            if (frameBuffer != null) {
                frameBuffer.Dispose();
                frameBuffer = null;
            }
            if (_Acquisition != null) {
                _Acquisition.Dispose();
                _Acquisition = null;
            }
        }

        void InitialBuffer(int wd, int ht)
        {
            SapBuffer.MemoryType bufType;
            // Uses ScatterGather memory when the server supports it, otherwise
            // ScatterGatherPhysical.
            if (SapBuffer.IsBufferTypeSupported(_ServerLocation, SapBuffer.MemoryType.ScatterGather))
                bufType = SapBuffer.MemoryType.ScatterGather;
            else
                bufType = SapBuffer.MemoryType.ScatterGatherPhysical;

            // SapBufferWithTrash adds a trash buffer that receives frames when all others are
            // full; those frames arrive with Trash set.
            frameBuffer = new SapBufferWithTrash(Default_Nbr_buffers, wd, ht, _Acquisition.XferParams.Format, bufType);
        }

        void xfer_XferNotify(object sender, SapXferNotifyEventArgs argsNotify)
        {
            // Frames that landed in the trash buffer are dropped without raising ImageReceived.
            if (argsNotify.Trash)
            {
                return;
            }

            try
            {

                IntPtr  bufferData;

                frameBuffer.GetAddress(out bufferData);
                  
                // Copies Width*Height*BytesPerPixel bytes; for example, 4x2 at 1 byte per pixel
                // copies 8 bytes. That matches the size Connect gave imageData.
                Marshal.Copy(bufferData, imageData, 0, frameBuffer.Width * frameBuffer.Height * frameBuffer.BytesPerPixel);

               // Gains apply only after SetWB or a setting has supplied RGBGain; otherwise the raw
               // bytes are passed on.
               if(cameraSetting.RGBGain!=null)
                    WB(cameraSetting.RGBGain[0], cameraSetting.RGBGain[1], cameraSetting.RGBGain[2]);
                ImageEventData data = new ImageEventData();

                // Every event hands out the same array, which the next frame overwrites, so a
                // handler must copy the data to keep it.
                data.data = imageData;
                data.imgType = ImageTypeName.IMAGE_ROW;
                data.imageInfo = new ImageInfo()
                {
                    Width = frameBuffer.Width,
                    Height = frameBuffer.Height,
                };

                ImageReceived?.Invoke(data);
            }
            catch (Exception e)
            {
                // Errors, including those thrown by ImageReceived handlers, are only traced, and
                // that frame is lost.
                Trace.WriteLine(e.Message);
            }
           

        }

        public void CloseCamera()
        {
            DisConnect();
        }

        public override void Connect()
        {
            if (this.CreateAcqObject())
            {
                // Sized from the created buffer, so the setting's resolution decides the per-frame
                // copy length.
                imageData = new byte[frameBuffer.Width * frameBuffer.Height * frameBuffer.BytesPerPixel];
                Connected = true;
            }
            else
                throw new Exception("VDaslaTDICamera Connect Error");
        }

        public override void DisConnect()
        {
            // Stops grabbing first so that no transfer is running while its objects are destroyed,
            // then disposes them.
            StopRecord();
            DestroyObjects();
            DisposeObjects();
            Connected = false;
        }

        public float GetExposureTime()
        {
            throw new NotImplementedException();
        }

        public float GetGain()
        {
            throw new NotImplementedException();
        }

        public float GetGamma()
        {
            throw new NotImplementedException();
        }

        public string GetVersion()
        {
            throw new NotImplementedException();
        }

        public void Init()
        {
            throw new NotImplementedException();
        }

        public void OpenCamera()
        {
            throw new NotImplementedException();
        }

        public override void Reset()
        {
            throw new NotImplementedException();
        }

        public void SetExposureTime(float ms)
        {
            throw new NotImplementedException();
        }

        public void SetGain(float gainValue)
        {
            throw new NotImplementedException();
        }

        public void SetGamma(float gamaValue)
        {
            throw new NotImplementedException();
        }

        public void SoftTrigger(ImageInfo info = null)
        {
            throw new NotImplementedException();
        }

        public void StartRecord()
        {
            Trace.WriteLine("彩色相机开始记录");

            // Calling StartRecord while already grabbing restarts the transfer instead of failing.
            if (_Xfer.Grabbing)
                StopRecord();

            // Re-initializes the transfer and resets the frame-rate counters before each new grab.
            _Xfer.Init(true);

            _Xfer.FrameRateStatistics.Reset();

            if (_Xfer.Grab())
                _bRecordOn = true;
            else
            {
                _bRecordOn = false;
            }
        }

        public void StopRecord()
        {
        Trace.WriteLine("彩色相机停止记录");

            if (_bRecordOn)
            {
                // If Freeze fails, _bRecordOn stays true so that a later StopRecord tries again.
                if (_Xfer.Freeze())
                {
                    _Xfer.Abort();
                    _bRecordOn = false;
                }
            }
        }

        public bool SetWB(float r, float g, float b)
        {
            // Takes effect from the next frame, because xfer_XferNotify reads RGBGain for every
            // frame.
            this.cameraSetting.RGBGain = new float[3] { r,g,b};

            return true;
        }

        /// <summary>
        /// Treats imageData as one byte per pixel in 2x2 blocks: top-left times g, top-right times
        /// b, bottom-left times r, bottom-right times g. Results are clipped to 255, so 200 with
        /// g=1.5 gives 255, and 100 with g=0.8 gives 80. With an odd width or height, the last
        /// column or row is left unchanged.
        /// </summary>
        void WB(float r,float g,float b)
        {
            var wd = this.frameBuffer.Width;
            var height = this.frameBuffer.Height;

            for (var rowIndex = 0; rowIndex < height / 2; rowIndex++)//处理高度偶数
            {
                for (var i = 0; i < wd / 2; i++)
                {
                    // For wd=8, rowIndex=1 and i=2, index = 1*2*8 + 2*2 = 20; the block is 20 and
                    // 21, and 28 and 29 in the next row.
                    int index = rowIndex * 2 * wd + i * 2;

                    var pix_0 = index;//当前像素
                    var pix_1 =  pix_0+ 1;//当前像素下一个像素
                    var pix_2 =  pix_0 +  wd;//当前像素与下一行的像素
                    var pix_3 =  pix_2+ 1;//当前像素与下一行的下一个像素

                    var pix_0_value = this.imageData[pix_0] * g;
                    var pix_1_value = this.imageData[pix_1] * b;
                    var pix_2_value = this.imageData[pix_2] * r;
                    var pix_3_value = this.imageData[pix_3] * g;

                    if (pix_0_value > 255)
                        pix_0_value = 255;

                    if (pix_1_value > 255)
                        pix_1_value = 255;

                    if (pix_2_value > 255)
                        pix_2_value = 255;

                    if (pix_3_value > 255)
                        pix_3_value = 255;

                    this.imageData[pix_0] = (byte)pix_0_value;
                    this.imageData[pix_1] = (byte)pix_1_value;
                    this.imageData[pix_2] = (byte)pix_2_value;
                    this.imageData[pix_3] = (byte)pix_3_value;
                }
            }
        }

        internal void UpdateSetting(CameraSetting setting)
        {
            // Does a full reconnect so the buffers are rebuilt with the new resolution. Recording
            // is stopped by DisConnect and is not restarted here.
            this.cameraSetting = setting;
            this.DisConnect();
            this.Connect();
        }
    }
}
