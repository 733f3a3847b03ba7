/*
 * Singleton that holds the system config handle and reads the device setup from INI files through
 * IniMgr. The first Get registers the system config, built from DevHelper's path and name, as
 * _Cfg. PreCreateConfig reads a directory and three file names from the SYSTEM section, copies
 * them onto DevHelper, and registers the device, camera and channel configs from that directory.
 * EnumDevice reads a device count and one section per device from the system config, and returns
 * the entries keyed by Id.
 */
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Config;
using System;
using System.Collections.Generic;
using static BelteVik.Helper.Config.IniMgr;

namespace BelteVik.Instrument.Helper
{
    public class OmicsDevHelper
    {
        private static object _objLock = new object();
        private static volatile OmicsDevHelper _Instance = null;
        /// <summary>
        /// These are read once when the type is initialized, so later changes to DevHelper's path
        /// or name don't affect _Cfg.
        /// </summary>
        private static string _RootCfgPath = DevHelper.Get.SystemCfgPath;
        private static string _RootCfgName = DevHelper.Get.SysCfgName;
        private static Config _Cfg = null;

        private OmicsDevHelper() { }
        public static OmicsDevHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new OmicsDevHelper();
                            // _Cfg is assigned only here, together with the instance, so any
                            // instance that EnumDevice runs on already has it set.
                            _Cfg = new Config(_RootCfgName, _RootCfgPath, true);
                            IniMgr.Get.CreateConfig(_Cfg);
                        }
                    }
                }
                return _Instance;
            }
        }
        public void PreCreateConfig()
        {
            try
            {
                string devCfgPath = string.Empty;
                string devCfg = string.Empty;
                string camCfg = string.Empty;
                string chanCfg = string.Empty;

                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCFGPATH", out devCfgPath);
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCFGNAME", out devCfg);
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCAMERACFGNAME", out camCfg);
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "DEVCHANNELCFGNAME", out chanCfg);

                // DevHelper's fields are set before the configs are registered, so they keep the
                // names even if a CreateConfig call below throws.
                DevHelper.Get.DevCfgPath = devCfgPath;
                DevHelper.Get.DevCfgName = devCfg;
                DevHelper.Get.CameraCfgName = camCfg;
                DevHelper.Get.DevChannelCfgName = chanCfg;

                Config devConfig = new Config(devCfg, devCfgPath, true);
                Config camConfig = new Config(camCfg, devCfgPath, true);
                Config chanConfig = new Config(chanCfg, devCfgPath, true);
                IniMgr.Get.CreateConfig(devConfig);
                IniMgr.Get.CreateConfig(camConfig);
                IniMgr.Get.CreateConfig(chanConfig);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public Dictionary<int, OmicsDevCfg> EnumDevice()
        {
            Dictionary<int, OmicsDevCfg> infos = new Dictionary<int, OmicsDevCfg>();

            int iDevCnt = 0;
            IniMgr.Get.GetIntFromConfig(_Cfg.cfgName, "DEVINFO", "DevCnt", out iDevCnt);
            for (int i = 0; i < iDevCnt; ++i)
            {
                int id = 0;
                string name = "X";
                int simulate = 0;
                // Sections are numbered from 1: i = 0 reads DEV_1, and a DevCnt of 3 reads DEV_1
                // to DEV_3.
                string sect = "DEV_" + (i + 1).ToString();
                IniMgr.Get.GetIntFromConfig(_Cfg.cfgName, sect, "Id", out id);
                IniMgr.Get.GetStringFromConfig(_Cfg.cfgName, sect, "Name", out name);
                IniMgr.Get.GetIntFromConfig(_Cfg.cfgName, sect, "IsSimulated", out simulate);
                var omicsDevCfg = new OmicsDevCfg();
                omicsDevCfg.Id = id;
                omicsDevCfg.Name = name;
                // Any nonzero IsSimulated value, such as 2, becomes true.
                omicsDevCfg.IsSimulated = Convert.ToBoolean(simulate);
                // If two sections share an Id, Add throws and the whole enumeration fails.
                infos.Add(id, omicsDevCfg);
            }
            return infos;
        }
    }
}
