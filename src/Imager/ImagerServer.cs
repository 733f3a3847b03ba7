/*
 * Drives the line-scan cameras of an imaging run. It builds per-camera settings from the camera
 * config models and INI values, connects gray (CAM_BLACK) and color (CAM_WHITE) cameras, and
 * routes grabbed frames to the matching ImageProc and to registered observers. A run goes
 * StartTask, then StartOneScan and WaitOneScanDone for each scan, then CompleteTask, tracked
 * through the shared _ImagerStatus. A background thread started with the singleton counts down one
 * queue entry per block of the current scan and sets the status back to ready when the queue
 * empties or a 15-second deadline passes. Reconfiguring either opens cameras on first use or
 * updates the ones already open.
 */
namespace BelteVik.Imager
{
    using DataModels;
    using Newtonsoft.Json.Linq;
    using OpenCvSharp;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using BelteVik.Control.Device;
    using BelteVik.Control.Device.Physical;
    using BelteVik.Control.Helper;
    using BelteVik.Control.Interface;
    using BelteVik.Helper.Common.Utils;
    using BelteVik.Helper.Config;
    using BelteVik.Control.Helper.Common;
    using BelteVik.Instrument.Channel;

    /// <summary>采集模块的业务受理Server逻辑对象 </summary>
    public class ImagerServer
    {
        /// <summary>
        /// 每个回路每次曝光最多1200张缓存区
        /// </summary>
        const int BUFFER_CAPACITY_IMAGES_PERCAM_PEREXPOSURE = 1200;
        /// <summary>
        /// Deadline for the running scan, set by StartOneScan and compared against UtcNow on each
        /// pass of the check thread.
        /// </summary>
        private DateTime _EndOneScanExpireTime;

        /// <summary>
        /// Polling thread that runs ThreadImagerCheck, started with the singleton.
        /// </summary>
        private Thread _ImagerCheckThread;

        /// <summary>
        /// Countdown for the running scan: StartOneScan fills one entry per scan block, and the
        /// check thread removes one entry per pass until the queue is empty.
        /// </summary>
        private Queue<int> _CheckImageQueue = new Queue<int>();
        /// <summary>单例</summary>
        private static ImagerServer _Instance = null;
        /// <summary>当前一次扫描 的 信息 </summary>
        private ImagerTaskOneScanInfo _CurTaskOneScanInfo = null;

        /// <summary>接收 获取了图片的 的通知者 列表 </summary>
        private Dictionary<string, IImagerObserver> _ImageObservers = new Dictionary<string, IImagerObserver>();
        
        [Obsolete("即将废弃，不要使用")]
        private ImagerTaskRunStatus _ImagerStatus = ImagerTaskRunStatus.ReadyTask;

        /// <summary>多线程锁定对象，用于单例多线程并发访问</summary>
        private static object _lockObject = new object();
        /// <summary>
        /// Set once the first ConnectAndSetCfg has initialized the image manager, so later connects
        /// skip Init; ShutDown does not reset it.
        /// </summary>
        private bool _isBufferInit = false;
        private bool _isRunImagerThread = true;

        /// <summary>当前的运行 状态</summary>
        private ImagerLastErrorStatus _LastErrorStatus = ImagerLastErrorStatus.ImagerLastErrorStatus_OK;
        /// <summary>一次扫描的 超时时间 </summary>
        private TimeSpan _OneScanTimeout_ms = new TimeSpan(0, 0, 15);

        /// <summary>
        /// Camera INI file name used by IsCameraSimulated; GetConfigSettings reads the same name
        /// from DevHelper directly.
        /// </summary>
        private string CAMERA_CFG_NAME = DevHelper.Get.CameraCfgName;
        /// <summary>途像摄像头配置类</summary>
        public List<CameraSetting> CameraSettings
        { get; set; } = new List<CameraSetting>();
        /// <summary>
        /// Color cameras that OpenCameras connected, emptied by DisConnect and trimmed by
        /// OpenCameras' cleanup on failure.
        /// </summary>
        private List<ICamera> colorcameraList = new List<ICamera>();

        /// <summary>
        /// Task info from the latest StartTask; the check thread reads its TaskId and CycleNum when
        /// a scan times out, so StartTask must run before any scan.
        /// </summary>
        private ScanTaskInfo curRunInfo = null;

        private string DEV_CFG_NAME=DevHelper.Get.DevCfgName;
        /// <summary>
        /// Gray cameras that OpenCameras connected and tagged CAM_BLACK; these are the cameras the
        /// calibration and acquisition methods walk.
        /// </summary>
        private List<ICamera> grayCameraList = new List<ICamera>();

        /// <summary>成像模块管理类对象 </summary>
        private ImageManager imageMgrInstance = ImageManager.Get();

        /// <summary>
        /// Cached result of the last IsCameraSimulated read; SoftTrigger only fires while it is
        /// true, and ShutDown clears it.
        /// </summary>
        private bool isSimulateTrigger = false;
        #region constructor and get set属性
        /// <summary>构造函数</summary>
        private ImagerServer() {
            // The polling thread starts with the singleton and runs as a background thread, so it
            // does not keep the process alive at exit.
            _ImagerCheckThread = new Thread(ThreadImagerCheck) { IsBackground = true, Name = "ImagerCheck" };
            _ImagerCheckThread.Start();
        }

