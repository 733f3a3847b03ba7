/*
 * Owns the syringe pump devices, keyed by configuration Id, in one process-wide instance. Init
 * reads the configured pumps from SPHelper, builds each through a DevProxy chosen by pump type and
 * initializes them all; Connect, DisConnect and their All forms then act on that table. Reset and
 * ResetAll disconnect, rebuild from the current configuration and initialize again, and the
 * ReConnect forms follow a reset with a connect. Failures are rethrown to the caller, and a failed
 * Init or ResetAll leaves the table empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Interface;

namespace BelteVik.Control.Helper.Common
{
    /// <summary>
    /// Syringe Pump
    /// </summary>
    public class SPMgr : IDevMgr
    {
        private static volatile SPMgr _Instance;

        private static object _thisLock = new object();

        /// <summary>
        /// Singleton access
        /// </summary>
        public static SPMgr Get
        {
            get
            {
                // Every access takes the lock, so only one instance is ever created.
                lock (_thisLock)
                {
                    if (_Instance == null)
                    {
                        _Instance = new SPMgr();
                    }
                    return _Instance;
                }
            }
        }

        /// <summary>
        /// Values are the objects returned by DevProxy.Get and are cast to IDevice on each use.
        /// </summary>
        private Dictionary<int, object> _spDevs = new Dictionary<int, object>();
        private bool _isInit = false;       

        /// <summary>
        /// Judge the device whether connected
        /// </summary>
        /// <param name="devId"></param>
        /// <returns></returns>
        public bool IsConnected(int devId)
        {
            try
            {
                if (_spDevs.Keys.Contains(devId))
                {
                    // An unknown Id throws instead of returning false, so this cannot be used to
                    // test whether a pump exists.
                    return (_spDevs[devId] as IDevice).Connected;
                }
                else
                {
                    throw new Exception(string.Format("Invalid SP dev Id:{0}", devId));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// 获取设备状态
        /// </summary>
        /// <param name="devId"></param>
        /// <returns></returns>
        public DeviceStatusEnum DeviceStatus(int devId)
        {
            try
            {
                if (_spDevs.Keys.Contains(devId))
                {
                    return (_spDevs[devId] as IDevice).DeviceStatus;
                }
                else
                {
                    throw new Exception(string.Format("Invalid SP devId:{0}", devId));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void CreateDevice(SPConfig cfg)
        {
            try
            {
                // An existing entry with the same Id is replaced, which lets Reset rebuild a
                // single pump in place.
                if (_spDevs.Keys.Contains(cfg.Id))
                {
                    _spDevs.Remove(cfg.Id);
                }

                DevProxy dev = null;
                switch (cfg.type)
                {
                    /// V5 注册柱塞泵
                    case SPType.SPType_CarvoXLP6KPump:
                        dev = new DevProxy("SP", typeof(VCavroXLP6KPump));
                        break;
                    default:
                        // Any other SPType throws, which aborts Init and empties the whole table.
                        throw new Exception("Invalid SPType");
                }

                _spDevs.Add(cfg.Id, dev.Get());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Init Syringe Pump Devices
        /// </summary>
        public void Init()
        {
            try
            {
                _isInit = false;
                
                // Entries already in the table but absent from this configuration are not removed
                // here; ResetAll clears the table before calling Init.
                Dictionary<int, SPConfig> devs = SPHelper.Get.EnumDevice();

                //Create Device
                foreach (var one in devs)
                {
                    CreateDevice(one.Value);
                }

                //Init Device
                foreach (var one in _spDevs)
                {
                    (one.Value as IDevice).InitializeDevice();
                }

                // The flag is set only after every pump has been initialized without error.
                _isInit = true;
            }
            catch (Exception ex)
            {
                // On any failure the whole table is dropped, including pumps that had already been
                // created.
                _spDevs.Clear();
                _isInit = false;
                throw ex;
            }
        }
        /// <summary>
        /// Connect device
        /// </summary>
        public bool Connect(int devId)
        {
            try
            {
                if (_spDevs.Keys.Contains(devId))
                {
                    (_spDevs[devId] as IDevice).Connect();
                }
                else
                {
                    throw new Exception(string.Format("Invalid SP devId:{0}", devId));
                }
                // Returns true whenever it returns; failures surface as exceptions instead.
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void ConnectAll()
        {
            try
            {
                // Stops at the first pump that fails to connect; later pumps are not attempted.
                foreach (var one in _spDevs)
                {
                    (one.Value as IDevice).Connect();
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
                if (_spDevs.Keys.Contains(devId))
                {
                    (_spDevs[devId] as IDevice).DisConnect();
                }
                else
                {
                    throw new Exception(string.Format("Invalid SP devId:{0}", devId));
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
                foreach (var one in _spDevs)
                {
                    (one.Value as IDevice).DisConnect();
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
                // ResetAll disconnects every pump and rebuilds the table, so the connect that
                // follows works on freshly created device objects.
                ResetAll();
                ConnectAll();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Reconnect device
        /// </summary>
        /// <param name="devId"></param>
        public void ReConnect(int devId)
        {
            try
            {
                Reset(devId);
                Connect(devId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public IDevice GetDevice(int devId)
        {
            try
            {
                if (_spDevs.Keys.Contains(devId))
                {
                    return _spDevs[devId] as IDevice;
                }
                throw new Exception(string.Format("Invalid SP Device Id:{0}", devId));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Reset all 
        /// </summary>
        public void ResetAll()
        {
            try
            {
                _isInit = false;

                //Disconnect All 
                DisConnectAll();

                //Rebuild All=>Mapped in IDevice
                _spDevs.Clear();
                
                // Init re-reads the configuration, so pumps added or removed since the last Init
                // are picked up here.
                Init();
                
                _isInit = true;
            }
            catch (Exception ex)
            {
                _isInit = false;
                _spDevs.Clear();

                throw ex;
            }
        }

        public void Reset(int devId)
        {
            try
            {            
                // Disconnecting first means an Id not in the table throws here, before the
                // configuration is read.
                DisConnect(devId);

                Dictionary<int, SPConfig> devs = SPHelper.Get.EnumDevice();
                if (_spDevs.Keys.Contains(devId))
                {
                    _spDevs.Remove(devId);
                }
                
                // An Id dropped from the configuration is only removed, not rebuilt, so a Connect
                // that follows in ReConnect then throws.
                if (devs.Keys.Contains(devId))
                {
                    CreateDevice(devs[devId]);
                    (_spDevs[devId] as IDevice).InitializeDevice();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
