/*
 * Turns values from an INI section loaded by IniMgr into typed parameter objects. FindCategory
 * fetches a section by config name and section name, or returns null if it was not loaded.
 * GetParameter hands one key of that section to the parser registered for the requested
 * ParaConfigPraseType. The parsers are created inside the first call to Get, so the singleton must
 * be obtained before parsing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using BelteVik.Control.Helper;

namespace BelteVik.Helper.Config
{
    public class IniCatgory
    {
        public Dictionary<string, string> Parameters = new Dictionary<string, string>();
    }

    public class IniParameterBase
    {
        public PhyDevUseType devType;
        public string ParaName;
        /// <summary>
        /// Holds each comma-separated piece of the raw value as read, including pieces with unknown
        /// prefixes.
        /// </summary>
        public StringCollection Paras = new StringCollection();
        public string DeviceName;
        public int Addr;
    }

    public class DIO_IniParameter : IniParameterBase
    {
        public int PPin;
        public int VPin;
        public int DIR;
    }

    public class IniMgrHelper
    {
        static volatile IniMgrHelper _Instance;

        #region extend

        protected interface IInerPraseParameter
        {
            IniParameterBase GetParameter(string key, IniCatgory catgory);
        }

        private class DIOParaPraser : IInerPraseParameter
        {
            /// <summary>
            /// "DevType:Card1,PPin:3,VPin:4" sets DeviceName to Card1, PPin to 3 and VPin to 4. A
            /// piece without ':' throws, a prefix not listed here is kept only in Paras, and a
            /// non-integer pin or address makes int.Parse throw. Returns null when the key is
            /// absent.
            /// </summary>
            public IniParameterBase GetParameter(string key, IniCatgory catgory)
            {
                if (!catgory.Parameters.ContainsKey(key))
                    return null;

                DIO_IniParameter iniPara = new DIO_IniParameter();
                iniPara.ParaName = key;

                string paraStr = catgory.Parameters[key];
                string[] subParas = paraStr.Split(',');
                foreach (string v in subParas)
                {
                    iniPara.Paras.Add(v);
                    string[] ss = v.Split(':');
                    if (ss.Length < 2)
                        throw new Exception("Parameter format error!");

                    string prefix = ss[0];
                    string suffix = ss[1];
                    switch(prefix)
                    {
                        case "DevType":
                            iniPara.DeviceName = suffix;
                            break;
                        case "VPin":
                            iniPara.VPin = int.Parse(suffix);
                            break;
                        case "PPin":
                            iniPara.PPin = int.Parse(suffix);
                            break;
                        case "Addr":
                            iniPara.Addr = int.Parse(suffix);
                            break;
                        case "DIR":
                            iniPara.DIR = int.Parse(suffix);
                            break;
                    }
                }
                return iniPara;
            }
        }

        private class StdParaPraser : IInerPraseParameter
        {
            public IniParameterBase GetParameter(string key, IniCatgory catgory)
            {
                // Always returns null, so STD requests yield no parameter object.
                return null;
            }
        }

        /// <summary>
        /// One slot per parser, indexed by the numeric value of ParaConfigPraseType and filled only
        /// in Get.
        /// </summary>
        private static IInerPraseParameter[] _innerParser = new IInerPraseParameter[2];


        #endregion

        public static IniMgrHelper Get
        {
            get
            {
                lock (_thisLock)
                {
                    if (_Instance == null)
                    {
                        _Instance = new IniMgrHelper();

                        _innerParser[(int)ParaConfigPraseType.ParaConfigPraseType_STD] = new StdParaPraser();
                        _innerParser[(int)ParaConfigPraseType.ParaConfigPraseType_DIO] = new DIOParaPraser();
                    }
                    return _Instance;
                }
            }
        }

        static object _thisLock = new object();

        /// <summary>
        /// Returns null when the section is not loaded; an unregistered cfgName makes IniMgr throw.
        /// The result shares IniMgr's cached dictionary.
        /// </summary>
        public IniCatgory FindCategory(string cfgName, string val)
        {
            IniCatgory catgory = new IniCatgory();
            if (!IniMgr.Get.IsContainCatlog(cfgName, val))
                return null;
           
            catgory = IniMgr.Get.GetCatlog(cfgName, val);
            return catgory;
        }

        public IniParameterBase GetParameter(ParaConfigPraseType type, string key, IniCatgory catgory)
        {
            // Types above DIO return null before the parser array is indexed.
            if(type > ParaConfigPraseType.ParaConfigPraseType_DIO)
                 return null;
            return _innerParser[(int)type].GetParameter(key, catgory);
        }
    }
}
