
/*
 * Holds, in one lazily created shared instance, the file names and folders of the device, channel,
 * camera and system configuration files. The device, channel and camera names and the device path
 * can be changed at run time. The system file name and path stay at their defaults. Both paths
 * default to the working directory (.\).
 */
namespace BelteVik.Control.Helper.Common
{
    public class DevHelper
    {
        private static volatile DevHelper _Instance = null;
        private static object _thisLock = new object();

        /// <summary>
        /// Default channel configuration file name, exposed through DevChannelCfgName.
        /// </summary>
        private string _devChannelCfgName = "MultiOmicsChannel.cfg";
        /// <summary>
        /// Device configuration file name
        /// </summary>
        private string _devCfgName = "MULTIOMICS.CFG";
        /// <summary>
        /// WorkFlow configuration file path
        /// </summary>
        private string _devCfgPath = @".\";
        /// <summary>
        /// Camera configuration file name
        /// </summary>
        private string _cameraCfgName = "CAMERA.CFG";
        /// <summary>
        /// System configuration file name
        /// </summary>
        private string _sysCfgName = "SYSTEM_MULTI.CFG";
        /// <summary>
        /// WorkFlow configuration file path
        /// </summary>
        private string _SystemCfgFPath = @".\";

        public static DevHelper Get
        {
            get
            {
                // Double-checked locking: the lock is taken only while the instance is still null.
                if (_Instance == null)
                {
                    lock (_thisLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new DevHelper();
                        }
                    }
                }
                return _Instance;
            }
        }

        public string DevChannelCfgName { 
            get { return _devChannelCfgName; }
            set { _devChannelCfgName = value; }
        }
        public string DevCfgName {
            get { return _devCfgName; }
            set { _devCfgName = value; }
        }
        public string DevCfgPath {
            get { return _devCfgPath; }
            set { _devCfgPath = value; }
        }
        public string CameraCfgName {
            get { return _cameraCfgName; }
            set { _cameraCfgName = value; }
        }
        /// <summary>
        /// Read-only, so the system configuration name stays at its default for the lifetime of the
        /// process.
        /// </summary>
        public string SysCfgName {
            get { return _sysCfgName; }
        }
        public string SystemCfgPath {
            get { return _SystemCfgFPath; }
        }

       
 
    }
}
