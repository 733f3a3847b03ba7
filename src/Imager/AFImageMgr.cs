/*
 * Runs the camera-based autofocus loop. A trigger thread fires software triggers on the AF camera.
 * A focus-adjust thread takes each resulting frame from the camera's CheckCycle buffer, cuts it
 * into vertical strips, scores each strip with the native quality function and maps the sharpest
 * strip to a Z target through a table built from the AUTOFOCUS config section. The two threads
 * hand off through _TriggerFocusEvet, so each trigger normally follows the handling of the
 * previous frame, or a 1 s timeout. Init must run before Connect, which sets up the camera and
 * starts the threads; EnableAF and StartLive then choose between driving the stage's AF target and
 * only refreshing frames.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Helper.Tool;
using BelteVik.Control.Interface;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using BelteVik.Helper.Config;


namespace BelteVik.Imager
{
    public class AFImageMgr
    {
        #region 数据解析

        /// <summary>
        /// Holds recent frames for readers of GetNewImageData; it is created in Init, so reading
        /// before Init fails on the null buffer.
        /// </summary>
        private CyclicBuffer<ImageEventData> _AFDataInfo { get; set; }

        /// <summary>
        /// Takes one queued frame or returns null when TryGet finds none; the frame carries the
        /// camera's own byte array and the fixed metadata set in FocusAdjustThread.
        /// </summary>
        public ImageEventData GetNewImageData()
        {
            if (_AFDataInfo.TryGet(out ImageEventData val))
                return val;
            return null;
        }
        #endregion

        #region 参数调整
        /// <summary>
        /// Reads the autofocus constants from the AUTOFOCUS section of the device config, then cuts
        /// the FOV width into _DIV_CNT equal vertical strips and records each strip's rectangle and
        /// the Z its centre column maps to. Columns left over by the integer division are split
        /// evenly, half going to _DivOffset on the left: width 2592 with 10 strips gives divW 259
        /// and offset (2592 - 2590) / 2 = 1. Any exception, including the division by a zero
        /// _DIV_CNT, is swallowed and leaves the tables null.
        /// </summary>
        private void UpdateAFParameter()
        {
            try
            {
                int param = 0;            
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "AUTOFOCUS", "AUTO_P0_PIXEL", out param);
                _P0_PIXEL = param;

                double db = 0;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "AUTOFOCUS", "AUTO_Z0_MM", out db);
                _Z0_MM = (float)db;

                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "AUTOFOCUS", "AUTO_ZDelta_MM", out db);
                _DeltaZ_MM_PIXEL = (float)db;

                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "AUTOFOCUS", "AUTO_DIV_CNT", out param);
                _DIV_CNT = param;

                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "AUTOFOCUS", "AUTO_GAIN", out db);
                _Auto_Gain = (float)db;

                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "AUTOFOCUS", "AUTO_POLARITY", out param);
                _Polarity = param;

                // FovH and FovW are read only here, and this method runs only from the
                // constructor, so later FOV changes on AFInfoMgrHelper do not resize the strips.
                int h = AFInfoMgrHelper.Get.FovH;
                int w = AFInfoMgrHelper.Get.FovW;

                int divW = w / _DIV_CNT;

                int offsetw = (w - divW * _DIV_CNT) / 2;
                _DivOffset = offsetw;
                // Arrays are allocated only when null, so their length comes from the _DIV_CNT of
                // the first run.
                if (_fTblMap == null)
                {
                    _fTblMap = new float[_DIV_CNT];
                }
                if (_DivRectMap == null)
                {
                    _DivRectMap = new Rect[_DIV_CNT];
                }
                for (int i = 0; i < _DIV_CNT; i++)
                {
                    // centreCol is the pixel column at the strip centre; for strip 0 it is 1 + 0 +
                    // 129 = 130.
                    int centreCol = offsetw + divW * i + divW / 2;
                    // Linear map from column to height: with, say, Z0 = 0, P0 = 1296, DeltaZ =
                    // 0.001 and polarity 1, strip 0 (centre 130) gets (130 - 1296) × 0.001 =
                    // -1.166; a polarity of -1 flips the slope.
                    float fz = _Z0_MM + (centreCol - _P0_PIXEL) * _Polarity * _DeltaZ_MM_PIXEL;
                    // Strips span the full FOV height and sit side by side from _DivOffset;
                    // FocusAdjustThread copies pixels using exactly these widths and heights.
                    _DivRectMap[i] = new Rect(offsetw + i * divW, 0, divW, h);
                    _fTblMap[i] = fz;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        private Thread _FocusAdjustThread = null;
        /// <summary>
        /// Each worker loop runs while its flag is true; DisConnect clears all three.
        /// </summary>
        private bool _isRunninFocusAdjustThread = false;

        private Thread _FocusTriggerThread = null;
        private bool _isRunningFoucsTriggerThread = false;

        /// <summary>
        /// The AF camera, created once in Init and used by both worker threads and the mode
        /// switches.
        /// </summary>
        private CameraDVP2 _Cam = null;
        /// <summary>
        /// Set by Init; Connect throws while it is false.
        /// </summary>
        private bool _init = false;
        private bool _isConnected = false;
        private List<string[]> _TestTime = new List<string[]>();

        /// <summary>
        /// Defaults used until UpdateAFParameter reads the config; _DeltaZ_MM_PIXEL is the Z change
        /// per pixel column in the strip table formula.
        /// </summary>
        private int _P0_PIXEL = 0;
        private float _Z0_MM = 0f;
        private float _DeltaZ_MM_PIXEL = 1f;
        private int _DIV_CNT = 10;
        private float _Auto_Gain = 100f;
        private int _Polarity = 1;

        /// <summary>
        /// EnableAF and StartLive keep these two flags mutually exclusive; either one makes the
        /// adjust and trigger loops work.
        /// </summary>
        private bool _isEnableAF = false;
        private bool _isLive = false;

        private DevProxy _ACS = null;

        private Thread _AFProcessThread = null;
        private bool _isRunningAFProcessThread = false;
        private object _AFImageLock = new object();

        /// <summary>
        /// Per-strip Z target and pixel rectangle, indexed by strip number, plus the left margin
        /// before strip 0.
        /// </summary>
        private float[] _fTblMap = null;
        private Rect[] _DivRectMap = null;
        private int _DivOffset = 0;

        /// <summary>
        /// Starts unsignalled. FocusAdjustThread sets it after handling a frame, and
        /// FocusTriggerThread waits on it and resets it before the next soft trigger. EnableAF and
        /// StartLive set it to start the cycle.
        /// </summary>
        private ManualResetEvent _TriggerFocusEvet = new ManualResetEvent(false);

        /// <summary>
        /// Private, so the single instance comes only from Get, and the config is read once here.
        /// </summary>
        private AFImageMgr()
        {
            UpdateAFParameter();
        }

        private static volatile object lockObj = new object();
        private static AFImageMgr _Instance = null;
        /// <summary>
        /// Creates the instance lazily with double-checked locking on lockObj.
        /// </summary>
        public static AFImageMgr Get
        {
            get
            {

                if (_Instance == null)
                {
                    lock (lockObj)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new AFImageMgr();
                        }
                    }
                }
                return _Instance;
            }
        }

        #region test

        /// <summary>
        /// Writes _TestTime to a CSV on drive D named after the current UTC time (yyyyMMddHHmmss);
        /// any failure is shown in a message box and not rethrown.
        /// </summary>
        public void WriteTest()
        {
            try
            {
                string str = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                CSVUtils.WriteCSV("D:\\" + str + ".csv", false, _TestTime);
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.ToString());
            }

        }
        #endregion

        #region 测试接口-暂时启用
        /// <summary>
        /// Saves one frame as TIFF through SliceImage; the array is passed by ref but is not
        /// replaced here.
        /// </summary>
        public void SaveToDisk(ImageInfo inf, ref ushort[] pDat)
        {
            SliceImage.SaveAsTif(inf, pDat, 16);
        }

        int srcByteOffset = 0;
        /// <summary>
        /// Consumer loop: while connected and in AF or live mode, takes one frame, widens its 8-bit
        /// pixels to 16 bits, publishes it to _AFDataInfo, scores every strip and keeps the best.
        /// In AF mode it then releases the trigger and writes that strip's Z to the controller's
        /// AFTargetPos; in live mode it waits 30 ms and only releases the trigger. Exceptions in
        /// one pass are swallowed so the loop keeps running.
        /// </summary>
        private void FocusAdjustThread()
        {
            try
            {
                while (_isRunninFocusAdjustThread)
                {
                    try
                    {
                        if (_isConnected)
                        {

                            if (_isEnableAF || _isLive)
                            {
                                // TryGet leaves res null when no frame is waiting, and the pass
                                // only pauses 3 µs.
                                _Cam.CheckCycle.TryGet(out AFImagerResult res);

                                if (res != null)
                                {
                                    long size = res.imageInfo.w * res.imageInfo.h;

                                    int w = res.imageInfo.w;
                                    int h = res.imageInfo.h;
                                    ushort[] pData = new ushort[w * h];

                                    for (int i = 0; i < size; i++)
                                    {
                                        int val = res.pDat[i];
                                        // Moves each 8-bit sample into the high byte, so 200
                                        // becomes 51200 and the scorer sees 16-bit data.
                                        pData[i] = (ushort)(val << 8);
                                    }

                                    // The published event gets fixed date, id and index values
                                    // with only width and height from the frame, and its data is
                                    // the camera's byte array, not the shifted copy.
                                    ImageEventData eventData = new ImageEventData();
                                    ImageInfo info = new ImageInfo();

                                    info.Width = w;
                                    info.Height = h;
                                    info.Year = 2030;
                                    info.Month = 11;
                                    info.Day = 11;
                                    info.Type = ImageType.ContinueScan;
                                    info.colIndex = 0;
                                    info.rowIndex = 0;
                                    info.Id = "777777777";
                                    info.CycleNum = 1;
                                    info.rrowIndex = 0;
                                    info.rcolIndex = 0;
                                    info.SliceNumber = 1;
                                    info.SliceIndex = 0;
                                    eventData.data = res.pDat;
                                    eventData.imageInfo = info;
                                    this._AFDataInfo.Add(eventData);

                                    //分块计算质量评价值
                                    int maxIndex = 0;
                                    float[] scores = new float[_DIV_CNT];
                                    // The rectangles assume the frame is FovW by FovH as set in
                                    // Connect; if a strip row runs past the frame, BlockCopy
                                    // throws and the catch drops the whole frame.
                                    for (int i = 0; i < _DIV_CNT; i++)
                                    {
                                        Rect r = _DivRectMap[i];
                                        ushort[] strip = new ushort[((int)r.Width) * ((int)r.Height)];
                                        for (int j = 0; j < (int)r.Height; j++)
                                        {
                                            // BlockCopy counts bytes, two per ushort: for width
                                            // 2592, strip 1, row 0 and offset 1 this gives (0 + 1
                                            // + 259) × 2 = 520, which is pixel 260.
                                            srcByteOffset = (res.imageInfo.w * j + _DivOffset + i * ((int)r.Width)) * 2;
                                            Buffer.BlockCopy(pData, srcByteOffset, strip, j * ((int)r.Width) * 2, ((int)r.Width) * 2);
                                        }
                                        // The strict > keeps the first strip among equal scores.
                                        scores[i] = ExternAlogrithmHelper.Get.CalCulateImageQuility2((int)r.Width, (int)r.Height, strip);

                                        if (scores[i] > scores[maxIndex])
                                        {
                                            maxIndex = i;
                                        }
                                    }
                                    //对焦控制
                                    float value = _fTblMap[maxIndex];
                                    // The event is set before AFTargetPos is written, so the
                                    // trigger thread may fire the next frame while the target is
                                    // being sent.
                                    if (!_isLive)
                                    {
                                        _TriggerFocusEvet.Set();
                                        _ACS.Get<VACSControllerXYZ>().AFTargetPos = value;
                                    }
                                    else
                                    {
                                        // Live mode pauses 30 ms before releasing the trigger and
                                        // never sets a stage target.
                                        DelayUtils.UsDelay(30000); //延时30MS
                                        _TriggerFocusEvet.Set();
                                    }
                                }
                            }
                        }
                        DelayUtils.UsDelay(3);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Starts the adjust loop once; the flag is set before Start so the loop condition already
        /// holds when the thread runs.
        /// </summary>
        private void StartFocusThread()
        {
            if (_isRunninFocusAdjustThread)
                return;
            _FocusAdjustThread = new Thread(FocusAdjustThread);
            _FocusAdjustThread.IsBackground = true;
            _FocusAdjustThread.Name = "FocusAdjustThread";
            _isRunninFocusAdjustThread = true;
            _FocusAdjustThread.Start();
        }
        #endregion

        #region 对焦处理

        private void AFProcesThread()
        {
            while (_isRunningAFProcessThread)
            {
                try
                {
                    Thread.Sleep(10);
                }
                catch (Exception)
                {
                }
            }
        }

        private void StartAFProcessThread()
        {
            if (_isRunningAFProcessThread)
                return;
            _AFProcessThread = new Thread(AFProcesThread);
            _AFProcessThread.IsBackground = true;
            _AFProcessThread.Name = "AFProcesThread";
            _AFProcessThread.Start();
            _isRunningAFProcessThread = true;
        }

        #endregion

        #region 对焦触发
        /// <summary>
        /// Producer loop: while AF or live mode is on, waits up to 1 s for the adjust loop's
        /// signal, clears it, fires one software trigger and pauses 50 ms. The timeout keeps
        /// triggers coming even when no frame arrives to be handled.
        /// </summary>
        private void FocusTriggerThread()
        {
            try
            {
                while (_isRunningFoucsTriggerThread)
                {
                    try
                    {
                        if (_isEnableAF || _isLive)
                        {
                            _TriggerFocusEvet.WaitOne(1000);
                            // Because the reset happens here, a Set made during the trigger or the
                            // 50 ms pause stays signalled and releases the next wait at once.
                            _TriggerFocusEvet.Reset();
                            AFImageInfo inf = new AFImageInfo();
                            _Cam.SoftTrigger(inf);
                            DelayUtils.UsDelay(50000); //延时50MS / 20帧
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        private void StartFocusTriggerThread()
        {
            if (_isRunningFoucsTriggerThread)
                return;
            _FocusTriggerThread = new Thread(FocusTriggerThread);
            _FocusTriggerThread.IsBackground = true;
            _FocusTriggerThread.Name = "FocusTriggerThread";
            _isRunningFoucsTriggerThread = true;
            _FocusTriggerThread.Start();
        }

        #endregion

        #region Camera
        /// <summary>
        /// Camera user id used both to open the camera and in its settings.
        /// </summary>
        private string _CameraUserId => "UD00300000018";
        #endregion

        #region TEST
        ThumbMgr thum = new ThumbMgr("DDDDD");
        #endregion

        #region 资源初始化/初始化
        /// <summary>
        /// Marks the manager initialized, then creates and initializes the camera on the first call
        /// only. It stores the device proxy and builds a new frame buffer on every call, which
        /// drops frames queued before. Exceptions are swallowed.
        /// </summary>
        public void Init(DevProxy acs)
        {
            try
            {
                if (!_init)
                {
                    _init = true;
                }
                if (_Cam == null)
                {
                    _Cam = new CameraDVP2();
                    _Cam.Init();
                }
                _ACS = acs;
                _AFDataInfo = new CyclicBuffer<ImageEventData>(2, 7680000);
            }
            catch (Exception)
            {
            }
        }

        public void ImagerResultReceiveEvent(AFImagerResult args)
        {

        }

        /// <summary>
        /// Opens the camera and applies a software-triggered ROI of FovH rows by FovW columns at
        /// the offsets from AFInfoMgrHelper, with gain 1 and no mirroring. It then starts the
        /// adjust, trigger and process threads. _isConnected is set last, so the adjust loop idles
        /// until setup is done; on any failure it is cleared and the exception rethrown.
        /// </summary>
        public void Connect()
        {
            try
            {
                if (!_init)
                {
                    throw new Exception("未初始化对焦");
                }
                _Cam.Connect(_CameraUserId);
                AFCameraSetting set = new AFCameraSetting();
                set.userId = _CameraUserId;
                set.SoftTrigger = true;
                set.rOffset = AFInfoMgrHelper.Get.ROffset;
                set.cOffset = AFInfoMgrHelper.Get.COffset;
                set.rows = AFInfoMgrHelper.Get.FovH;
                set.cols = AFInfoMgrHelper.Get.FovW;
                set.exposureTime = 12000.0f; //设置为12000us
                set.gain = 1;
                set.horzMirror = false;
                set.verticalMirror = false;
                _Cam.SetCameraSetting(set);
                StartFocusThread();
                StartFocusTriggerThread();
                StartAFProcessThread();
                _isConnected = true;
            }
            catch (Exception e)
            {
                _isConnected = false;
                throw e;
            }
        }
        /// <summary>
        /// This clears the flags of the focus, trigger and AF process threads.
        /// </summary>
        public void DisConnect()
        {
            // The camera is closed only if Connect succeeded; the loops end after their current
            // pass.
            if ((_Cam != null) && _isConnected)
            {
                _Cam.DisConnect();
            }
            _isRunninFocusAdjustThread = false;
            _isRunningFoucsTriggerThread = false;
            _isRunningAFProcessThread = false;
        }
        #endregion

        #region 对焦模式接口
        /// <summary>
        /// Does nothing if AF is already on; otherwise leaves live mode and empties the camera
        /// buffer so stale frames are not scored. It then sets the controller's AF gain from
        /// AUTO_GAIN, enables AF on the controller and sets the event so a trigger fires at once
        /// rather than after the 1 s timeout.
        /// </summary>
        public void EnableAF()
        {
            try
            {
                if (_isEnableAF)
                    return;
                _isLive = false;
                _isEnableAF = true;
                _Cam.CheckCycle.Reset();
                _ACS.Get<VACSControllerXYZ>().AFGain = _Auto_Gain;
                _ACS.Get<IAutoFocus>().EnableAF(true, false);
                _TriggerFocusEvet.Set();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Clears the flag first, so both loops go idle on their next pass, then turns AF off on
        /// the controller.
        /// </summary>
        public void DisableAF()
        {
            try
            {
                _isEnableAF = false;
                _ACS.Get<IAutoFocus>().EnableAF(false, false);
            }
            catch (Exception)
            {
            }
        }
        public bool IsEnableAF => _isEnableAF;
        #endregion

        #region Live对焦模式接口
        /// <summary>
        /// Does nothing if live mode is already on; otherwise clears AF mode, empties the camera
        /// buffer and starts the trigger cycle, without calling the controller.
        /// </summary>
        public void StartLive()
        {
            if (_isLive)
                return;
            _isEnableAF = false;
            _isLive = true;
            _Cam.CheckCycle.Reset();
            _TriggerFocusEvet.Set();
        }

        /// <summary>
        /// Only clears the flag; the threads keep running and go idle.
        /// </summary>
        public void StopLive()
        {
            _isLive = false;
        }
        #endregion

        public void Dispose()
        {
            lock (lockObj)
            {

            }

        }
    }
}
