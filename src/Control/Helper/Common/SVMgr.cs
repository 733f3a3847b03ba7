/*
 * Keeps one shared manager for SV devices: a dictionary maps each configured id to a proxy object
 * built from the configs that SVHelper.Get.EnumDevice() returns, and every other call looks
 * devices up there. Init must run first, because the dictionary starts empty and an unknown id
 * throws. Init and Reset create proxies through CreateDevice and then call InitializeDevice on
 * them. The connect and disconnect methods act on one id or loop over all entries, and ResetAll or
 * ReConnectAll rebuild the whole set from a fresh enumeration.
 */
using BelteVik.Control.Device;
using BelteVik.Control.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteVik.Control.Helper.Common
{
    public class SVMgr : IDevMgr
    {
        /// <summary>
        /// Volatile, so the unlocked first check in Get sees a fully constructed manager when
        /// another thread created it.
        /// </summary>
        private static volatile SVMgr _Instance;
        private static object _thisLock = new object();
        public static SVMgr Get
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test keeps two threads that both passed it from each building a
                // manager.
                if (_Instance == null)
                {
                    lock (_thisLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new SVMgr();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Keys are config ids from the enumeration; values are stored as object and cast to
        /// IDevice at each use.
        /// </summary>
        private Dictionary<int, object> _svDevs = new Dictionary<int, object>();
        /// <summary>
        /// False while Init or ResetAll is rebuilding or after either of them failed, true after a
        /// full successful pass.
        /// </summary>
        private bool _isInit = false;

        /// <summary>
        /// As in the other per-id members, an id missing from the dictionary raises an exception
        /// instead of yielding false.
        /// </summary>
        public bool IsConnected(int devId)
        {
            try
            {
                if (_svDevs.Keys.Contains(devId))
                {
                    return (_svDevs[devId] as IDevice).Connected;
                }
                else
                {
                    throw new Exception(string.Format("Invalid SV devId:{0}", devId));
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
                if (_svDevs.Keys.Contains(devId))
                {
                    return (_svDevs[devId] as IDevice).DeviceStatus;
                }
                else
                {
                    throw new Exception(string.Format("Invalid SV devId:{0}", devId));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void CreateDevice(SVConfig cfg)
        {
            try
            {
                // Replacing any entry with the same id means a repeated id in the enumeration, or
                // a call from Reset, leaves exactly one proxy for it.
                if (_svDevs.Keys.Contains(cfg.Id))
                {
                    _svDevs.Remove(cfg.Id);
                }
                DevProxy dev = null;
                switch (cfg.type)
                {
                    // The Idex valve is the only accepted type. Every other value throws after the
                    // old entry has already been removed.
                    case SVType.SVType_IdexUartValve:
                        dev = new DevProxy("SV", typeof(BelteVik.Control.Device.Physical.VIdexUartValve));
                        break;
                    default:
                        throw new Exception($"Invalid SVType");
                }

                // Stores whatever dev.Get() returns; later calls use it through IDevice.
                _svDevs.Add(cfg.Id, dev.Get());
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
                // The enumeration is read fresh each time, so configuration changes take effect
                // only through Init, ResetAll or Reset.
                var devDict = SVHelper.Get.EnumDevice();

                foreach (var itm in devDict)
                {
                    CreateDevice(itm.Value);
                }
                // Initialization starts only after every proxy is created, so a config with a bad
                // type stops Init before any device is initialized.
                foreach (var itm in _svDevs)
                {
                    (itm.Value as IDevice).InitializeDevice();
                }

                _isInit = true;
            }
            catch (Exception e)
            {
                // Dropping the partly built entries keeps the manager from holding only some of
                // the configured devices.
                _svDevs.Clear();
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
                if (_svDevs.Keys.Contains(devId))
                {
                    (_svDevs[devId] as IDevice).Connect();
                }
                else
                {
                    throw new Exception($"Invalid SV devId:{devId}");
                }

                // The result is only ever true; every failure surfaces as an exception.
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
                foreach (var itm in _svDevs)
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
                if (_svDevs.Keys.Contains(devId))
                {
                    (_svDevs[devId] as IDevice).DisConnect();
                }
                else
                {
                    throw new Exception($"Invalid SV devId:{devId}");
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
                foreach (var itm in _svDevs)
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
                // Rebuilds and initializes every device, then ConnectAll connects them in
                // dictionary order and stops at the first one that throws.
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
                if (_svDevs.Keys.Contains(devId))
                {
                    return _svDevs[devId] as IDevice;
                }
                else
                {
                    throw new Exception($"Invalid SV Device Id:{devId}");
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

                // Devices are disconnected while still in the dictionary; if this throws, the
                // catch below still empties it.
                DisConnectAll();

                _svDevs.Clear();

                // Init sets _isInit itself; the assignment that follows repeats it on success.
                Init();

                _isInit = true;
            }
            catch (Exception e)
            {
                _isInit = false;
                _svDevs.Clear();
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
                // DisConnect throws for an id not currently held, so Reset needs an existing entry
                // before it can rebuild one.
                DisConnect(devId);

                var devDict = SVHelper.Get.EnumDevice();

                if (_svDevs.Keys.Contains(devId))
                {
                    _svDevs.Remove(devId);
                }

                // If the id has left the enumeration, its entry stays removed and the Connect that
                // ReConnect calls next throws for it.
                if (devDict.Keys.Contains(devId))
                {
                    CreateDevice(devDict[devId]);
                    (_svDevs[devId] as IDevice).InitializeDevice();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
