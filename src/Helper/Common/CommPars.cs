/*
 * Two static helpers, one for facts about the running process and one for data file paths.
 * AssemblyUtils caches the exe name and product name under one lock, builds an instance id, reads
 * a build time from a file header and resolves types by assembly name. CatalogsMgr builds image
 * file names from an ImageInfo's chip, row and column plus the local time. It builds folder paths
 * under a save root taken from the DEVDATAROOTPATH key in the SYSTEM section of the device config,
 * read through IniMgr and cached once it is non-empty. That config must be registered with IniMgr
 * before the first path is built.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using BelteVik.Control.Helper;
using BelteVik.Helper.Config;

namespace BelteVik.Helper.Common
{
    public  static class AssemblyUtils
    {


        /// <summary>
        /// Reads the first 2048 bytes and treats the int at offset 0x3c as an offset into the file.
        /// The int 8 bytes past that offset is taken as seconds since 1970. Only the whole-hour
        /// part of the local UTC offset is then added, so a +5:30 zone adds 5 hours. If the offset
        /// at 0x3c is above 2036, the read runs past the buffer and BitConverter throws.
        /// </summary>
        public static DateTime RetrieveLinkerTimestamp(string filePath)
        {
            byte[] b = new byte[2048];
            Stream s = null;

            try
            {
                s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                // A single Read may return fewer bytes than asked; the positions it does not fill
                // stay zero.
                s.Read(b, 0, 2048);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }

            int i = BitConverter.ToInt32(b, 0x3c);
            int secondsSince1970 = BitConverter.ToInt32(b, i + 8);

            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds(secondsSince1970);
            dt = dt.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(dt).Hours);

            return dt;
        }
        #region privates

        /// <summary>
        /// Guards the lazy fills of the exe and product names, and the splitting in
        /// IsAppInstanceSame.
        /// </summary>
        static object LockObj = new object();

        static string _EXEName = null;
        static string _ProductName = null;
        static string _UniqueAppInstanceId = null;

        /// <summary>
        /// Joins the four fields of UniqueAppInstanceId, and IsAppInstanceSame splits on it again;
        /// a field that contains '|' would shift the split.
        /// </summary>
        static char _UniqueInstanceSeparator = '|';

        #endregion

        #region General Properties

        /// <summary>
        /// Takes the entry assembly's manifest module name without its last four characters, so
        /// Tool.exe gives Tool. Falls back to the calling assembly when there is no entry assembly,
        /// and is computed only once.
        /// </summary>
        public static string AppExeName
        {
            get
            {
                lock (LockObj)
                {
                    if (_EXEName == null)
                    {
                        Assembly a = Assembly.GetEntryAssembly();
                        if (a == null)
                        {
                            a = Assembly.GetCallingAssembly();
                        }

                        string exeName = a.ManifestModule.Name;
                        _EXEName = exeName.Substring(0, exeName.Length - 4);
                    }

                    return _EXEName;
                }
            }
        }

        /// <summary>
        /// Reads the product name from the file version resource of the entry assembly, or of the
        /// calling assembly if there is none, and caches it after the first read.
        /// </summary>
        public static string ProductName
        {
            get
            {
                lock (LockObj)
                {
                    if (_ProductName == null)
                    {
                        Assembly a = Assembly.GetEntryAssembly();
                        if (a == null)
                        {
                            a = Assembly.GetCallingAssembly();
                        }

                        FileVersionInfo appInfo = FileVersionInfo.GetVersionInfo(a.Location);

                        _ProductName = appInfo.ProductName;
                    }

                    return _ProductName;
                }
            }
        }

        /// <summary>
        /// Built once per process as machine|exe|pid|GUID, for example PC1|Tool|4312 followed by a
        /// GUID; because the string is cached, the random GUID stays the same for the life of the
        /// process.
        /// </summary>
        public static string UniqueAppInstanceId
        {
            get
            {
                if (_UniqueAppInstanceId == null)
                {
                    _UniqueAppInstanceId = string.Format("{1}{0}{2}{0}{3}{0}{4}",
                           _UniqueInstanceSeparator,
                           Environment.MachineName,
                           AppExeName,
                           Process.GetCurrentProcess().Id,
                           Guid.NewGuid().ToString());
                }

                return _UniqueAppInstanceId;
            }
        }

        /// <summary>
        /// Splits both ids on the separator and compares only the machine name, exe name and
        /// process id, so two ids that differ only in the GUID count as the same instance.
        /// </summary>
        static public bool IsAppInstanceSame(string uai1, string uai2)
        {
            lock (LockObj)
            {
                string[] v1 = uai1.Split(_UniqueInstanceSeparator);
                string[] v2 = uai2.Split(_UniqueInstanceSeparator);

                if (v1.Length != 4 && v2.Length != 4)
                {
                    throw new Exception("Invalid UniqueAppInstanceId strings passed in.");
                }

                return (
                        v1[0].Equals(v2[0]) &&
                        v1[1].Equals(v2[1]) &&
                        v1[2].Equals(v2[2]));
            }
        }

        /// <summary>
        /// Reads the entry assembly's file version on every call and returns null when there is no
        /// entry assembly.
        /// </summary>
        public static string ApplicationVersion
        {
            get
            {
                Assembly assembly = Assembly.GetEntryAssembly();

                if (assembly != null)
                {
                    string assemblyPath = assembly.Location;

                    FileVersionInfo appInfo = FileVersionInfo.GetVersionInfo(assemblyPath);

                    return appInfo.FileVersion;
                }
                else
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// With no assemblyName, defers to Type.GetType. Otherwise the first loaded assembly whose
        /// simple name matches decides the result, even if it lacks the type; the simple name is
        /// the text before the first comma of FullName, trimmed. Only when no such assembly is
        /// loaded is the assembly loaded reflection-only, and types from it can be inspected but
        /// not instantiated.
        /// </summary>
        public static Type ReflectionType(string typeFullName, string assemblyName = null)
        {
            if (assemblyName == null)
            {
                return Type.GetType(typeFullName);
            }
            else
            {
                Assembly[] asmbs = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var asm in asmbs)
                {
                    string[] vns = asm.FullName.Split(',');
                    if (vns[0].Trim() == assemblyName.Trim())
                    {
                        return asm.GetType(typeFullName);
                    }
                }

                Assembly a = Assembly.ReflectionOnlyLoad(assemblyName);
                if (a != null)
                {
                    return a.GetType(typeFullName);
                }
                else
                {
                    return null;
                }
            }
        }
    }
    
    public class CatalogsMgr
    {

        private static string _simulate_data_path;

        private static string SaveDataRootCache;

        public const string FOVImagesFoder = "Images";

        /// <summary>
        /// Reads the root from config on first use. An empty result is not cached, so each access
        /// repeats the read until a non-empty path comes back.
        /// </summary>
        public static string SAVE_DATA_ROOT
        {
            get
            {
                if (String.IsNullOrEmpty(SaveDataRootCache))
                {
                    SaveDataRootCache = GetSaveImagePath();
                }
                return SaveDataRootCache;
            }
        }

        public static string SIMULATE_DATA_ROOT
        {
            get
            {
                if (String.IsNullOrEmpty(_simulate_data_path))
                {
                    _simulate_data_path = @"D:\Data\Simulate";
                }
                return _simulate_data_path;

            }
        }

        #region extend
        /// <summary>
        /// SingleSnap gives rootDir\Scan\year\month\day\fileName, with month and day not
        /// zero-padded; ContinueScan gives the scan folder (GetScanSavePath), ExFine, fileName.
        /// Types not handled here return "".
        /// </summary>
        static private string GetPath(string rootDir, string fileName, BelteVik.Helper.Common.Utils.ImageInfo info)
        {
            switch (info.Type)
            {
                case BelteVik.Helper.Common.Utils.ImageType.ContinueScan:
                    {
                        // rootDir is not used in this case; the folder always starts at
                        // SAVE_DATA_ROOT.
                        string dirPath = GetScanSavePath(info.Year, info.Month, info.Day, info.Id, info.CycleNum);
                        // ExFine is put directly in front of fileName, with no separator between
                        // them.
                        string finalPath = Str.SafeFmt(@"{0}\{1}{2}", dirPath, info.ExFine, fileName);
                        return finalPath;
                    }
                case BelteVik.Helper.Common.Utils.ImageType.SingelSnap:
                    {
                        return Str.SafeFmt(@"{0}\{1}\{2}\{3}\{4}\{5}", rootDir, "Scan",
                            info.Year, info.Month, info.Day, fileName);
                    }
            }

            return "";
        }

        #endregion

        #region not relay to time

        /// <summary>
        /// ChipNum C1, row 3 and column 12 give C1_0003_0012_ followed by the 14-digit local time
        /// and .tif. Two calls in the same second produce the same name.
        /// </summary>
        public static string BuildFileName(BelteVik.Helper.Common.Utils.ImageInfo info, string ext = "tif")
        {
            string timestamp = DateTime.UtcNow.ToLocalTime().ToString(@"yyyyMMddHHmmss");
            return Str.SafeFmt("{0}_{1}.{2}", BuildFileNameWithoutTime(info), timestamp, ext);
        }


        /// <summary>
        /// D4 pads to at least four digits; 12345 stays five digits wide.
        /// </summary>
        public static string BuildFileNameWithoutTime(BelteVik.Helper.Common.Utils.ImageInfo info)
        {
            return Str.SafeFmt("{0}_{1}_{2}", info.ChipNum, info.rrowIndex.ToString("D4"), info.rcolIndex.ToString("D4"));
        }

        #endregion
        #region JPG SAVE PATH


        /// <summary>
        /// Uses the same stem as BuildFileName, but a dot instead of an underscore separates it
        /// from the timestamp.
        /// </summary>
        public static string BuildJPGFileName(BelteVik.Helper.Common.Utils.ImageInfo info)
        {
            return Str.SafeFmt("{0}.{1}.jpg", BuildFileNameWithoutTime(info), DateTime.UtcNow.ToLocalTime().ToString(@"yyyyMMddHHmmss"));
        }

        public static string GetJPGSavePath(BelteVik.Helper.Common.Utils.ImageInfo info)
        {
            string filename = BuildJPGFileName(info);
            string root = SAVE_DATA_ROOT;
            return GetPath(root, filename, info);
        }

        #endregion


        #region  TIF SAVE PATH


        /// <summary>
        /// Returns "" when the config is disabled or lacks the key. IniMgr throws if DEV_CFG_NAME
        /// was never registered with CreateConfig.
        /// </summary>
        public static string GetSaveImagePath()
        {

            string RootPath = "";

            IniMgr.Get.GetStringFromConfig(DEV_CFG_NAME, "SYSTEM", "DEVDATAROOTPATH", out RootPath);

            return RootPath;
        }

        /// <summary>
        /// Evaluated once, when CatalogsMgr is first initialised, from DevHelper's system config
        /// name.
        /// </summary>
        private static string DEV_CFG_NAME = BelteVik.Control.Helper.Common.DevHelper.Get.SysCfgName;


        /// <summary>
        /// Layout is SAVE_DATA_ROOT\Scan\year\month\day\Id\CycleNum\ChipNum\Images\file name.
        /// </summary>
        public static string GetSavePath(BelteVik.Helper.Common.Utils.ImageInfo info, string ext = "tif")
        {
            string filename = BuildFileName(info, ext);
            string dir = GetScanSavePath(info.Year, info.Month, info.Day, info.Id, info.CycleNum);
            return System.IO.Path.Combine(dir, info.ChipNum, FOVImagesFoder, filename);
        }

        /// <summary>
        /// Same layout, but under the given root instead of SAVE_DATA_ROOT; the relative part comes
        /// from the private overload below.
        /// </summary>
        public static string GetSavePath(string root, BelteVik.Helper.Common.Utils.ImageInfo info, string ext = "tif")
        {
            string filename = BuildFileName(info, ext);
            string dir = GetSavePath(info.Year, info.Month, info.Day, info.Id, info.CycleNum.ToString());
            return System.IO.Path.Combine(root, dir, info.ChipNum, FOVImagesFoder, filename);
        }

        private static string GetSavePath(int year, int month, int day, string taskID, string cycleNum)
        {
            return Str.SafeFmt("{0}\\{1}\\{2}\\{3}\\{4}\\{5}", "Scan", year, month, day, taskID, cycleNum);
        }

        /// <summary>
        /// Month and day are not zero-padded, so month 5 and day 3 give ...\5\3\... in the path.
        /// </summary>
        public static string GetScanSavePath(int year, int month, int day, string taskID, int cycleNum)
        {
            return Str.SafeFmt(@"{0}\{1}\{2}\{3}\{4}\{5}\{6}", SAVE_DATA_ROOT, "Scan", year, month, day, taskID, cycleNum);
        }


        #endregion

        #region simulate images
        /// <summary>
        /// With an empty file name, SingelSnap gives the day folder with a trailing backslash, and
        /// ContinueScan gives the scan folder followed by ExFine.
        /// </summary>
        public static string GetSimulatedDataPath(BelteVik.Helper.Common.Utils.ImageInfo info)
        {
            string filename = string.Empty;
            return GetPath(SIMULATE_DATA_ROOT, filename, info);
        }
        #endregion
    }


}
