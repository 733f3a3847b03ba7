/*
 * Keeps one process-wide registry of digital IO devices and of named input and output pins bound
 * to them. Devices are added first with AddDevice; AddDevPin then binds a pin name to a registered
 * device, in the output table by default or in the input table. SetPinOutput and
 * SetAllOutputPinSafe drive outputs, translating the logical state through CommutePin, and
 * announce the logical state through DigitalOutChanged. Input changes from every device are
 * relayed through DigitalIOChanged.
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
    public class DIOMgr
    {
        private static volatile DIOMgr _Instance;
        private Dictionary<string, IDIO> _AllDevs = new Dictionary<string, IDIO>();
        private Dictionary<string, DIODevicePin> _OutputPins = new Dictionary<string, DIODevicePin>();
        private Dictionary<string, DIODevicePin> _InputPins = new Dictionary<string, DIODevicePin>();
        public DIOMgr() { }

        private static object _thisLock = new object();

        /// <summary>
        /// Singleton access
        /// </summary>
        public static DIOMgr Get
        {
            get
            {
                // The lock is taken on every call, so the instance is created only once across
                // threads.
                lock (_thisLock)
                {
                    if (_Instance == null)
                    {
                        _Instance = new DIOMgr();
                    }
                    return _Instance;
                }
            }
        }
        /// <summary>
        /// Added  DIO device
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="devObj"></param>
        public void AddDevice(string devName,IDIO devObj)
        {
            try
            {
                if (devObj == null) return;
                // A duplicate device name is ignored, so the first device under that name stays
                // and only it is subscribed.
                if (_AllDevs.Keys.Contains(devName)) return;
                _AllDevs.Add(devName, devObj);
                devObj.DigitalIOChanged += IDIO_DigitalIOChanged;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 添加IO PIN
        /// </summary>
        /// <param name="pinName"></param>
        /// <param name="PinNum"></param>
        /// <param name="IsOutput"></param>
        public void AddDevPin(string DevName,string pinName, int PinNum,
                              bool commutePin = false,bool IsOutput=true)
        {
            try
            {
                //Check valid DevName
                if (!_AllDevs.Keys.Contains(DevName)) throw new Exception("Invalid devName");
                var dev = new DIODevicePin();
                dev.Pin = PinNum;
                dev.PinName = pinName;
                dev.Device = _AllDevs[DevName];
                dev.CommutePin = commutePin;
                // Input and output tables are separate, so one name can exist in both; re-adding a
                // name to the same table replaces the earlier pin.
                if (IsOutput)
                {
                    _OutputPins[pinName] = dev;
                }
                else
                {
                    _InputPins[pinName] = dev;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 触发digital IO 改变的响应
        /// </summary>
        public event DigitalIOEventHandle DigitalIOChanged;
        /// <summary>
        /// 触发digital IO 改变的响应
        /// </summary>
        public event DigitalOutEventHandle DigitalOutChanged;

        /// <summary>
        /// Runs on a device's event and forwards args unchanged, so subscribers get the changes of
        /// every registered device through this one event.
        /// </summary>
        private void IDIO_DigitalIOChanged(DigitalIOEventArgs args)
        {
            //Trigger outside 
            DigitalIOChanged?.Invoke(args);

        }
        /// <summary>
        /// Set output status
        /// </summary>
        /// <param name="PinName"></param>
        /// <param name="value"></param>
        public void SetPinOutput(string PinName, bool value)
        {
            try
            {
                // An unknown or input-only pin name is ignored without error and raises no event.
                if (_OutputPins.ContainsKey(PinName))
                {
                    //目前的Pin 是两个逻辑，StatusOn 为True表示打开光源，StatusOn = False 表示关闭光源
                    //硬件引脚是高关闭光源 ，低打开光源。通过Commute来设置。
                    bool invVal = _OutputPins[PinName].CommutePin ? !value : value;
                    // Example: with CommutePin true, value true drives the hardware pin false
                    // (low), while the event below still reports true.
                    _OutputPins[PinName].InterfaceDIO.SetPinOutput(_OutputPins[PinName].Pin, invVal);
                    DigitalOutEventArgs args = new DigitalOutEventArgs();
                    // The event carries the pin number and logical state only; DevName and PinName
                    // stay unset.
                    args.PinNumber = _OutputPins[PinName].Pin;
                    args.PinStatus = value;
                    DigitalOutChanged?.Invoke(args);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Get input digital value
        /// </summary>
        /// <param name="PinName"></param>
        /// <returns></returns>
        public bool GetPinInput(string PinName)
        {
            try
            {
                if (_InputPins.ContainsKey(PinName))
                {
                    return _InputPins[PinName].InterfaceDIO.GetPinInput(_InputPins[PinName].Pin);
                }
                // Unlike SetPinOutput, an unknown input name throws.
                throw new Exception(string.Format("Invalid PinName:{0} ", PinName));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 将输出全部设为关（CommutePin 的引脚设为高）
        /// </summary>
        public void SetAllOutputPinSafe()
        {
            try
            {
                foreach (var one in _OutputPins)
                {
                    // Writing CommutePin itself gives the off state: an inverted pin is driven
                    // high and a normal pin low, and both are reported as PinStatus false. Pins
                    // whose device does not implement IDIO are skipped and raise no event.
                    one.Value.InterfaceDIO?.SetPinOutput(one.Value.Pin, one.Value.CommutePin);
                    if (one.Value.InterfaceDIO != null)
                    {
                        DigitalOutEventArgs args = new DigitalOutEventArgs();
                        args.PinNumber = _OutputPins[one.Key].Pin;
                        args.PinStatus = false;
                        DigitalOutChanged?.Invoke(args);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
