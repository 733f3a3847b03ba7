/*
 * Process-wide device manager implementing IDevMgr that keeps one OmicsDevice per configured Id in
 * a dictionary. Init reads the device list through OmicsDevHelper.EnumDevice, creates every device
 * and then initializes each one. The _isInit flag gates Connect, ConnectAll, IsConnected and
 * DisConnect. DisConnect also drops the device from the dictionary, so a device passed to
 * DisConnect, or one that failed to connect, must be rebuilt by Reset, ReConnect, ResetAll or Init
 * before Connect accepts its Id again.
 */
using BelteVik.Control.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using BelteVik.Instrument.Helper;
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Config;

namespace BelteVik.Instrument
{
    public class OmicsMgr : IDevMgr
    {
        /// <summary>
        /// Plain auto-property; unlike the properties below, it is not stored in the system config.
        /// </summary>
        public string PartialCameraCfgPath { get; set; } //部分板卡相机配置路径

        /// <summary>
        /// Set to true only after every listed device has been created and initialized; a failure
        /// in Init or ResetAll sets it back to false.
        /// </summary>
        private bool _isInit = false;  // 是否已初始化
        /// <summary>
        /// Keyed by OmicsDevCfg.Id. Entries are removed by DisConnect and rebuilt by CreateDevice.
        /// </summary>
        private Dictionary<int, OmicsDevice> _OmicsDev = new Dictionary<int, OmicsDevice>();   // 装载的所有板卡列表

