/*
 * Reads device lists from INI-style configuration through IniMgr, with one lazily created
 * singleton per device kind. Each EnumDevice first reads a count from a manager section, then for
 * n = 1..count reads section "<prefix>-n" and stores its settings under key n, so keys are 1-based
 * and contiguous. A count of zero or less gives an empty dictionary. Any exception during the read
 * clears what was gathered and returns an empty dictionary instead of throwing. Four kinds read
 * the device config file, while CAMHelper reads the camera config file and numbers cameras itself.
 */
using System.Collections.Generic;

namespace BelteVik.Control.Helper
{

    public class SVHelper
    {
        private static SVHelper _Instance = null;
        private static volatile object _objLock = new object();
        /// <summary>
        /// Private constructor: Get is the only way to obtain an instance.
        /// </summary>
        private SVHelper()
        { }
        /// <summary>
        /// Double-checked locking: once the instance exists, the outer null test skips the lock.
        /// The inner test runs again under _objLock, so two threads that both saw null cannot each
        /// create an instance. The other four helpers repeat this pattern.
        /// </summary>
        public static SVHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new SVHelper();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Builds a map from 1-based device number to SVConfig. Example: DevCount = 2 in section
        /// SVMGR reads sections SV-1 and SV-2 and returns keys 1 and 2, each config holding that
        /// section's Name, Type and Addr values.
        /// </summary>
        public Dictionary<int, SVConfig> EnumDevice()
        {
            var list = new Dictionary<int, SVConfig>();
            try
            {
                int count = 0;
                BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                    BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                    "SVMGR", "DevCount", out count);

                // The loop index i is 0-based, and both the section name and the dictionary key
                // use i + 1, so Add never sees a duplicate key.
                for (int i = 0; i < count; i++)
                {
                    string tag = string.Format("SV-{0}", i + 1);
                    SVConfig config = new SVConfig();
                    string name;
                    BelteVik.Helper.Config.IniMgr.Get.GetStringFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Name", out name);
                    config.Name = name;
                    int AddrId, type;
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Type", out type);
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Addr", out AddrId);
                    // The Addr value becomes the config Id.
                    config.Id = AddrId;
                    // The integer is cast straight to SVType. C# allows any int here, so a value
                    // with no named member still yields an SVType without error.
                    config.type = (SVType)type;
                    list.Add(i + 1, config);
                }
                return list;
            }
            catch
            {
                // Partial results are discarded, so callers see either the full list or an empty
                // one. An empty result cannot be told apart from a count of zero.
                list.Clear();
                return list;
            }
        }
    }

    public class SPHelper
    {
        private static SPHelper _Instance = null;
        private static volatile object _objLock = new object();
        private SPHelper()
        { }
        public static SPHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new SPHelper();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Same flow as SVHelper.EnumDevice, with the count from section SPMGR, device sections
        /// SP-1, SP-2, ... and Type cast to SPType.
        /// </summary>
        public Dictionary<int, SPConfig> EnumDevice()
        {
            var list = new Dictionary<int, SPConfig>();
            try
            {
                int count = 0;
                BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                    BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                    "SPMGR", "DevCount", out count);

                for (int i = 0; i < count; i++)
                {
                    string tag = string.Format("SP-{0}", i + 1);
                    SPConfig config = new SPConfig();
                    string name;
                    BelteVik.Helper.Config.IniMgr.Get.GetStringFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Name", out name);
                    config.Name = name;
                    int AddrId, type;
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Type", out type);
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Addr", out AddrId);
                    config.Id = AddrId;
                    config.type = (SPType)type;
                    list.Add(i + 1, config);
                }
                return list;
            }
            catch
            {
                list.Clear();
                return list;
            }
        }
    }

    public class StageHelper
    {
        private static StageHelper _Instance = null;
        private static volatile object _objLock = new object();
        private StageHelper()
        { }
        public static StageHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new StageHelper();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Stage sections are not read for a Name: each config's Name is set to its own section
        /// tag, such as "STAGE-1", and only Type and Addr come from the file.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, StageConfig> EnumDevice()
        {
            var list = new System.Collections.Generic.Dictionary<int, StageConfig>();
            try
            {
                int count = 0;
                BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                    BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                    "STAGEMGR", "DevCount", out count);

                for (int i = 0; i < count; i++)
                {
                    string tag = string.Format("STAGE-{0}", i + 1);
                    StageConfig config = new StageConfig();
                    config.Name = tag;
                    int AddrId, type;
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Type", out type);
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Addr", out AddrId);
                    config.Id = AddrId;
                    config.type = (StageType)type;
                    list.Add(i + 1, config);
                }
                return list;
            }
            catch
            {
                list.Clear();
                return list;
            }
        }
    }


    public class DIOHelper
    {
        private static DIOHelper _Instance = null;
        private static volatile object _objLock = new object();
        private DIOHelper()
        { }
        public static DIOHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new DIOHelper();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// The count comes from section DIOMGR, but each device's settings come from sections named
        /// DO-1, DO-2, ..., and Type is cast to DIOType.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, DIOConfig> EnumDevice()
        {
            var list = new System.Collections.Generic.Dictionary<int, DIOConfig>();
            try
            {
                int count = 0;
                BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                    BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                    "DIOMGR", "DevCount", out count);

                for (int i = 0; i < count; i++)
                {
                    string tag = string.Format("DO-{0}", i + 1);
                    DIOConfig config = new DIOConfig();
                    string name;
                    BelteVik.Helper.Config.IniMgr.Get.GetStringFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Name", out name);
                    config.Name = name;
                    int AddrId, type;
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Type", out type);
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName,
                        tag, "Addr", out AddrId);
                    config.Id = AddrId;
                    config.type = (DIOType)type;
                    list.Add(i + 1, config);
                }
                return list;
            }
            catch
            {
                list.Clear();
                return list;
            }
        }

    }
    public class CAMHelper
    {
        private static CAMHelper _Instance = null;
        private static volatile object _objLock = new object();
        private CAMHelper()
        { }
        public static CAMHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new CAMHelper();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Reads CameraNum from section Camera of the camera config file rather than the device
        /// file, and each camera from section C-n.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, CAMConfig> EnumDevice()
        {
            var list = new System.Collections.Generic.Dictionary<int, CAMConfig>();
            try
            {
                int count = 0;
                BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                    BelteVik.Control.Helper.Common.DevHelper.Get.CameraCfgName,
                    "Camera", "CameraNum", out count);

                for (int i = 0; i < count; i++)
                {
                    string tag = string.Format("C-{0}", i + 1);
                    CAMConfig config = new CAMConfig();
                    string name;
                    BelteVik.Helper.Config.IniMgr.Get.GetStringFromConfig(
                        BelteVik.Control.Helper.Common.DevHelper.Get.CameraCfgName,
                        tag, "SN", out name);
                    // The SN value becomes Name, and cfgTag records the section tag, such as
                    // "C-1".
                    config.Name = name;
                    config.cfgTag = tag;
                    int type = 0;
                    BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(
                                  BelteVik.Control.Helper.Common.DevHelper.Get.CameraCfgName,
                                  tag, "CamType", out type);
                    // Only CamType 1 maps to Gaf; any other value, 0 included, maps to Ruber.
                    config.CamType = type == 1 ? DataModels.CameraTypeEnum.Gaf : DataModels.CameraTypeEnum.Ruber;
                    // Unlike the other helpers, Id here is the 1-based position, not an Addr value
                    // read from the file.
                    config.Id = i + 1;
                    list.Add(i + 1, config);
                }
                return list;
            }
            catch
            {
                // Same all-or-nothing result on exception as the other helpers.
                list.Clear();
                return list;
            }
        }
    }


}
