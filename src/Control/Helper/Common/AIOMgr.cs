/*
 * Keeps one process-wide registry of analog devices and of named analog input pins, and converts
 * pin readings to scaled values. Devices must be added with AddDevice before AddDevPin can bind a
 * pin to them by device name. GetAnalogValue then looks the pin up by name, reads its device and
 * applies M * raw + b. Each added device's raw change event is relayed to subscribers of
 * AnalogIOChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelteVik.Control.Interface;

namespace BelteVik.Control.Helper.Common
{
    /// <summary>
    /// Singleton Pattern
    /// </summary>
    internal class AIOMgr
    {
        private static volatile AIOMgr _Instance;
        private Dictionary<string, IAIO> _AllDevs = new Dictionary<string, IAIO>();
        private Dictionary<string, AIODevicePin> _InputPins = new Dictionary<string, AIODevicePin>();
        private bool _isInit = false;

        public AIOMgr() { }

        private static object _thisLock = new object();

        /// <summary>
        /// Singleton access
        /// </summary>
        public static AIOMgr Get
        {
            get
            {
                // Every access takes the lock, so the instance is created once even when several
                // threads ask for it at the same time.
                lock (_thisLock)
                {
                    if (_Instance == null)
                    {
                        _Instance = new AIOMgr();
                    }
                    return _Instance;
                }
            }
        }
        /// <summary>
        /// Added  AIO device
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="devObj"></param>
        public void AddDevice(string devName, IAIO devObj)
        {
            try
            {
                if (devObj == null) return;
                // A second device under an already used name is ignored, and its change event is
                // not relayed.
                if (_AllDevs.Keys.Contains(devName)) return;
                _AllDevs.Add(devName, devObj);
                devObj.AnalogIOChanged += args => AnalogIOChanged?.Invoke(args);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Add input pin 
        /// </summary>
        /// <param name="pinName"></param>
        /// <param name="PinNum"></param>
        /// <param name="IsOutput"></param>
        public void AddDevPin(string DevName, string pinName, int PinNum,float _m,float _b,bool IsOutput = false)
        {
            try
            {
                if (!_AllDevs.Keys.Contains(DevName)) throw new Exception("Invalid devName");
                var dev = new AIODevicePin();
                dev.Pin = PinNum;
                dev.PinName = pinName;
                dev.Device = _AllDevs[DevName];
                dev.M = _m;
                dev.b = _b;
                // Indexer assignment means re-adding a pin name replaces the earlier binding
                // rather than throwing.
                _InputPins[pinName] = dev;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public event AnalogIOValueChangedHandle AnalogIOChanged;

        public bool GetAnalogValue(string PinName,out double? value)
        {
            try
            {
                if (_InputPins.Keys.Contains(PinName))
                {
                    var val = _InputPins[PinName].InterfaceAIO.GetAnaPinInput(_InputPins[PinName].Pin);
                    // Example: with M = 2, b = 0.5 and a raw reading of 1.5, value is 3.5.
                    value = (_InputPins[PinName].M * val) + _InputPins[PinName].b;
                    return true;
                }
                // An unknown pin name yields false, with value set to 0 rather than null.
                value = 0;
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


    }
}