        /// <summary>
        /// Raised when the check thread sees a scan done, and when a task completes.
        /// </summary>
        public event ImagerCompleteOneScanEventHandler EventCompleteOneScanNotify;
        /// <summary>
        /// Raised from CompleteTask's finally block, so it fires even when the image manager's task
        /// completion throws.
        /// </summary>
        public event ImagerCompleteTaskEventHandler EventCompleteTaskNotify;

        /// <summary>单例模式 </summary>
        public static ImagerServer Get{
            get{
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two racing first callers from both constructing it,
                // which would start two check threads.
                if (_Instance == null){
                    lock (_lockObject){
                        if (_Instance == null){
                            _Instance = new ImagerServer();
                        }
                    }
                }
                return _Instance;
            }
        }

        public bool IsCameraSimulated{
            get{
                int isSimulate=0;
                // IsHardwareTrigger is inverted: a stored 0 gives true and enables SoftTrigger,
                // and any nonzero value gives false. Reading this property also overwrites the
                // cached flag.
                IniMgr.Get.GetIntFromConfig(CAMERA_CFG_NAME, "Camera", "IsHardwareTrigger",out isSimulate);
                isSimulateTrigger =! Convert.ToBoolean(isSimulate);
                return isSimulateTrigger;
            }
        }

        /// <summary>
        /// Always false; ConnectAndSetCfg passes it to ImageManager.Init.
        /// </summary>
        public bool IsSimulated{ get{
                return false;
            }
        }
        /// <summary>上一个错误码</summary>
        public ImagerLastErrorStatus LastErrorStatus{ get{ return _LastErrorStatus; }}

        /// <summary>获取当前状态</summary>
        public ImagerTaskRunStatus TaskStatus{     get{     return _ImagerStatus;  }}
        #endregion

        #region 相机控制函数
        /// <summary>
        /// 获取当前相机设置
        /// </summary>
        /// <param name="camType"></param>
        /// <returns></returns>
        private CameraSetting[] GetConfigSettings(CameraTypeEnum camType){
            // Returns null when no enumerated device has the requested type, and otherwise one
            // setting per matching device in enumeration order; any exception, including one from
            // the lookups below, reaches the caller.
            try {
                Dictionary<int, CAMConfig> commDevices = CAMHelper.Get.EnumDevice();
                int camCount = 0;
                // 分选两种类型相机
                Dictionary<int, CAMConfig> devCfgs = new Dictionary<int, CAMConfig>();
                // Only devices whose CamType equals camType are kept, so a gray request with two
                // gray devices yields a two-element array and every later entry matches the
                // requested kind.
                foreach (KeyValuePair<int, CAMConfig> pair in commDevices)
                {
                    if (camType == pair.Value.CamType){
                        devCfgs.Add(pair.Key, pair.Value);
                    }
                }
                
                camCount = devCfgs.Count;
                if (camCount < 1)  {
                    Trace.WriteLine("无可用相机设备"+camType);
                    return null;
                }
                //这是灰度相机的话只有一个
                CameraSetting[] settings = new CameraSetting[camCount];
                for (int i = 0; i < camCount; i++){
                    settings[i] = new CameraSetting();
                    settings[i].cameraInfo = new CameraInfo();
                }

                //这个麻烦写不然读取配置文件的类型多样化，没有彩色相机的配置写在文件里面所以只能分开
                int index = -1;
                List<CameraCfgModel> cfgModels = ConfigProxy.ReadCameraCfgs();
                foreach (KeyValuePair<int, CAMConfig> devCfg in devCfgs){
                    index++;
                    int xOffset = 0;
                    int yOffset = 0;
                    int xRes= 2464;
                    int yRes= 2464;
                    int blackLevel = 0;
                    int bitsPerPixel = 12;
                    int exTime = 30;
                    float[] rgbGain=new float[]{1,1,1};
                    
                    //加载图片存储格式
                    CameraCfgModel cfgModel= cfgModels.First(p => p.Name == devCfg.Value.CamType);
                    xRes = cfgModel.XResolution;
                    yRes = cfgModel.YResolution;
                    xOffset = cfgModel.XOffset;
                    exTime = cfgModel.ExposureTime;
                    rgbGain = cfgModel.RGBGain;

                    // Bits per pixel is read for both types from the INI section named by the
                    // device's cfgTag.
                    IniMgr.Get.GetIntFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "BitsPerPixel", out bitsPerPixel);

                    if (devCfg.Value.CamType == CameraTypeEnum.CAM_BLACK)
                    {
                        //读取黑色相机配置
                        double pixSz = 7.0;
                        IniMgr.Get.GetIntFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "YOffset", out yOffset);
                        IniMgr.Get.GetIntFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "BlackLevel", out blackLevel);
                        IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "PixelSize", out pixSz);

                        int lineRate = 66657;
                        IniMgr.Get.GetIntFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "LineRate", out lineRate);

