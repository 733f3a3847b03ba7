/*
 * Holds one shared manager for stage controllers, keyed by the config ids that
 * StageHelper.Get.EnumDevice() returns, with each value a proxy object used through IDevice. Init
 * builds every proxy first and only then initializes each one, and status, connect and disconnect
 * calls work on one id or across all entries. Reset rebuilds a single id from a fresh enumeration,
 * ResetAll rebuilds them all, and the ReConnect variants follow a reset with a connect. Init has
 * to come first, since lookups of absent ids throw and a failed Init or ResetAll leaves the
 * dictionary empty.
 */
using BelteVik.Control.Device;
using BelteVik.Control.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteVik.Control.Helper.Common
{
    public class StageMgr : IDevMgr
    {
        /// <summary>
        /// Guarded by _objlock, which the static initializer sets before Get can first run even
        /// though it is declared further down.
        /// </summary>
        static StageMgr _Instance = null;
        public static StageMgr Get
        {
            get
            {
                // The outer check avoids taking the lock once an instance exists; the inner one
                // stops a second instance when two threads race past the first check.
                if (_Instance == null)
                {
                    lock (_objlock)
                    {
                        if (_Instance == null) _Instance = new StageMgr();
                    }
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Filled by CreateDevice, emptied by a failed Init and by ResetAll; entries are cast to
        /// IDevice on every access.
        /// </summary>
        private Dictionary<int, object> _StageDevs = new Dictionary<int, object>();

        /// <summary>
        /// Cleared at the start of Init and ResetAll and set again only when they finish without an
        /// exception.
        /// </summary>
        private bool _isInit = false;
        private static volatile object _objlock = new object();

        /// <summary>
        /// An id that is not in the dictionary throws rather than reporting false.
        /// </summary>
        public bool IsConnected(int devId)
        {
            try
            {
                if (_StageDevs.Keys.Contains(devId))
                {
                    return (_StageDevs[devId] as IDevice).Connected;
                }
                else
                {
                    throw new Exception(string.Format("Invalid Stage devId:{0}", devId));
                }
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        public DeviceStatusEnum DeviceStatus(int devId)
        {
            try
            {
                if (_StageDevs.Keys.Contains(devId))
                {
                    return (_StageDevs[devId] as IDevice).DeviceStatus;
                }
                else
                {
                    throw new Exception(string.Format("Invalid Stage devId:{0}", devId));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void CreateDevice(StageConfig cfg)
        {
            try
            {
                // Removing first lets a repeated config id, or a rebuild from Reset, end with a
                // single proxy for that id.
                if (_StageDevs.Keys.Contains(cfg.Id))
                {
                    _StageDevs.Remove(cfg.Id);
                }
                DevProxy dev = null;
                // Any type other than StageType_ACS_IBEX throws, and the entry removed above is
                // not restored.
                switch (cfg.type)
                {
                    case StageType.StageType_ACS_IBEX:
                        dev = new DevProxy("ACS", typeof(BelteVik.Control.Device.Physical.VACSControllerXYZ));
                        break;
                    default:
                        throw new Exception("Invalid StageType");
                }

                // Whatever dev.Get() returns is what every later IDevice cast works on.
                _StageDevs.Add(cfg.Id, dev.Get());
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init()
        {
            try
            {
                _isInit = false;
                // Each Init re-reads the enumeration, so stages added to or dropped from
                // configuration show up only after Init, ResetAll or Reset.
                var devDict = StageHelper.Get.EnumDevice();

                foreach (var itm in devDict)
                {
                    CreateDevice(itm.Value);
                }
                // Runs after all proxies exist, so an unsupported stage type aborts Init before
                // any controller is initialized.
                foreach (var itm in _StageDevs)
                {
                    (itm.Value as IDevice).InitializeDevice();
                }

                _isInit = true;
            }
            catch (Exception e)
            {
                // The partial set is discarded, so callers never see some stages created and
                // others missing.
                _StageDevs.Clear();
                _isInit = false;
                throw e;
            }
        }

        /// <summary>
        /// 可根据Id连接设备
        /// </summary>
        public bool Connect(int devId)
        {
            try
            {
                if (_StageDevs.Keys.Contains(devId))
                {
                    (_StageDevs[devId] as IDevice).Connect();
                }
                else
                {
                    throw new Exception($"Invalid devId:{devId}");
                }

                // Never false: an unknown id or a failed Connect throws instead.
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void ConnectAll()
        {
            try
            {
                foreach (var itm in _StageDevs)
                {
                    (itm.Value as IDevice).Connect();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 根据Id断开设备
        /// </summary>
        public void DisConnect(int devId)
        {
            try
            {
                if (_StageDevs.Keys.Contains(devId))
                {
                    (_StageDevs[devId] as IDevice).DisConnect();
                }
                else
                {
                    throw new Exception($"Invalid devId:{devId}");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void DisConnectAll()
        {
            try
            {
                foreach (var itm in _StageDevs)
                {
                    (itm.Value as IDevice).DisConnect();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void ReConnectAll()
        {
            try
            {
                // Rebuilds and initializes all stages, then connects them; the first stage whose
                // Connect throws ends the loop.
                ResetAll();

                ConnectAll();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void ReConnect(int devId)
        {
            try
            {
                Reset(devId);

                Connect(devId);
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        public IDevice GetDevice(int devId)
        {
            try
            {
                if (_StageDevs.Keys.Contains(devId))
                {
                    return _StageDevs[devId] as IDevice;
                }
                else
                {
                    throw new Exception($"Invalid Stage Device Id:{devId}");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void ResetAll()
        {
            try
            {
                _isInit = false;

                // Disconnecting before the clear reaches the old devices while they are still
                // held; if it throws, the catch empties the dictionary anyway.
                DisConnectAll();

                _StageDevs.Clear();

                Init();

                _isInit = true;
            }
            catch (Exception e)
            {
                _isInit = false;
                _StageDevs.Clear();
                throw e;
            }
        }


        /// <summary>
        /// 重连设备
        /// </summary>
        public void Reset(int devId)
        {
            try
            {
                // Throws for an id not currently held, so Reset can only rebuild an existing
                // entry.
                DisConnect(devId);

                var devDict = StageHelper.Get.EnumDevice();

                if (_StageDevs.Keys.Contains(devId))
                {
                    _StageDevs.Remove(devId);
                }

                // A stage no longer in the enumeration stays removed, and a later Connect or
                // GetDevice for its id throws.
                if (devDict.Keys.Contains(devId))
                {
                    CreateDevice(devDict[devId]);
                    (_StageDevs[devId] as IDevice).InitializeDevice();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
