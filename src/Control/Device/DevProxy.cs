/*
 * Wraps one logical device as a pair of interchangeable members, a normal one and a simulated one,
 * and routes calls to whichever is active. The constructor builds each member by reflection,
 * passing the device name first, and subscribes to its PropertyChanged. The event handlers
 * re-raise a member's events only while that member is the active one. IsSimulated chooses the
 * active member, and Get and Connected read through it, while DisConnect, Init and Reset act on
 * both members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BelteVik.Control.Interface;

namespace BelteVik.Control.Device
{
    /// <summary>
    /// 设备代理类
    /// 用于管理和控制各种设备
    /// </summary>
    public class DevProxy
    {
        /// <summary>
        /// 是否启用仿真
        /// 对 Get 方法返回的设备进行切换仿真，可以更便捷的获取虚拟设备和仿真设备以方便在仿真阶段进行虚拟设备的控制
        /// </summary>        
        private bool _IsSimulated = false;
        /// <summary>
        /// 获取或设置仿真状态
        /// </summary>
        public bool IsSimulated
        {
            // Changing the mode carries a live connection across: the member being left is
            // disconnected if it was connected, and the other member is then connected, so a
            // connected proxy stays connected in the new mode.
            private set
            {
                if (_IsSimulated != value)
                {
                    bool isReconnect = false;
                    if (_IsSimulated) //原来是仿真
                    {
                        if (_SDeviceInt.Connected)
                        {
                            _SDeviceInt.DisConnect();
                            isReconnect = true;
                        }
                    }
                    else //原来是非仿真
                    {
                        if (_VDeviceInt.Connected)
                        {
                            _VDeviceInt.DisConnect();
                            isReconnect = true;
                        }
                    }

                    // The flag changes between the two steps, so the old member's disconnect
                    // events are still forwarded under the old mode and the new member's connect
                    // events under the new one.
                    _IsSimulated = value;

                    if (isReconnect)
                    {
                        if (_IsSimulated)
                        {
                            _SDeviceInt.Connect();
                        }
                        else
                        {
                            _VDeviceInt.Connect();
                        }
                    }
                    // Connected is announced as well, because its getter now reads a different
                    // member.
                    NotifyPropertyChanged(nameof(IsSimulated));
                    NotifyPropertyChanged(nameof(Connected));

                }
            }
            get
            {
                // With only a simulated member, the proxy reports simulation even though the
                // stored flag is false, so Get, Connected and Connect all use that member.
                if (_VDeviceInt == null && _SDeviceInt != null)
                {
                    return true;
                }
                else
                    return _IsSimulated;
            }
        }

        /// <summary>
        /// 虚拟设备对象
        /// </summary>
        private IDevice vDevice =null;

        /// <summary>
        /// 仿真设备 <see cref>DevBase</see> 对象
        /// 供编程时使用
        /// </summary>
        public IDevice _SDeviceInt = null;

        /// <summary>
        /// 虚拟设备 <see cref>DevBase</see> 对象
        /// 供编程时使用
        /// </summary>
        public IDevice _VDeviceInt = null;

        /// <summary>
        /// 默认构造函数
        /// 已弃用
        /// </summary>
        private DevProxy()
        {

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="devName">设备名称</param>
        /// <param name="vType">虚拟设备类型</param>
        /// <param name="sType">仿真设备类型</param>
        /// <param name="optParams">附加参数</param>
        public DevProxy(string devName, Type vType, Type sType = null, params object[] optParams)
        {
            DeviceName = devName;
            if (vType != null)
            {
                // The arguments are the name followed by the extra parameters. For example, two
                // optional parameters give a three-element array with the name at index 0, and
                // this array must match a constructor on the created type.
                var args = new object[optParams.Length + 1];
                args[0] = devName;
                optParams.CopyTo(args, 1);
                var dev = Activator.CreateInstance(vType, args) as DevBase;
                vDevice = dev;
                dev.PropertyChanged += VDevice_PropertyChanged; //虚拟设备状态变化的时候触发事件
                _VDeviceInt = dev;
                _VDeviceInt.DeviceName = devName;
            }

            if(sType != null)
            {
                var args = new object[optParams.Length + 1];
                args[0] = devName;
                optParams.CopyTo(args, 1);
                var dev = Activator.CreateInstance(sType, args) as DevBase;
                dev.PropertyChanged += SDevice_PropertyChanged;
                _SDeviceInt = dev;
            }
        }

        /// <summary>
        /// 获取虚拟设备对象
        /// </summary>
        public object VDevice
        {
            get { return vDevice; }
        }

        /// <summary>
        /// 仿真设备 <see cref>DevBase</see> 对象状态变化的时候触发事件
        /// </summary>
        /// <param name="sender">触发事件的设备</param>
        /// <param name="e">属性状态变化参数</param>
        private void SDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from the simulated member pass through only while simulation is active, so
            // listeners see one member at a time.
            if (IsSimulated)
                NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// 虚拟设备 <see cref>DevBase</see> 对象状态变化的时候触发事件
        /// </summary>
        /// <param name="sender">触发事件的设备</param>
        /// <param name="e">属性状态变化参数</param>
        private void VDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsSimulated)
                NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// 连接设备
        /// 根据仿真状态连接仿真设备或虚拟设备
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            try
            {
                // The two conditions are exclusive on IsSimulated, so at most one member is asked
                // to connect. The method returns true unless that Connect throws, so callers
                // should read Connected to learn the real state.
                if (_SDeviceInt != null && IsSimulated)
                {
                    _SDeviceInt.Connect();
                }
                if (_VDeviceInt != null && !IsSimulated)
                {
                    _VDeviceInt.Connect();
                }
                NotifyPropertyChanged(nameof(IsSimulated));
                return true;
            }
            catch (Exception ex)
            {
                // The failure goes to trace output with the exception message and is reported as
                // false instead of being rethrown.
                Trace.WriteLine(DeviceName + "连接失败\r\n" + ex.Message);
                return false;
            }
        }



        /// <summary>
        /// 连接设备
        /// 已无此方法
        /// </summary>
        /// <param name="deviceIndex"></param>
        public void Connect(int deviceIndex = 0)
        {
            // Connects nothing; it only re-raises the IsSimulated notification.
            NotifyPropertyChanged(nameof(IsSimulated));
        }

        /// <summary>
        /// 断开连接设备
        /// 虚拟设备和仿真设备同步断开
        /// </summary>
        public void DisConnect()
        {
            // Both members are disconnected regardless of mode, each one only if it reports being
            // connected.
            if (_SDeviceInt != null && _SDeviceInt.Connected)
            {
                _SDeviceInt.DisConnect();
            }
            if (_VDeviceInt != null && _VDeviceInt.Connected)
            {
                _VDeviceInt.DisConnect();
            }

            NotifyPropertyChanged(nameof(IsSimulated));
        }

        /// <summary>
        /// 初始化设备
        /// 虚拟设备和仿真设备同步初始化
        /// </summary>
        public void Init()
        {
            // Both members are initialised, whatever the current mode.
            if (_VDeviceInt != null)
            {
                _VDeviceInt.InitializeDevice();
            }
            if (_SDeviceInt != null)
            {
                _SDeviceInt.InitializeDevice();
            }
        }

        /// <summary>
        /// 重置设备
        /// </summary>
        public void Reset()
        {
            // Only connected members are reset; afterwards DeviceStatus is announced for
            // listeners.
            if (_SDeviceInt != null && _SDeviceInt.Connected)
            {
                _SDeviceInt.Reset();
            }
            if (_VDeviceInt != null && _VDeviceInt.Connected)
            {
                _VDeviceInt.Reset();
            }

            NotifyPropertyChanged(nameof(DeviceStatus));
        }

        /// <summary>
        /// 通知属性改变事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 是否已连接设备
        /// 当是仿真设备的时候，是仿真设备是否联结
        /// </summary>
        public bool Connected
        {
            get
            {
                // Reads the active member only and returns false when that member is missing, for
                // example a proxy built without a normal type but not in simulation.
                if (_SDeviceInt != null && IsSimulated)
                {
                    return _SDeviceInt.Connected;
                }
                else if(_VDeviceInt != null && !IsSimulated)
                {
                    return _VDeviceInt.Connected;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// 获取设备名称
        /// </summary>
        public string DeviceName { get; protected set; }



        /// <summary>
        /// 获取设备状态 <see cref>DeviceStatusEnum</see>
        /// </summary>
        public DeviceStatusEnum DeviceStatus
        {
            // Delegates to the member chosen by Get; the proxy keeps no status of its own.
            get { return ((IDevice)Get()).DeviceStatus; }
        }

        /// <summary>
        /// 泛型方法获取当前设备对象
        /// </summary>
        /// <typeparam name="T">泛型类型</typeparam>
        /// <returns>当前实时设备对象</returns>
        public T Get<T>()
        {
            // The cast to T fails when the active member is not a T; a missing member gives null
            // when T is a reference type.
            if (IsSimulated)
            {
                return (T)_SDeviceInt;
            }
            else
            {
                return (T)_VDeviceInt;
            }
        }

        /// <summary>
        /// 泛型方法获取当前设备对象
        /// </summary>
        /// <typeparam name="T">泛型类型</typeparam>
        /// <param name="deviceIndex">设备索引号，已弃用</param>
        /// <returns>当前实时设备对象</returns>
        public T Get<T>(int deviceIndex)
        {
            // deviceIndex is ignored, and the result is the same as Get<T>().
            if (IsSimulated)
            {
                return (T)_SDeviceInt;
            }
            else
            {
                return (T)_VDeviceInt;
            }
        }

        /// <summary>
        /// 获取对象
        /// 不建议使用，请使用有泛型的方法，强制转换成对应的设备对象
        /// </summary>
        /// <returns>当前实时设备 <see cref>IDevice</see> 对象</returns>
        public object Get()
        {
            if (IsSimulated)
            {
                return _SDeviceInt;
            }
            else
            {
                return _VDeviceInt;
            }
        }

        /// <summary>
        /// 通知属性改变
        /// 此方法会触发事件通知UI更新
        /// </summary>
        /// <param name="propertyName">通知属性名称</param>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Unlike the device base, this passes a null name through unchanged.
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