                        double gain = 1;
                        IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "Gain", out gain);
                        double gamma = 1;
                        IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "Gama", out gamma); //亮度
                        int userSet = 0;
                        IniMgr.Get.GetIntFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "UserSet", out userSet);
                        UserSet ucUserSet = UserSet.Default;
                        // Values 0 to 4 map directly onto UserSet; any other value, such as 7,
                        // keeps UserSet.Default.
                        if (userSet >= 0 && userSet <= 4){
                            ucUserSet = (UserSet)userSet;
                        }
                        int scanDirection = 0;
                        IniMgr.Get.GetIntFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "ScanDirection", out scanDirection);
                        ScanDir dir = ScanDir.LineIn;
                        // Scan direction accepts 0 to 2; a value such as -1 or 3 keeps
                        // ScanDir.LineIn.
                        if (scanDirection >= 0 && scanDirection <= 2){
                            dir = (ScanDir)scanDirection;
                        }


                       
                        int horizFlip = 0;//水平翻转
                        int vertFlip = 0;//垂直翻转
                        IniMgr.Get.GetIntFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "HorizFlip", out horizFlip);
                        IniMgr.Get.GetIntFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "VertFlip", out vertFlip);
                        string sn = "";
                        IniMgr.Get.GetStringFromConfig(DevHelper.Get.CameraCfgName, devCfg.Value.cfgTag, "SN", out sn);

                        // Fixed values for gray cameras are one exposure, digital gain 1, 256
                        // sensor lines and a trigger rescaler rate of 1; the remaining fields come
                        // from the INI reads above.
                        settings[index].exposureNum = 1;
                        settings[index].bitsPerPixel = bitsPerPixel;
                        settings[index].blackLevel = blackLevel;
                        //给目标图像进行数字增益（用于暂时的亮度处理）
                        settings[index].digitalGain = 1;
                        settings[index].exposureTime = exTime;
                        settings[index].gain = (float)gain;
                        settings[index].gamma = (float)gamma;

                        settings[index].horizFlip = Convert.ToBoolean(horizFlip);
                        settings[index].lineRate = lineRate;
                        settings[index].pixelSize = (float)pixSz;
                        settings[index].scanDirection = dir;
                        settings[index].sensorLineNum = 256; //多线的线数目
                        settings[index].triggerRescalerRate = 1f;//倍频的倍数
                        settings[index].userSet = ucUserSet;
                        settings[index].vertFlip = Convert.ToBoolean(vertFlip);
                        settings[index].yOffset = yOffset;
                        
                        // Gray cameras always get hardware triggering and the CoaxEuresysViewworks
                        // type, which OpenCameras maps to the Coaxlink grabber class;
                        // SwitchGrayCamMode later overrides the trigger mode and line count.
                        settings[index].cameraInfo.cameraMode = CameraMode.HardwareTriggerCamera;
                        settings[index].cameraInfo.cameraType = CameraType.CoaxEuresysViewworks;
                        settings[index].cameraInfo.OutputImgSizeBytePP = 1;
                        settings[index].cameraInfo.serialNo = sn;
                    }
                    else if (CameraTypeEnum.CAM_WHITE == camType)
                    {
                        // Color devices get only the DalsaViewWorks type and TDI here; their
                        // offset, resolution, bit depth and RGB gain come from the shared
                        // assignments below.
                        settings[index].cameraInfo.cameraType = CameraType.DalsaViewWorks;
                        settings[index].useTDI = true;
                    }
                    else continue;
                   
                    // Both types share these assignments. cameraIndex takes the device Id, so an
                    // array index and the hardware id can differ.
                    settings[index].xOffset = xOffset;
                    settings[index].cameraInfo.cameraIndex = devCfg.Value.Id;
                   
                    settings[index].bitsPerPixel = bitsPerPixel;
                    settings[index].xResolution = xRes;
                    settings[index].yResolution = yRes;

                    settings[index].cameraInfo.TypeName = camType;
                    settings[index].RGBGain = rgbGain;
                }
                return settings;
            }
            catch (Exception expn)
            {
                throw expn;
            }
        }
        
        /// <summary>
        /// Connects each setting's camera, wires the grabbed frames to the matching ImageProc, and
        /// records the setting. Any failure closes the cameras this call opened, drops them from
        /// the camera lists and returns false; cameras connected before stay.
        /// </summary>
        private bool OpenCameras(CameraSetting[] cameraSettings)
        {
            // Holds only the cameras connected in this call, so the catch block can undo them
            // without touching cameras opened earlier.
            List<ICamera> opened = new List<ICamera>();
            try
            {
                // Without an image manager there is nowhere to route frames, so no camera is
                // opened.
                if (imageMgrInstance == null)
                {
                    return false;
                }
                for (int i = 0; i < cameraSettings.Length; i++)
                {
                    CameraSetting setting = cameraSettings[i];
                    DevProxy camProxy = null;
                    CameraTypeEnum addCameraType = 0;
                    switch (setting.cameraInfo.cameraType)
                    {
                        case CameraType.CoaxlinkGrabber:
                        case CameraType.CoaxEuresysViewworks:
                            // The class is resolved by name at runtime. Both Coaxlink types use
                            // the same grabber class, but only CoaxEuresysViewworks sets the gray
                            // TDI mode and tags the camera CAM_BLACK.
                            Type grabberType = Type.GetType("BelteVik.Control.Device.Physical.VCoaxlinkGrabber");
                            camProxy = new DevProxy("VCoaxlinkCamera", grabberType, null, setting, setting.cameraInfo);
                            if (setting.cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
                            {
                                imageMgrInstance.SetTDIMode(CameraTypeEnum.CAM_BLACK, setting.useTDI);
                                Console.WriteLine("Setting TDI mode to {0}", setting.useTDI);
                                addCameraType = CameraTypeEnum.CAM_BLACK;
                            }
                            break;
                       
                        case CameraType.DalsaViewWorks:
                            Type dalsaType = Type.GetType("BelteVik.Control.Device.Physical.VDaslaTDICamera");
                            camProxy = new DevProxy("DalsaCamera", dalsaType, null, setting);

                            if (setting.cameraInfo.cameraType == CameraType.DalsaViewWorks)
                            {
                                imageMgrInstance.SetTDIMode(CameraTypeEnum.CAM_WHITE, true);
                                addCameraType = CameraTypeEnum.CAM_WHITE;
                            }
                            break;
                        default:
                            // Any other camera type throws into the catch block, which closes the
                            // cameras opened so far in this call.
                            throw new Exception(Helper.Common.Str.SafeFmt("camera type error:camera type ={0}", setting.cameraInfo.cameraType));
                    }
                    Trace.WriteLine($"开始连接相机:{setting.cameraInfo.cameraType}");
                    camProxy.Init();
                    // A false return is turned into an exception below, which sends control to the
                    // cleanup path.
                    bool isConnected = camProxy.Connect();

                    if (isConnected){
                        Trace.WriteLine($"{setting.cameraInfo.cameraType}连接成功");
                        //订阅GrabberCameraType对应的ImageProc对象，这样可以绕过index 然后带来还可以处理彩色，黑白灰度相机的图像
                        ICamera cam = camProxy.Get<ICamera>();
                        opened.Add(cam);
                        // Frames go to the ImageProc whose CameraType matches the tag chosen
                        // above, so gray and color frames reach separate processors whatever the
                        // camera index.
                        var proc = imageMgrInstance.ImageProc.FirstOrDefault(p => p.CameraType == addCameraType);
                        cam.ImageReceived += proc.CameraFrameHandler;
                        proc.ImagerResultEvent += ImagerResultReceiveEvent;
                        if (addCameraType == CameraTypeEnum.CAM_BLACK)
                        {
                            grayCameraList.Add(cam);
                        }
                        else if (CameraTypeEnum.CAM_WHITE == addCameraType)
                        {
                            colorcameraList.Add(cam);
                        }
                    }
                    else throw new Exception($"{camProxy.DeviceName}连接失败");

                    // CameraSettings keeps one entry per TypeName, so a second camera of the same
                    // type adds nothing; UpdateCameras later finds and replaces the entry by that
                    // key.
                    if (!CameraSettings.Any(p => p.cameraInfo.TypeName == setting.cameraInfo.TypeName))
                      CameraSettings.Add(setting);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                opened.ForEach(p => { p.CloseCamera(); grayCameraList.Remove(p); colorcameraList.Remove(p); });
                return false;
            }
            return true; 
        }

        /// <summary>成像控制线程函数</summary>
        private void ThreadImagerCheck(){
            // Polls about every millisecond for the life of the process and does nothing unless a
            // scan is running and StartOneScan has supplied its info.
            while (_isRunImagerThread){
                Thread.Sleep(1);
                if (_ImagerStatus != ImagerTaskRunStatus.RunningOneScan || _CurTaskOneScanInfo == null)
                {
                    continue;
                }
                //首先判断时间是否到了，看看是否 完成了 这一次扫描 
                if (_CheckImageQueue.Count > 0) _CheckImageQueue.Dequeue();
                
                // Each pass removes one entry, so a scan with three blocks goes 3 to 2, 2 to 1 and
                // 1 to 0, and is declared done on the third pass; a scan with no blocks finishes
                // on the first pass. Changing the status first stops the event from firing again
                // on later passes.
                if (_CheckImageQueue.Count == 0 )
                {
                    //进入下一次 扫描
                    _ImagerStatus = ImagerTaskRunStatus.ReadyOrCompleteOneScan;
                    EventCompleteOneScanNotify?.Invoke(new ImagerOneScanCompleteInfo());
                }
                // This is checked on every pass, independently of the count. Once the deadline
                // from StartOneScan passes, the scan is released anyway and a timeout record with
                // curRunInfo's task id and cycle is queued.
                if(DateTime.Compare(DateTime.UtcNow, _EndOneScanExpireTime) > 0)
                {
                    //超时说明计数未达到，最后我们还是要直接返回跳过该扫描阻塞
                    _ImagerStatus = ImagerTaskRunStatus.ReadyOrCompleteOneScan;
                    ImagerExceptionHelper.Get.ExceptionQueue.Enqueue(new ImageExceptionInfo() { Id = curRunInfo.TaskId, Cycle = curRunInfo.CycleNum, ExtendStr = "等待一次扫描图片完成超时" });
                }
            }
        }

        /// <summary>
        /// Reconfigures the open cameras of one type with a single setting and stores it as that
        /// type's current setting. Gray grabbers are stopped and reconfigured, and
        /// CoaxEuresysViewworks grabbers then stay stopped until StartAcquire. Color cameras take
        /// the setting through UpdateSetting.
        /// </summary>
        private void UpdateCameras(CameraTypeEnum cameraType, CameraSetting setting)
        {
            try{

                if (cameraType == CameraTypeEnum.CAM_BLACK)
                {
                    foreach (ICamera cam in grayCameraList)
                    {
                        if (cam is VCoaxlinkGrabber)
                        {
                            VCoaxlinkGrabber grabber = (VCoaxlinkGrabber)cam;
                            if (setting.cameraInfo.cameraType == CameraType.CoaxEuresysViewworks)
                            {
                           
                                imageMgrInstance.SetTDIMode(cameraType, setting.useTDI);
                                Console.WriteLine("Setting TDI mode to {0}", setting.useTDI);
                            }
                            grabber.StopRecord();
                            grabber.SetGrabberConfig(setting);
                            if (setting.cameraInfo.cameraType != CameraType.CoaxEuresysViewworks)//不要自动运行，单步运行
                                grabber.StartRecord();
                            grabber.PixelSize = setting.pixelSize;
                        }
                        
                    }
                }
                else if (CameraTypeEnum.CAM_WHITE == cameraType)
                {
                    foreach (ICamera cam in colorcameraList)
                    {
                        if (cam is VDaslaTDICamera)
                        {
                            imageMgrInstance.SetTDIMode(cameraType, setting.useTDI);
                            VDaslaTDICamera colorCam = (VDaslaTDICamera)cam;
                            colorCam.UpdateSetting(setting);
                        }
                    }
                }
                // Relies on the CameraSettings entry that OpenCameras added for this type; the new
                // setting replaces it in place.
                int index = CameraSettings.FindIndex(p => p.cameraInfo.TypeName == cameraType);
                CameraSettings[index] = setting;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region interface和函数List

        /// <summary>接收 获取了图片的 通知者 定义一个接口描述 输入的概念</summary>
        /// <param name="observer">观察者</param>
        /// <returns></returns>
        public void AddObserver(IImagerObserver observer){
            // Observers are keyed by GetNotifyName, so a second observer with the same name is
            // ignored. The handler goes only onto cameras already in the lists, so cameras opened
            // later, as after ReConnect, do not deliver frames to it.
            if (_ImageObservers.ContainsKey(observer.GetNotifyName())) return; //已存在了不能添加

            _ImageObservers.Add(observer.GetNotifyName(), observer);
            grayCameraList.ForEach(new Action<ICamera>(p => p.ImageReceived += observer.ImageNotifyEvent));
            colorcameraList.ForEach(new Action<ICamera>(p => p.ImageReceived += observer.ImageNotifyEvent));
        }
    
        /// <summary>完成一次横切片扫描</summary>
        public void CompleteOneScan()
        {
            try
            {
                // Marks the scan finished directly, the same state the check thread sets, so
                // StartOneScan can run next and WaitOneScanDone returns.
                _ImagerStatus = ImagerTaskRunStatus.ReadyOrCompleteOneScan;
                CameraTypeEnum cameraType = ChannelMgr.Get.GetCamTypeIndex();
            }
            catch (Exception rex)
            {
                throw rex;
            }
        }
        /// <summary>完成一次全切面扫描</summary>
        /// <param name="cameraType">相机类型</param>
        public void CompleteTask(CameraTypeEnum cameraType)
        {
            try
            {
                try 
                {
                    ImageManager.Get().ComplateOneTask(cameraType);
                }
                catch (Exception)
                { 
                    ;
                }
            }
            finally
            {
                // Runs even when ImageManager fails, because that exception is swallowed above.
                // The status therefore always reaches CompleteTask and the task event fires, which
                // lets StartTask accept the next task.
                _ImagerStatus = ImagerTaskRunStatus.CompleteTask;
                EventCompleteTaskNotify?.Invoke(new ImagerTaskCompleteInfo());
            }
        }

        /// <summary>相机连接指令,加载相机设置</summary>
        /// <returns>返回错误码；错误码|=1，灰度相机错误；错误码|=2，彩色相机错误；</returns>
        public int ConnectAndSetCfg()
        {
            // Either array is null when no device of that type is enumerated, and that case sets
            // the type's error bit below.
            CameraSetting[] grayCfgs = GetConfigSettings(CameraTypeEnum.CAM_BLACK);
            CameraSetting[] colorCfgs = GetConfigSettings(CameraTypeEnum.CAM_WHITE);
            int ret = 0;

            // buffer init, hard code to simulate
            if (!_isBufferInit)
            {
                // The image manager is initialized once per server instance, with the settings of
                // both types combined; later calls, including ReConnect, skip this step.
                List<CameraSetting> initSetting = new List<CameraSetting>();
                if (grayCfgs != null) initSetting.AddRange(grayCfgs);
                if (colorCfgs != null) initSetting.AddRange(colorCfgs);
                imageMgrInstance.Init(initSetting.ToArray(), IsSimulated);
                _isBufferInit = true;
            }

            
            #region 灰度相机
            try
            {
                // The error bits combine: missing gray cameras with working color cameras gives 1,
                // both types failing gives 3, and both succeeding gives 0.
                if (grayCfgs == null || !SetGrayCameraConfig(grayCfgs))
                    ret |= 1;
            }
            catch (Exception e)
            {
                Trace.Write(e.Message);
                ret |= 1;
            }
            #endregion

            #region 彩色相机
            try
            {
                if (colorCfgs == null || !SetColorCameraConfig(colorCfgs))
                    ret |= 2;
            }
            catch (Exception)
            {
                ret |= 2;
            }
            #endregion

            return ret;
        }

        /// <summary>接收1次扫描的 消息通知</summary>
        /// <param name="observer">观察者</param>
        /// <returns></returns>
        public void DelObserver(IImagerObserver observer) {
           
            // Detaches the handler from the cameras currently in the lists only when the name is
            // registered; an unknown name does nothing.
            if (_ImageObservers.ContainsKey(observer.GetNotifyName()))
            {
                _ImageObservers.Remove(observer.GetNotifyName());
                grayCameraList.ForEach(new Action<ICamera>(p => p.ImageReceived -= observer.ImageNotifyEvent));
                colorcameraList.ForEach(new Action<ICamera>(p => p.ImageReceived -= observer.ImageNotifyEvent));
               
            }
            
        }
    
        /// <summary>断开指定相机设备连接</summary>
        public void DisConnect()
        {
            // Closes and forgets every camera but keeps CameraSettings and the observer registry.
            // The next SetGrayCameraConfig or SetColorCameraConfig finds empty lists and reopens
            // through OpenCameras.
            grayCameraList.ForEach(p => p.CloseCamera());
            grayCameraList.Clear();
            colorcameraList.ForEach(p => p.CloseCamera());
            colorcameraList.Clear();
        }

        /// <summary>采集暗图像
        /// </summary>
        public void DoDarkFrame(){
            try
            {
                // Acts only when the current channel uses the gray camera, and only on
                // VCoaxlinkGrabber instances; otherwise it returns without effect.
                CameraTypeEnum cameraType = ChannelMgr.Get.GetCamTypeIndex();
                if (cameraType == CameraTypeEnum.CAM_BLACK)
                {
                    foreach (ICamera cam in grayCameraList)
                    {
                        if (cam is VCoaxlinkGrabber)
                        {
                            VCoaxlinkGrabber grabber = (VCoaxlinkGrabber)cam;
                            grabber.DoDarkFrame();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Uses the same gating as DoDarkFrame and runs the PRNU step on each Coaxlink grabber.
        /// </summary>
        public void DoPRNUFrame()
        {
            try
            {
                CameraTypeEnum cameraType = ChannelMgr.Get.GetCamTypeIndex(); 
                if (cameraType == CameraTypeEnum.CAM_BLACK)
                {
                    foreach (ICamera cam in grayCameraList)
                    {
                        if (cam is VCoaxlinkGrabber)
                        {
                            VCoaxlinkGrabber grabber = (VCoaxlinkGrabber)cam;
                            grabber.DoPRNUFrame();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        

        /// <summary>强制重置状态</summary>
        public void ForceReset()
        {
            // Same effect as Reset: returns to ReadyTask so StartTask accepts a new task, without
            // touching the cameras or the check queue.
            _ImagerStatus = ImagerTaskRunStatus.ReadyTask;
        }
        public void ImagerResultReceiveEvent(ImagerResult args)
        {
        }
        /// <summary>
        /// Uses the same gating as DoDarkFrame and asks each Coaxlink grabber to load its DSNU
        /// data.
        /// </summary>
        public void LoadDSNU()
        {
            try
            {
                CameraTypeEnum cameraType = ChannelMgr.Get.GetCamTypeIndex();
                if (cameraType == CameraTypeEnum.CAM_BLACK)
                {
                    foreach (ICamera cam in grayCameraList)
                    {
                        if (cam is VCoaxlinkGrabber)
                        {
                            VCoaxlinkGrabber grabber = (VCoaxlinkGrabber)cam;
                            grabber.LoadDSNU();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>彻底重连</summary>
        public void ReConnect()
        {
            // DisConnect empties both lists, so the following ConnectAndSetCfg reopens every
            // camera instead of updating it; its error code is not returned from here.
            DisConnect();
            ConnectAndSetCfg();
        }
        /// <summary>重置</summary>
        public void Reset()
        {
            _ImagerStatus = ImagerTaskRunStatus.ReadyTask;
        }
        /// <summary>设置彩色相机配置</summary>
        /// <param name="cameraSettings">该组 相 机 连云配 置</param>
        /// <returns></returns>
        public bool SetColorCameraConfig(CameraSetting[] cameraSettings)
        {
            try
            {
                // An empty list means first use or a prior DisConnect, so every setting is opened.
                // Otherwise only the first setting is applied to every open color camera.
                if (colorcameraList.Count == 0)
                {
                    return OpenCameras(cameraSettings);
                }
                else
                {
                    UpdateCameras(CameraTypeEnum.CAM_WHITE, cameraSettings[0]);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                throw new Exception("Set camera config error!", ex);
            }
            return true;
        }

        public bool SetGrayCameraConfig(CameraSetting[] cameraSettings){
            
            try
            {
                // Follows the same rule as the color path: open all settings on an empty list,
                // otherwise apply cameraSettings[0] to the open grabbers.
                if (grayCameraList.Count == 0)
                {
                    return OpenCameras(cameraSettings);
                }
                else
                {
                    UpdateCameras(CameraTypeEnum.CAM_BLACK, cameraSettings[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Set camera config error!", ex);
            }
            return true;
        }
        /// <summary>关闭成像系统</summary>
        public void ShutDown()
        {
            // Clears the software-trigger flag, so SoftTrigger returns false until
            // IsCameraSimulated is read again; the manager is disposed before the cameras close.
            isSimulateTrigger = false;
            if (imageMgrInstance != null)
            {
                imageMgrInstance.Dispose();
            }
            DisConnect();
        }

        /// <summary>软触发相机</summary>
        /// <param name="camType"></param>
        /// <param name="info">相机点位信息</param>
        public bool SoftTrigger(CameraTypeEnum camType, ImageInfo info=null)
        {
            // Returns false unless IsCameraSimulated was last read as true.
            if (!isSimulateTrigger) return false;
            try
            {
                // Any other camera type triggers nothing but still returns true.
                if (camType == CameraTypeEnum.CAM_BLACK)
                    grayCameraList.ForEach(p => p.SoftTrigger(info));
                else if (camType == CameraTypeEnum.CAM_WHITE)
                    colorcameraList.ForEach(p => p.SoftTrigger(info));
            }
            catch (Exception e)
            {
                throw e;
            }

            return true;
        }
        /// <summary>相机图像采集启动指令</summary>
        /// <param name="camType"></param>
        /// <returns></returns>
        public void StartAcquire(CameraTypeEnum camType){
            try
            {
                // Only Coaxlink grabbers and Dalsa TDI cameras are started, and any type argument
                // other than the two camera types throws.
                if (camType == CameraTypeEnum.CAM_BLACK)
                {
                    foreach (ICamera cam in grayCameraList)
                    {
                        if (cam is VCoaxlinkGrabber)
                        {
                            VCoaxlinkGrabber grabber = (VCoaxlinkGrabber)cam;
                            grabber.StartRecord();
                        }
                    }
                }
                else if (CameraTypeEnum.CAM_WHITE == camType)
                {
                    foreach (ICamera cam in colorcameraList)
                    {
                        if (cam is VDaslaTDICamera)
                        {
                            VDaslaTDICamera tdiCam = (VDaslaTDICamera)cam;
                            tdiCam.StartRecord();
                        }
                    }
                }
                else
                {
                    throw new Exception("Invalid CameraTypeInde in startacquire");
                }
            }
            catch (Exception)
            {
                throw;
            }

        }
        /// <summary>开始1次横切片扫描 扫描数据存储到以 CamType的文件夹上,扫描时间存储到对应的CamId文件夹</summary>
        /// <param name="inf"></param>
        /// <returns></returns>
        public void StartOneScan(ImagerTaskOneScanInfo inf)
        {
            //inf是每个机械上动作的组合 所以采集的时候STARTONESCAN就启动了就是采用对应的GRABBER，并且不能用 
            try
            {
                // Requires StartTask or a finished previous scan to have run; a call while a scan
                // is still running throws without changing state.
                if (ImagerTaskRunStatus.ReadyOrCompleteOneScan != _ImagerStatus)
                {
                    throw new Exception("StartOneScan Exception,ImagerStatus Error！");
                }
                //一开始设定相机
                CameraTypeEnum camType = ChannelMgr.Get.GetCamTypeIndex();
                _ImagerStatus = ImagerTaskRunStatus.RunningOneScan;
                _CurTaskOneScanInfo = inf;
                
                ImageManager.Get().ReadyOneScan(camType, inf);
                // The deadline is now plus 15 seconds; after it passes, the check thread releases
                // the scan even if the queue has not emptied.
                _EndOneScanExpireTime = DateTime.UtcNow.Add(_OneScanTimeout_ms);  //在当前时间的基础上加上设置的超时时间作为此次扫描的超时时间

                // One queue entry per scan block sets the countdown the check thread consumes, so
                // four blocks need four of its passes.
                int checkCount = _CurTaskOneScanInfo.ImagerScanBlockList.Count;

                _CheckImageQueue.Clear();
                for (int i = 0; i < checkCount; i++)
                {
                    _CheckImageQueue.Enqueue(i); //无奈就这么写了把暴露次数塞进去
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>开始1次切片扫描和一次电机运动</summary>
        /// <param name="runInfo">扫描任务信息</param>
        /// <returns></returns>
        public void StartTask(ScanTaskInfo runInfo)
        {
            //扫描任务：每次取一个通道的样本位置点　然后采集　然后下一个通道 再采集
            //扫描任务：所以一开始就调用ConnectAndSetCfg开启图像获取进程

            //根据时钟同步驱动的特点，这里其实就是下达启动指令，
            //然后下一次扫描的时候的时候再enquene当前任务的暴露次数，这样一直到间隔数为０就相当于采集完所有的点，可以start oneswcan了
            curRunInfo = runInfo;
            try
            {
                // Only ReadyTask or CompleteTask is accepted. In any other state the status is
                // forced to CompleteTask before throwing, so a retry succeeds, and LastErrorStatus
                // records the failure.
                if (ImagerTaskRunStatus.ReadyTask == _ImagerStatus || ImagerTaskRunStatus.CompleteTask == _ImagerStatus)
                {
                    _ImagerStatus = ImagerTaskRunStatus.ReadyOrCompleteOneScan;

                    //设置开头图片编号
                    ImageManager.Get().ReadOneTask(runInfo);
                }
                else
                {
                    _ImagerStatus = ImagerTaskRunStatus.CompleteTask;
                    throw new Exception("ImagerStatus Error!");
                }
            }
            catch(Exception ex)
            {
                _LastErrorStatus = ImagerLastErrorStatus.ImagerLastErrorStatus_StartTaskFail;
                throw ex;
            }
        }

        public void StopAcquire(CameraTypeEnum camType)
        {
            try
            {
                if (camType == CameraTypeEnum.CAM_BLACK)
                {
                    foreach (ICamera cam in grayCameraList)
                    {
                        if (cam is VCoaxlinkGrabber)
                        {
                            VCoaxlinkGrabber grabber = (VCoaxlinkGrabber)cam;
                            grabber.StopRecord();
                        }
                    }
                }
                else if (CameraTypeEnum.CAM_WHITE == camType)
                {
                    // Stopping color acquisition with no color camera throws, while stopping gray
                    // acquisition with no gray camera does nothing.
                    if (colorcameraList.Count == 0)
                    {
                        Trace.WriteLine("colorcameraList=0 没有彩色相机");
                        throw new Exception("colorcameraList=0");

                    }
                    foreach (ICamera cam in colorcameraList)
                    {
                        if (cam is VDaslaTDICamera)
                        {
                            VDaslaTDICamera tdiCam = (VDaslaTDICamera)cam;
                            tdiCam.StopRecord();
                        }
                    }
                }
                else
                {
                    throw new Exception("Invalid CameraTypeInde in stopacquire");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the gray settings from config and reapplies them in TDI or area mode. It
        /// returns false only when no gray camera is configured, and the result of
        /// SetGrayCameraConfig does not affect the return value.
        /// </summary>
        public bool SwitchGrayCamMode(bool isArea = false)
        {
            bool isTDI = !isArea;
            CameraSetting[] camSettings = GetConfigSettings(CameraTypeEnum.CAM_BLACK);
            if(camSettings == null)
            {
                return false;
            }
            for(int i = 0; i < camSettings.Length; i++)
            {
                camSettings[i].useTDI = isTDI;
                camSettings[i].cameraInfo.cameraMode =isTDI? CameraMode.HardwareTriggerCamera : CameraMode.SoftwareTriggerCamera;
                camSettings[i].sensorLineNum = (isTDI) ?1 : 256;
                // In area mode, whatever width, offsets and bit depth the config gave become 2320
                // by 256 pixels at 8 bits, with zero offsets and software triggering; TDI mode
                // keeps the configured geometry with one sensor line.
                if (!isTDI)
                {
                    camSettings[i].yResolution = 256;
                    camSettings[i].xOffset = 0;
                    camSettings[i].yOffset = 0;
                    camSettings[i].xResolution = 2320;
                    camSettings[i].bitsPerPixel = 8;
                }
            }
            // When gray cameras are already open, only camSettings[0] is applied, through
            // UpdateCameras.
            SetGrayCameraConfig(camSettings);
            return true;
        }

        #endregion

        /// <summary>等待1次扫描完成</summary>
        public void WaitOneScanDone()
        {
            // Blocks the caller, checking every 10 ms, until the check thread or CompleteOneScan
            // sets ReadyOrCompleteOneScan or 15 seconds pass. Both outcomes return normally, so a
            // timeout shows only in the exception queue that the check thread fills.
            DateTime endTime = DateTime.UtcNow.Add(_OneScanTimeout_ms);  //在当前时间的基础上加上设置的超时时间作为此次扫描的超时时间
            while (true)
            {
                if (ImagerTaskRunStatus.ReadyOrCompleteOneScan == _ImagerStatus)
                    return;
                if (DateTime.Compare(DateTime.UtcNow, endTime) > 0)
                {
                    //超时说明计数未达到，最后我们还是要直接返回跳过该扫描阻塞
                    break;
                }
                Thread.Sleep(10);
            }
            
        }
    }
}
