/*
 * Reads and writes INI files through the Win32 private-profile functions, behind a process-wide
 * singleton that keeps a registry of named configs. CreateConfig picks a backend for each config.
 * The memory backend answers reads from dictionaries filled at load and writes each change to both
 * the dictionary and the file; the disk backend calls the Win32 functions on every get and set.
 * Either way, PreLoad parses every section of the file into the backend's dictionary, which
 * IsContainCatlog and GetCatlog read, and marks the config enabled only if the file exists. The
 * public accessors look up the backend by name, throw for an unregistered name and return false
 * while it is disabled, so CreateConfig must come first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BelteVik.Control.Helper;

namespace BelteVik.Helper.Config
{
    public class IniMgr : IDisposable
    {




        #region extend

        /// <summary>
        /// Returns nonzero on success. The Win32 call creates the section and key if they are
        /// absent.
        /// </summary>
        [DllImport("kernel32")]
		private static extern long WritePrivateProfileString(
                            string section, string key,
                            string val, string filePath);	// 写入INI文件

		/// <summary>
		/// Returns the number of characters copied, not counting the terminating null; with the
		/// empty default used here, a missing key and an empty value both give 0.
		/// </summary>
		[DllImport("kernel32")]
		private static extern long GetPrivateProfileString(
                            string section, string key, string def,
                            StringBuilder retVal, int size,
                            string filePath);	// 读INI文件 

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		private static extern int GetPrivateProfileSectionNames(
                                    IntPtr lpszReturnBuffer, int nSize,
                                    string filePath);	// 读INI文件 

		/// <summary>
		/// 读INI文件指定Sections
		/// </summary>
		/// <param name="lpAppName"></param>
		/// <param name="lpReturnedString"></param>
		/// <param name="nSize"></param>
		/// <param name="lpFileName"></param>
		/// <returns></returns>
		[DllImport("KERNEL32.DLL ",EntryPoint="GetPrivateProfileSection",CharSet=CharSet.Ansi)]
		private static extern int GetPrivateProfileSection(
			string lpAppName, 
			byte[] lpReturnedString,
			int nSize,
			string lpFileName);
		#endregion

        static volatile IniMgr _Instance;

        //Load all section into memory.
        #region runtime static interface

        ///-------------------use Memory ----
        public class Config
		{
			/// <summary>
			/// cfgName is both the registry key in _iniObjs and the file name joined to cfgPath.
			/// The full path is computed only here, so changing cfgPath or cfgName later does not
			/// update it.
			/// </summary>
			public Config(string cfgName,string cfgPath,bool loadMemory= true)
			{
				this.cfgName = cfgName;
				this.cfgPath = cfgPath;
				cfgFileFullPath = System.IO.Path.Combine(cfgPath,cfgName);
				this.loadMemory = loadMemory;
			}
			public string cfgName;
			public string cfgFileFullPath;
			public string cfgPath;
			public bool loadMemory;
		}
        public event GenericEventHandler<ConfigPars> ParaValueUpdated;
		/// <summary>
		/// Contract shared by the two backends. AllSections returns the backend's live dictionary,
		/// not a copy, and LoadAllSections fills it through this member.
		/// </summary>
		public interface IInnerIniMgrBase
		{
			void PreLoad();
			bool Enabled();

			Dictionary<string, Dictionary<string, string>> AllSections();
			Config GetConfig();
			bool GetDoubleFromConfig(string catlog, string key, out double value);
			bool GetIntFromConfig(string catlog, string key, out int value);
			bool GetStringFromConfig(string catlog, string key, out string value);

			bool SetDoubleToConfig(string catlog, string key, double value);
			bool SetIntToConfig(string catlog, string key, int value);
			bool SetStringToConfig(string catlog, string key, string value);
		}

		/// <summary>
		/// Backend that serves reads from _AllSections. Values are kept as raw strings and
		/// converted on each get. Lookups are case-sensitive because the dictionaries use the
		/// default comparer.
		/// </summary>
		private class _MemoryIniMgr : IInnerIniMgrBase
		{
			Dictionary<string, Dictionary<string, string>> _AllSections = new Dictionary<string, Dictionary<string, string>>();
			Config _cfg = null;
			bool _enabled = false;
			public _MemoryIniMgr(Config cfg)
			{
				_cfg = cfg;
			}

			/// <summary>
			/// LoadAllSections finds the backend by cfgName in _iniObjs, so this object must
			/// already be registered when PreLoad runs.
			/// </summary>
			public void PreLoad()
			{
				IniMgr.LoadAllSections(_cfg.cfgName);
				_enabled = System.IO.File.Exists(_cfg.cfgFileFullPath);
			}

            #region get para
            public bool GetDoubleFromConfig(string catlog, string key, out double value)
			{
				if (!_AllSections.ContainsKey(catlog))
				{
					string err = string.Format("not exsit {0}", catlog);
					throw new System.Exception(err);
				}

				value = 0.0f;
				if (_AllSections[catlog].ContainsKey(key))
				{
					string retStr = "";
					bool ret = _AllSections[catlog].TryGetValue(key, out retStr);
					if (ret == true)
					{
						value = Convert.ToDouble(retStr);
						return true;
					}
				}

				return false;
			}
			/// <summary>
			/// Follows the same rules as GetDoubleFromConfig; a value such as "3.5", or an empty
			/// value, throws FormatException.
			/// </summary>
			public bool GetIntFromConfig(string catlog, string key, out int value)
			{
				if (!_AllSections.ContainsKey(catlog))
				{
					string err = string.Format("not exsit {0}", catlog);
					throw new System.Exception(err);
				}

				value = 0;
				if (_AllSections[catlog].ContainsKey(key))
				{
					string retStr = "";
					bool ret = _AllSections[catlog].TryGetValue(key, out retStr);
					if (ret == true)
					{
						value = Convert.ToInt32(retStr);
						return true;
					}
				}
				
				return false;
			}
			/// <summary>
			/// Unlike the numeric getters, an unknown section is traced and returns false instead
			/// of throwing.
			/// </summary>
			public bool GetStringFromConfig(string catlog, string key, out string value)
			{
				value = "";

				if (!_AllSections.ContainsKey(catlog))
				{
					string err = string.Format("not exist {0}", catlog);
					Trace.WriteLine(err);
					return false;
				}

				if (_AllSections[catlog].ContainsKey(key))
				{
					string retStr = "";
					bool ret = _AllSections[catlog].TryGetValue(key, out retStr);
					if (ret == true)
					{
						value = retStr;
						return true;
					}
				}
				
				return false;
			}

			#endregion

			/// <summary>
			/// Only keys already loaded can be set; an absent key returns false and nothing is
			/// written. The dictionary is updated before the file write, so when the write returns
			/// false the cache already holds the new value.
			/// </summary>
			public bool SetDoubleToConfig(string catlog, string key, double value)
			{
				if (!_AllSections.ContainsKey(catlog))
				{
					string err = string.Format("not exsit {0}", catlog);
					throw new System.Exception(err);
				}

				if (_AllSections[catlog].ContainsKey(key))
				{
					string val = Convert.ToString(value);
					_AllSections[catlog][key] = val;
					long ret = IniMgr.WritePrivateProfileString(catlog, key, val, _cfg.cfgFileFullPath);
					if (ret == 0)
					{
						return false;
					}
				}
                else
                {
                    return false;
                }


				return true;
			}
			public bool SetIntToConfig(string catlog, string key, int value)
			{
				if (!_AllSections.ContainsKey(catlog))
				{
					string err = string.Format("not exsit {0}", catlog);
					throw new System.Exception(err);
				}
				

				if (_AllSections[catlog].ContainsKey(key))
				{
					string val = Convert.ToString(value);
					_AllSections[catlog][key] = val;
					long ret = IniMgr.WritePrivateProfileString(catlog, key, val, _cfg.cfgFileFullPath);
					if (ret == 0)
					{
						return false;
					}
				}
                else
                {
                    return false;
                }
				return true;
			}
			/// <summary>
			/// Updates the cache and then the file, and only for a key that is already loaded.
			/// </summary>
			public bool SetStringToConfig(string catlog, string key, string value)
			{
				if (!_AllSections.ContainsKey(catlog))
				{
					string err = string.Format("not exsit {0}", catlog);
					throw new System.Exception(err);
				}
				

				if (_AllSections[catlog].ContainsKey(key))
				{
					_AllSections[catlog][key] = value;
					long ret = IniMgr.WritePrivateProfileString(catlog, key, value, _cfg.cfgFileFullPath);
					if (ret == 0)
					{
						return false;
					}
				}
				return true;
			}

			Dictionary<string, Dictionary<string, string>> IInnerIniMgrBase.AllSections()
			{
				return _AllSections;
			}

			public Config GetConfig()
			{
				return _cfg;
			}

			public bool Enabled()
			{
				return _enabled;
			}

        }

		/// <summary>
		/// Backend that goes to the file on every get and set. Its _AllSections is filled at
		/// PreLoad, is read by IsContainCatlog and GetCatlog, and is not changed by sets.
		/// </summary>
		private class _DiskIniMgr : IInnerIniMgrBase
		{
			Config _cfg = null;
			Dictionary<string, Dictionary<string, string>> _AllSections = new Dictionary<string, Dictionary<string, string>>();
			bool _enabled = false;
			public _DiskIniMgr(Config cfg)
			{
				_cfg = cfg;
			}
			public void PreLoad()
			{
				IniMgr.LoadAllSections(_cfg.cfgName);
				_enabled = System.IO.File.Exists(_cfg.cfgFileFullPath);
			}
			public bool GetDoubleFromConfig(string catlog, string key, out double value)
			{
				value = 0.0f;
				StringBuilder RetVal = new StringBuilder(1024);
				long ret = IniMgr.GetPrivateProfileString(catlog, key, "", RetVal, 1024, _cfg.cfgFileFullPath);


				string str = RetVal.ToString();
				if (ret == 0)
				{
					return false;
				}
				value = Convert.ToDouble(str);
				
				return true;
			}
			public bool GetIntFromConfig(string catlog, string key, out int value)
			{
				value = 0;
				StringBuilder RetVal = new StringBuilder(1024);
				long ret = IniMgr.GetPrivateProfileString(catlog, key, "", RetVal, 1024, _cfg.cfgFileFullPath);


				string str = RetVal.ToString();
				if (ret == 0)
				{
					return false;
				}
				value = Convert.ToInt32(str);

				return true;
			}

			/// <summary>
			/// value is "" when the section or key is missing, because that is the default passed,
			/// and then, as for an empty value, it returns false.
			/// </summary>
			public bool GetStringFromConfig(string catlog, string key, out string value)
			{
				value = "";
				StringBuilder RetVal = new StringBuilder(1024);
				long ret = IniMgr.GetPrivateProfileString(catlog, key, "", RetVal, 1024, _cfg.cfgFileFullPath);

				value = RetVal.ToString();
				return ret > 0;
			}
			/// <summary>
			/// Unlike the memory backend, this can create entries, because
			/// WritePrivateProfileString adds the section and key when they are missing.
			/// </summary>
			public bool SetDoubleToConfig(string catlog, string key, double value)
			{
				string val = Convert.ToString(value);
				long ret = IniMgr.WritePrivateProfileString(catlog, key, val, _cfg.cfgFileFullPath);
				if (ret == 0)
				{
					return false;
				}

				return true;
			}
			public bool SetIntToConfig(string catlog, string key, int value)
			{
				string val = Convert.ToString(value);
				long ret = IniMgr.WritePrivateProfileString(catlog, key, val, _cfg.cfgFileFullPath);
				if (ret == 0)
				{
					return false;
				}

				return true;
			}

			public bool SetStringToConfig(string catlog, string key, string value)
			{
				long ret = IniMgr.WritePrivateProfileString(catlog, key, value, _cfg.cfgFileFullPath);
				if (ret == 0)
				{
					return false;
				}

				return true;
			}
			

			public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> AllSections()
			{
				return _AllSections;
			}

			public Config GetConfig()
			{
				return _cfg;
			}

			public bool Enabled()
			{
				return _enabled;
			}

		}

		private IniMgr()
		{
		}
		/// <summary>
		/// Every access takes _thisLock, and the first one creates the single instance.
		/// </summary>
		public static IniMgr Get
		{
			get
			{
				lock (_thisLock)
				{
					if (_Instance == null)
					{
						_Instance = new IniMgr();
					}
					return _Instance;
				}
			}
		}

		static object _thisLock = new object();



		#region Data Member
		/// <summary>
		/// Registry of backends keyed by Config.cfgName; CreateConfig adds entries under _thisLock.
		/// </summary>
		public static System.Collections.Generic.Dictionary<string, IInnerIniMgrBase> _iniObjs = new System.Collections.Generic.Dictionary<string, IInnerIniMgrBase>();


		#endregion


		#region interface

		/// <summary>
		/// 创建一个
		/// </summary>
		/// <param name="cfg"></param>
		public void CreateConfig(IniMgr.Config cfg)
		{
			// Registration keeps the first backend for a name. A second call with the same cfgName
			// drops the new object, but its PreLoad still reloads the registered backend's
			// sections from that backend's own file.
			IniMgr.IInnerIniMgrBase obj = null;
			if (cfg.loadMemory)
			{
				obj = new _MemoryIniMgr(cfg);
			}
			else
			{
				obj = new _DiskIniMgr(cfg);
			}

			lock (_thisLock)
			{
				if (!_iniObjs.ContainsKey(cfg.cfgName))
				{
					_iniObjs.Add(cfg.cfgName, obj);
				}
			}

			// PreLoad runs outside the lock and after registration, because LoadAllSections looks
			// the backend up by name.
			obj.PreLoad();
		}

		/// <summary>
		/// Answers from the sections loaded into the backend's dictionary, for both backends, and
		/// throws for an unregistered cfgName.
		/// </summary>
		public bool IsContainCatlog(string cfgName, string val)
		{
			if (!_iniObjs.ContainsKey(cfgName))
				throw new System.Exception(string.Format("Invalid cfgName:{0}", cfgName));

			IniMgr.IInnerIniMgrBase obj = _iniObjs[cfgName];

			return obj.AllSections().ContainsKey(val);
		}

		/// <summary>
		/// The returned category shares the backend's dictionary rather than copying it, so edits
		/// to Parameters change the cached values. A section that was not loaded makes the lookup
		/// throw KeyNotFoundException.
		/// </summary>
		public IniCatgory GetCatlog(string cfgName, string val)
		{
			if (!_iniObjs.ContainsKey(cfgName))
				throw new System.Exception(string.Format("Invalid cfgName:{0}", cfgName));

			IniMgr.IInnerIniMgrBase obj = _iniObjs[cfgName];
			IniCatgory cat = new IniCatgory();
			cat.Parameters = obj.AllSections()[val];
			return cat;
		}


        #region extend without static


        private IniMgr(bool loadMem = false)
        {
        }

        /// <summary>
        /// The API fills the buffer with names that each end in a null, plus one extra null, and
        /// returns the length without that final null. So "A\0B\0" becomes "A\0B" once the last
        /// character is dropped, and splits into A and B. A missing file or a file with no sections
        /// gives an empty list.
        /// </summary>
        static List<string> GetAllSectionNames(string path)
        {
            List<string> myArrayList = new List<string>();
            int bufferCharacterCount = 32767;
            IntPtr pReturnedString = Marshal.AllocCoTaskMem(bufferCharacterCount);
            int bytesReturned = GetPrivateProfileSectionNames(pReturnedString, bufferCharacterCount, path);
            if (bytesReturned != 0)
            {
                string pReturnedStringStr = Marshal.PtrToStringAnsi(pReturnedString, bytesReturned).ToString();
                Marshal.FreeCoTaskMem(pReturnedString);
                myArrayList.AddRange(pReturnedStringStr.Substring(0, pReturnedStringStr.Length - 1).Split((char)0));
            }
            return myArrayList;
        }

        /// <summary>
        /// Reads the whole section into a 65535-byte buffer as null-separated key=value lines,
        /// decoded with the system ANSI code page, and drops empty pieces such as the zero padding.
        /// A line with more than one '=' keeps everything after the first '=' as the value,
        /// untrimmed, so "url=a=b" gives key url and value a=b. A line with one '=' gives a trimmed
        /// key and value, and a line with none gives the whole line as key with an empty value.
        /// Always returns 0.
        /// </summary>
        static int GetAllKeyValues(string section, out string[] keys, out string[] values, string path)
        {
            byte[] szRet = new byte[65535];
            GetPrivateProfileSection(section, szRet, szRet.Length, path);
            string t = Encoding.Default.GetString(szRet);

            string[] r = t.Split((char)0);
            List<string> res = new List<string>();
            foreach (var v in r)
            {
                if (v != string.Empty)
                    res.Add(v);
            }

            keys = new string[res.Count];
            values = new string[res.Count];

            for (int i = 0; i < res.Count; ++i)
            {
                string[] kv = res[i].Split('=');
                if (kv.Length > 2)
                {
                    keys[i] = kv[0].Trim();
                    values[i] = res[i].Substring(keys[i].Length + 1);  //截取key长度后后面的部分
                }
                if (kv.Length == 2)
                {
                    keys[i] = kv[0].Trim();
                    values[i] = kv[1].Trim();
                }
                else if (kv.Length == 1)
                {
                    keys[i] = kv[0].Trim();
                    values[i] = "";
                }
                else if (kv.Length == 0)
                {
                    keys[i] = "";
                    values[i] = "";
                }
            }
            return 0;
        }


        /// <summary>
        /// Each section found is removed and re-added, so a reload replaces its keys; sections no
        /// longer in the file stay in the dictionary. A key repeated within one section makes
        /// Dictionary.Add throw.
        /// </summary>
        static void LoadAllSections(string cfgName)
        {
            if (!_iniObjs.ContainsKey(cfgName))
                throw new Exception(string.Format("Invalid cfgName:{0}", cfgName));

            List<string> res = new List<string>();
            IInnerIniMgrBase iniObj = _iniObjs[cfgName];
            var cfg = iniObj.GetConfig();
            res = GetAllSectionNames(cfg.cfgFileFullPath);

            for (int i = 0; i < res.Count; ++i)
            {
                string[] keys;
                string[] vals;

                if (iniObj.AllSections().ContainsKey(res[i]))
                {
                    iniObj.AllSections().Remove(res[i]);
                }

                iniObj.AllSections().Add(res[i], new Dictionary<string, string>());
                GetAllKeyValues(res[i], out keys, out vals, cfg.cfgFileFullPath);
                for (int j = 0; j < keys.Length; ++j)
                {
                    iniObj.AllSections()[res[i]].Add(keys[j], vals[j]);
                }
            }
        }
        #endregion

        #region interface Expand
        /// <summary>
        /// value is set before the checks so callers get 0 on a false return; otherwise the result
        /// follows the backend's own rules.
        /// </summary>
        public bool GetDoubleFromConfig(string cfgName, string catlog, string key, out double value)
        {
            if (!_iniObjs.ContainsKey(cfgName))
                throw new Exception(string.Format("Invalid cfgName:{0}", cfgName));

            IInnerIniMgrBase obj = _iniObjs[cfgName];
            value = 0.0f;
            if (obj != null && obj.Enabled())
            {
                return obj.GetDoubleFromConfig(catlog, key, out value);
            }

            return false;
        }
        public bool GetIntFromConfig(string cfgName, string catlog, string key, out int value)
        {
            if (!_iniObjs.ContainsKey(cfgName))
                throw new Exception(string.Format("Invalid cfgName:{0}", cfgName));

            IInnerIniMgrBase obj = _iniObjs[cfgName];
            value = 0;
            if (obj != null && obj.Enabled())
            {
                return obj.GetIntFromConfig(catlog, key, out value);
            }

            return false;
        }
        public bool GetStringFromConfig(string cfgName, string catlog, string key, out string value)
        {
            if (!_iniObjs.ContainsKey(cfgName))
                throw new Exception(string.Format("Invalid cfgName:{0}", cfgName));

            IInnerIniMgrBase obj = _iniObjs[cfgName];
            value = "";
            if (obj != null && obj.Enabled())
            {
                return obj.GetStringFromConfig(catlog, key, out value);
            }

            return false;
        }

        public bool SetDoubleToConfig(string cfgName, string catlog, string key, double value)
        {
            if (!_iniObjs.ContainsKey(cfgName))
                throw new Exception(string.Format("Invalid cfgName:{0}", cfgName));

            IInnerIniMgrBase obj = _iniObjs[cfgName];
            if (obj != null && obj.Enabled())
            {
                return obj.SetDoubleToConfig(catlog, key, value);
            }
            return false;
        }
        public bool SetIntToConfig(string cfgName, string catlog, string key, int value)
        {
            if (!_iniObjs.ContainsKey(cfgName))
                throw new Exception(string.Format("Invalid cfgName:{0}", cfgName));

            IInnerIniMgrBase obj = _iniObjs[cfgName];
            if (obj != null && obj.Enabled())
            {
                return obj.SetIntToConfig(catlog, key, value);
            }
            return false;
        }
        public bool SetStringToConfig(string cfgName, string catlog, string key, string value)
        {
            if (!_iniObjs.ContainsKey(cfgName))
                throw new Exception(string.Format("Invalid cfgName:{0}", cfgName));

            IInnerIniMgrBase obj = _iniObjs[cfgName];
            if (obj != null && obj.Enabled())
            {
                return obj.SetStringToConfig(catlog, key, value);
            }
            return false;
        }

        /// <summary>
        /// Unlike the other accessors, an unregistered name returns false instead of throwing.
        /// </summary>
        public bool Enabled(string cfgName)
        {
            if (!_iniObjs.ContainsKey(cfgName))
                return false;

            IInnerIniMgrBase obj = _iniObjs[cfgName];
            return obj.Enabled();
        }


        #endregion

        #endregion

        #endregion

        public void Dispose()
        {
        }
    }
}