        #region 单例构造
        private OmicsMgr()
        {
            //初始化读取系统配置
            string sysCfgName = DevHelper.Get.SysCfgName;
            // The path ".\" resolves against the process's current working directory, and the
            // config is registered there when the first Get creates the manager.
            IniMgr.Config cfg = new IniMgr.Config(sysCfgName, @".\", true);
            IniMgr.Get.CreateConfig(cfg);
        }
        /// <summary>
        /// The body is empty, so calling this through Get only creates the manager and registers
        /// the system config.
        /// </summary>
        public void Null()
        {

        }
        private static OmicsMgr _Instance = null;
        private volatile static object _objLock = new object();
        public static OmicsMgr Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new OmicsMgr();
                        }
                    }
                }
                return _Instance;
            }
        }
        #endregion

        #region 属性
        /// <summary>
        /// Each get rereads the value from the SYSTEM section of the system config, and each set
        /// writes it straight back; nothing is cached in this class.
        /// </summary>
        public string DevCfgPath
        {
            get
            {
                string val = string.Empty;
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCFGPATH", out val);
                return val;
            }
            set
            {
                IniMgr.Get.SetStringToConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCFGPATH", value);
            }
        }
        public string DataRootCfgPath
        {
            get
            {
                string val = string.Empty;
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVDATAROOTPATH", out val);
                return val;
            }
            set
            {
                IniMgr.Get.SetStringToConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVDATAROOTPATH", value);
            }
        }
        public string DevCfgName
        {
            get
            {
                string val = string.Empty;
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCFGNAME", out val);
                return val;
            }
            set
            {
                IniMgr.Get.SetStringToConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCFGNAME", value);
            }
        }
        public string CameraCfgName
        {
            get
            {
                string val = string.Empty;
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCAMERACFGNAME", out val);
                return val;
            }
            set
            {
                IniMgr.Get.SetStringToConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCAMERACFGNAME", value);
            }
        }
        #endregion
        #region 私有函数
        private void CreateDevice(OmicsDevCfg cfg)
        {
            try
            {
                // A device already stored under the same Id is dropped without a DisConnect and
                // replaced by a new instance built from cfg.
                if (_OmicsDev.Keys.Contains(cfg.Id))
                    _OmicsDev.Remove(cfg.Id);
                _OmicsDev.Add(cfg.Id, new OmicsDevice(cfg));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #region 公有函数
        public bool IsConnected(int devId)
        {
            try
            {
                // Returns false, rather than throwing, before Init and for an unknown Id.
                if (_isInit)
                {
                    if (!_OmicsDev.Keys.Contains(devId)) return false;
                    return _OmicsDev[devId].Connected;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public DeviceStatusEnum DeviceStatus(int devId)
        {
            try
            {
                // Unlike IsConnected, this does not check _isInit, and an unknown Id throws.
                if (_OmicsDev.Keys.Contains(devId))
                {
                    return _OmicsDev[devId].DeviceStatus;
                }
                else
                {
                    throw new Exception("Invalid DeviceId");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void Init()
        {
            try
            {
                _isInit = false;
                //创建设备，初始化驱动库
                var devices = OmicsDevHelper.Get.EnumDevice();
                // All devices are created before any is initialized. The second loop walks the
                // whole dictionary, so entries left from earlier calls are initialized again too.
                // For example, with device 5 already stored and the INI listing 1 and 2, devices
                // 1, 2 and 5 are all initialized.
                foreach (var dev in devices)
                {
                    CreateDevice(dev.Value);
                }
                foreach (var dev in _OmicsDev)
                {
                    dev.Value.InitializeDevice();
                }
                _isInit = true;
            }
            catch (Exception ex)
            {
                _isInit = false;
                // On failure every entry is cleared without a DisConnect, so no device remains
                // after a partial Init.
                _OmicsDev.Clear();
                throw ex;
            }
        }
        public bool Connect(int devId)
        {
            try
            {
                if (_isInit)
                {
                    if (_OmicsDev.Keys.Contains(devId))
                    {
                        OmicsDevice dev = _OmicsDev[devId];
                        dev.Connect();
                        // A device that reports itself not connected is disconnected and removed
                        // from the dictionary before its state is returned.
                        if (!dev.Connected) DisConnect(devId);
                        return dev.Connected;
                    }
                    else
                    {
                        throw new Exception($"Connect fail,Invalid devId:{devId}");
                    }
                }
                else
                {
                    throw new Exception("please init system!");
                }
            }
            catch (Exception ex)
            {
                // Before Init, this DisConnect does nothing and the original exception is
                // rethrown. For an unknown Id it throws its own Invalid devId exception, and the
                // caller receives that one instead.
                DisConnect(devId);
                throw ex;
            }
        }
        public void ConnectAll()
        {
            try
            {
                if (_isInit)
                {
                    foreach (var key in _OmicsDev.Keys)
                    {
                        var device = _OmicsDev[key];
                        if (!device.Connected)
                        {
                            // The first failure ends the loop. Connect has already removed that
                            // device, and the throw leaves the loop before the changed key
                            // collection is enumerated again.
                            if (!Connect(key)) {
                                throw new Exception("连接出错");
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception("please init system!");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void DisConnect(int devId)
        {
            try
            {
                // Before Init this does nothing, even for an unknown Id.
                if (_isInit)
                {
                    if (_OmicsDev.Keys.Contains(devId))
                    {
                        _OmicsDev[devId].DisConnect();
                        // After removal, Connect rejects this Id until Init, Reset or ResetAll
                        // rebuilds the device.
                        _OmicsDev.Remove(devId);
                    }
                    else
                    {
                        throw new Exception($"Invalid devId:{devId},DisConnect fail!");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void DisConnectAll()
        {
            try
            {
                // Only connected devices get DisConnect, and all of them stay in the dictionary;
                // _isInit is not checked.
                foreach (var device in _OmicsDev)
                {
                    if (device.Value.Connected)
                    {
                        device.Value.DisConnect();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void ReConnectAll()
        {
            try
            {
                // ResetAll rebuilds every device from the INI, then ConnectAll connects them and
                // stops at the first failure.
                ResetAll();
                ConnectAll();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void ReConnect(int devId)
        {
            try
            {
                Reset(devId);
                // Connect's boolean result is discarded, so a device that fails to connect without
                // throwing shows up only as missing from the dictionary afterwards.
                Connect(devId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void ResetAll()
        {
            try
            {
                _isInit = false;
                // Devices are disconnected before Clear, and Init sets _isInit again when it
                // succeeds.
                DisConnectAll();
                _OmicsDev.Clear();
                Init();
                _isInit = true;
            }
            catch (Exception ex)
            {
                _isInit = false;
                throw ex;
            }
        }
        public IDevice GetDevice(int devId)
        {
            try
            {
                // Returns null for an unknown Id and does not check _isInit. GetOmicsDevice
                // returns the same object typed as OmicsDevice.
                if (_OmicsDev.Keys.Contains(devId))
                {
                    return _OmicsDev[devId];
                }
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public OmicsDevice GetOmicsDevice(int devId)
        {
            try
            {
                if (_OmicsDev.Keys.Contains(devId))
                {
                    return _OmicsDev[devId];
                }
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rereads the INI list, so a unit whose Id is no longer listed stays removed. Before Init,
        /// DisConnect does nothing and the unit is still rebuilt. A unit a failed Connect removed
        /// is rebuilt without a DisConnect.
        /// </summary>
        public void Reset(int devId)
        {
            try
            {
                if (_OmicsDev.Keys.Contains(devId)) DisConnect(devId);

                var deviceCfgs = OmicsDevHelper.Get.EnumDevice();
                // This removal acts only when DisConnect did nothing because Init had not run;
                // after Init, DisConnect has already removed the entry.
                if (_OmicsDev.Keys.Contains(devId)) _OmicsDev.Remove(devId);
                if (deviceCfgs.Keys.Contains(devId))
                {
                    CreateDevice(deviceCfgs[devId]);
                    // The rebuilt device is initialized but not connected; ReConnect follows up
                    // with Connect.
                    _OmicsDev[devId].InitializeDevice();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
    }
}
