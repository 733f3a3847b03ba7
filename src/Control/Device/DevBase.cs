/*
 * Provides a shared device base that stores a name, a connection flag, a status and a simulation
 * flag. Assigning Connected, DeviceStatus or IsSimulated raises PropertyChanged, and listeners
 * such as a proxy subscribe to follow those changes. Subclasses override Connect, DisConnect,
 * InitializeDevice, Reset and GetDevProxy. The base Connect and DisConnect both leave Connected
 * false, so a subclass has to set Connected itself once its link is up.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BelteVik.Control.Interface;
using BelteVik.Helper.Loggers;

namespace BelteVik.Control.Device
{
    /// <summary>
    /// 设备基类 <see cref="IDevice"/>
    /// 
    /// </summary>
    public class DevBase : INotifyPropertyChanged, IDevice
    {
        protected Logger _Logger;
        /// <summary>
        /// Latches true on the first InitializeDevice call and is not reset here, so repeated calls
        /// do nothing further.
        /// </summary>
        private bool isInitialized { get; set; } = false;
        private DeviceStatusEnum _DeviceStatus = DeviceStatusEnum.Unknown;
        private int _devIndex = -1;
        private bool _Connected = false;
        private string devName;
        private bool _IsSimulated = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="devName">设备名称</param>
        public DevBase(string devName)
        {
            // The private field and the public DeviceName both start from the constructor
            // argument; later writes to DeviceName leave the field unchanged.
            this.devName = DeviceName = devName;
        }

        /// <summary>
        /// 获取或设置设备名称
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// 单一设备连接状态
        /// </summary>
        public bool Connected
        {
            get { return _Connected; }
            // Only derived classes may change the connection state, and each assignment raises
            // PropertyChanged even when the value is unchanged.
            protected set
            {
                _Connected = value;
                NotifyPropertyChanged(nameof(Connected));
            }
        }

        /// <summary>
        /// 当前设备状态 <see cref="DeviceStatusEnum"/> 
        /// 只是类型和属性的状态，如果连接断开了依然有效
        /// </summary>
        public DeviceStatusEnum DeviceStatus
        {
            get { return _DeviceStatus; }
            set
            {
                _DeviceStatus = value;
                NotifyPropertyChanged(nameof(DeviceStatus));
            }
        }

        public bool IsSimulated
        {
            get { return _IsSimulated; }
            private set { _IsSimulated = value;
                NotifyPropertyChanged(nameof(IsSimulated));
            }
        }

        /// <summary>
        /// 属性通知事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 触发属性改变事件
        /// </summary>
        /// <param name="propertyName">属性名字</param>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // A null name is skipped, and nothing is raised while no handler is attached.
            if (propertyName != null && PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// 连接相应设备，连接成功与否需要自行设置 <see cref="Connected"/>
        /// </summary>
        public virtual void Connect() 
        {
            // The base behaviour reports not connected; an override that succeeds is expected to
            // set Connected to true.
            this.Connected = false;
        }

        /// <summary>
        /// 连接第几路相机的方法
        /// </summary>
        /// <param name="devIndex">相机顺序</param>
        public virtual void Connect(int devIndex)
        {
            // Only records the index; it neither connects nor changes Connected.
            _devIndex = devIndex;
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public virtual void DisConnect() 
        {
            this.Connected = false;
        }

        /// <summary>
        /// 初始化设备
        /// </summary>
        public virtual void InitializeDevice() 
        {
            if (!isInitialized)
            {
                isInitialized = true;
            }
        }

        /// <summary>
        /// 重置设备
        /// </summary>
        public virtual void Reset() { }

        /// <summary>
        /// A single device holds no other device proxies.
        /// </summary>
        public virtual DevProxy GetDevProxy(string Name)
        {
            // Returns null, so callers must check the result before using it.
            return null;
        }
    }
}
