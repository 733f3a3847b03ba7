/*
 * Runs a liquid-priming station as a lazily created singleton. It keeps named lists of dispense
 * positions, loaded from and saved to a JSON template file, and drives an axis set, a syringe pump
 * and digital outputs to wash, pre-inject, drain and prime. Positions, volumes, speeds and
 * thresholds come from the device INI configuration on every get, and each setter writes its value
 * back. Callers call Init with the motion and pump interfaces, then Ready, before Start, Wash,
 * PreInj or Waste; each of these requires the shared _PrimeStatus to be Stop and runs its hardware
 * sequence on a thread-pool task. Pause, Continue and Stop only switch _PrimeStatus after the
 * ready check, and a running sequence sees the change through HandlePauseOrStop between steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelteVik.Control.Interface;
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Common;
using BelteVik.Helper.Config;
using LogicAxis = BelteVik.Control.Interface.LogicAxis;

namespace BelteVik.Imager
{
    /// <summary>
    /// One shared instance owns the template dictionary, the hardware handles and the run status.
    /// The constructor is private, so every caller goes through Get, and the template file is read
    /// once when Get first builds the instance.
    /// </summary>
    public class PrimeMgr
    {




        // 用于存储唯一的实例
        private static PrimeMgr _Instance = null;
        /// <summary>
        /// Serialises the first creation, so threads that call Get at the same moment still get a
        /// single instance.
        /// </summary>
        private static volatile object lockObj = new object();
        /// <summary>
        /// The outer null test skips the lock once the instance exists. The inner test stops a
        /// thread that waited on the lock from building a second instance. If the constructor
        /// throws, _Instance stays null and the next Get tries again.
        /// </summary>
        public static PrimeMgr Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (lockObj)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new PrimeMgr();
                        }
                    }
                }
                return _Instance;
            }
        }


        #region TEMPLATE
        /// <summary>
        /// Load and save both combine this name with _DefaultPrimePath, so they always work on the
        /// same file.
        /// </summary>
        private const  string PrimeTemplateFileName = "PrimeTemplate.json";
        /// <summary>
        /// Maps a template name to its ordered position list. Keys come from the JSON file, or are
        /// "S13" and "S6" when the file is missing or empty. Order matters, because Start visits
        /// the positions in list order and No is numbered from it.
        /// </summary>
        public Dictionary<string, List<LiquidPos>> _PrimePoss = new Dictionary<string, List<LiquidPos>>();        
        /// <summary>
        /// Points at one of the lists held in _PrimePoss rather than a copy, so edits made through
        /// the matching binding list are what Start walks.
        /// </summary>
        public List<LiquidPos> _CurPrimePos = null;
        /// <summary>
        /// A BindingList built over an existing IList wraps that list. Adding, replacing and
        /// removing through these two therefore change the lists inside _PrimePoss, which is what
        /// SavePrimeTemplate writes.
        /// </summary>
        public BindingList<LiquidPos> _BindingPrimePosS13 = null;
        public BindingList<LiquidPos> _BindingPrimePosS6 = null;
        // Drive letters exist only on Windows; elsewhere the template folder sits beside the program.
        private string _DefaultPrimePath = Path.DirectorySeparatorChar == '\\' ? @"C:\Data\PrimeTempalte" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrimeTempalte");
        /// <summary>
        /// CurPrimePos, Add/Update/Del/ClearPrimePos and PrimeReadyBlock recognise only these two
        /// names and throw for any other current template name.
        /// </summary>
        private const string _S6ChipTemplateName = "S6";
        private const string _S13ChipTemplateName = "S13";
        /// <summary>
        /// 读取芯片模板
        /// </summary>
        private void LoadPrimeTemplate()
        {
            string strTemplate = Path.Combine(_DefaultPrimePath, PrimeTemplateFileName);
            // When the folder or the file is missing, nothing is read. _PrimePoss keeps the empty
            // dictionary from its initializer, and the constructor then builds the two default
            // templates.
            if (Directory.Exists(_DefaultPrimePath) && File.Exists(strTemplate))
            {
                // Replaces the whole dictionary with the file's content. The constructor treats a
                // null or empty result the same as a missing file.
                _PrimePoss = JsonConfigReader.ReadConfigFromFile<Dictionary<string, List<LiquidPos>>>(strTemplate);
                //给模板批号
                UpdatePrimeTemplateNo();
            }
        }

        /// <summary>
        /// Sets each position's No to its 1-based place in the list. An empty name renumbers every
        /// template, and an unknown name changes nothing. For example, after index 1 is deleted
        /// from a list numbered 1,2,3,4, the three left over become 1,2,3.
        /// </summary>
        private void UpdatePrimeTemplateNo(string templateName = "")
        {
            if ("" == templateName)
            {
                //如果参数为空，更新所有的模板的批号
                foreach (var onePrimePosName in _PrimePoss.Keys)
                {
                    int curTempType_No = 1;
                    for (int i = 0; i < _PrimePoss[onePrimePosName].Count; i++)
                    {
                        _PrimePoss[onePrimePosName][i].No = curTempType_No++;
                    }
                }
            }
            else
            {
                //参数为开头指定，更新指定模板的批号
                int curTempType_No = 1;
                if (_PrimePoss.Keys.Contains(templateName))
                {
                    for (int i = 0; i < _PrimePoss[templateName].Count; i++)
                    {
                        _PrimePoss[templateName][i].No = curTempType_No++;
                    }
                }
            }
        }

        /// <summary>
        /// 查询配置编模板
        /// </summary>
        /// <returns></returns>
        public List<string> EnumPrimeTemplate()
        {
            if (_PrimePoss != null)
            {
                // Keys are returned in the dictionary's enumeration order, so a caller that needs
                // a fixed order should sort them.
                return _PrimePoss.Keys.ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// 切换芯片模板
        /// </summary>
        /// <param name="tempName"></param>
        /// <returns></returns>
        public bool SwitchPrimeTemplate(string tempName)
        {
            // Accepts any key in the dictionary, not only S6 and S13. After switching to another
            // name, CurPrimePos and the edit methods throw until S6 or S13 is selected again. The
            // binding lists are not rebuilt here; they stay in step only while the S6 and S13
            // lists in _PrimePoss are the same objects.
            if (EnumPrimeTemplate().Contains(tempName))
            {
                // The list and the name change together. Start walks _CurPrimePos while
                // PrimeReadyBlock picks its volumes by _CurTemplateName, so the two must describe
                // the same template.
                _CurPrimePos = _PrimePoss[tempName];
                _CurTemplateName = tempName;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 保存配置模板
        /// </summary>
        public void SavePrimeTemplate()
        {
            string strTempFilePath = Path.Combine(_DefaultPrimePath, PrimeTemplateFileName);
            // Creating the folder lets the first save succeed on a machine that has never stored a
            // template.
            if (!Directory.Exists(_DefaultPrimePath))
            {
                Directory.CreateDirectory(_DefaultPrimePath);
            }
            if (Directory.Exists(_DefaultPrimePath))
            {
                // Writes every template, not only the current one, so unsaved edits to any list
                // reach the file too.
                JsonConfigReader.WriteToJsonFile(_PrimePoss, strTempFilePath);
            }
        }
        #endregion

        /// <summary>
        /// Returns the binding view over the current S6 or S13 list, the same list _CurPrimePos
        /// refers to, so a grid bound to it edits the positions Start will use.
        /// </summary>
        public BindingList<LiquidPos> CurPrimePos
        {
            get
            {
                if (_S6ChipTemplateName == _CurTemplateName)
                    return _BindingPrimePosS6;
                else if (_S13ChipTemplateName == _CurTemplateName)
                    return _BindingPrimePosS13;
                else
                {
                    throw new Exception("Invlaid PRIME  template");
                }
            }
        }
        /// <summary>
        /// 新增预灌位置
        /// </summary>
        /// <param name="pos"></param>
        public void AddPrimePos(LiquidPos pos)
        {
            // Appends through the binding list, then renumbers, so with two existing positions the
            // new one gets No 3. Nothing is saved here; the addition reaches the file on the next
            // SavePrimeTemplate, update or delete, since each of those writes the whole
            // dictionary.
            if (_S6ChipTemplateName == _CurTemplateName)
                _BindingPrimePosS6.Add(pos);
            else if (_S13ChipTemplateName == _CurTemplateName)
                _BindingPrimePosS13.Add(pos);
            else
            {
                throw new Exception("Invlaid PRIME  template");
            }
            //更新批号
            UpdatePrimeTemplateNo(_CurTemplateName);
        }
        /// <summary>
        /// 更新预灌位置
        /// </summary>
        /// <param name="index"></param>
        /// <param name="newpos"></param>
        public void UdpatePrimePos(int index, LiquidPos newpos)
        {           
            // The index check runs before the template check, so a negative index returns quietly
            // even when the current template name is not recognised.
            if (index < 0)
                return; 
            //验证目标芯片模板是否存在,存在执行更新
            if (_S6ChipTemplateName == _CurTemplateName)
            {
                //验证集合下标是否存在之，存在再执行更新
                if (_BindingPrimePosS6.Count >= index + 1)
                {
                    // Count >= index + 1 is the same as index < Count. With three positions, index
                    // 2 is replaced and saved, while index 3 is ignored with no save. The new
                    // position keeps the No it was given, because no renumbering happens on
                    // replace.
                    _BindingPrimePosS6[index] = newpos;
                    //及时保存下更新的配置
                    SavePrimeTemplate();
                }
            }
            else if (_S13ChipTemplateName == _CurTemplateName)
            {
                //验证集合下标是否存在之，存在再执行更新
                if (_BindingPrimePosS13.Count >= index + 1)
                {
                    _BindingPrimePosS13[index] = newpos;
                    //及时保存下更新的配置
                    SavePrimeTemplate();
                }
            }
            else
            {
                throw new Exception("Invlaid PRIME  template");
            }
        }

        /// <summary>
        /// 删除预灌位置
        /// </summary>
        /// <param name="index"></param>
        public void DelPrimePos(int index)
        {
            if (index < 0)
                return;
            //验证目标芯片模板是否存在,存在执行删除
            if (_S6ChipTemplateName == _CurTemplateName)
            {
                //验证集合下标是否存在之，存在再执行删除
                if (_BindingPrimePosS6.Count >= index + 1)
                {
                    // Removing shifts later items down one place, so renumbering must come before
                    // the save or the file would keep the old numbers.
                    _BindingPrimePosS6.RemoveAt(index);
                    UpdatePrimeTemplateNo(_CurTemplateName);
                    //及时保存下删除后的配置
                    SavePrimeTemplate();
                }
            }
            else if (_S13ChipTemplateName == _CurTemplateName)
            {
                //验证集合下标是否存在之，存在再执行删除
                if (_BindingPrimePosS13.Count >= index + 1)
                {
                    _BindingPrimePosS13.RemoveAt(index);
                    UpdatePrimeTemplateNo(_CurTemplateName);
                    //及时保存下删除后的配置
                    SavePrimeTemplate();
                }
            }
            else
            {
                throw new Exception("Invlaid PRIME  template");
            }
        }
        /// <summary>
        /// 清除当前芯片模板的预灌位置
        /// </summary>
        public void ClearPrimePos()
        {
            //验证目标芯片模板是否存在,存在执行删除
            if (_S6ChipTemplateName == _CurTemplateName)
                _BindingPrimePosS6.Clear();
            else if (_S13ChipTemplateName == _CurTemplateName)
                _BindingPrimePosS13.Clear();
            else
            {
                // Any other template name ends here. For S6 and S13 the list is emptied in memory
                // only, and the file changes on the next save or on a later update or delete.
                throw new Exception("Invlaid PRIME  template");
            }
        }


        /// <summary>
        /// 是否准备好
        /// </summary>
        private bool _isReady = false;


        #region 洗针液位置
        /// <summary>
        /// 洗针液位置
        /// </summary>
        private LiquidPos _WashLiquidPos = null;
        /// <summary>
        /// Every get reads WASHPOS from the LIQUID section and parses it into a new object.
        /// Changing fields on the returned object does not persist it; assign the object back
        /// through the setter. The backing field only records the last value read or written.
        /// </summary>
        public LiquidPos WashLiquidPos
        {
            get
            {
                string strPos = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "WASHPOS", out strPos);
                LiquidPos curPos = new LiquidPos();
                curPos.PraseString(strPos);
                _WashLiquidPos = curPos;
                return curPos;
            }
            set
            {
                _WashLiquidPos = value;
                // A null value is stored in the field first and then throws at ToString, so the
                // configuration keeps its old text.
                IniMgr.Get.SetStringToConfig(DevHelper.Get.DevCfgName, "LIQUID", "WASHPOS", _WashLiquidPos.ToString());
            }
        }
        #endregion

        #region 泵前液液位置
        /// <summary>
        /// 泵前液液位置
        /// </summary>
        private LiquidPos _PreInjLiquidPos = null;

        /// <summary>
        /// 泵前液位置
        /// </summary>
        public LiquidPos PreInjLiquidPos
        {
            // Same read-parse-on-get, write-on-set pattern, on the PREINJPOS key; PreInj reads it
            // once per run.
            get
            {
                string strPos = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "PREINJPOS", out strPos);
                LiquidPos curPos = new LiquidPos();
                curPos.PraseString(strPos);
                _PreInjLiquidPos = curPos;
                return curPos;
            }
            set
            {
                _PreInjLiquidPos = value;
                IniMgr.Get.SetStringToConfig(DevHelper.Get.DevCfgName, "LIQUID", "PREINJPOS", _PreInjLiquidPos.ToString());
            }
        }
        #endregion

        #region 废液位置
        /// <summary>
        /// 废液位置
        /// </summary>
        private LiquidPos _WasteLiquidPos = null;
        /// <summary>
        /// 废液位置
        /// </summary>
        public LiquidPos WasteLiquidPos
        {
            // Read once by Waste before its task starts; Waste itself does not move the axes.
            get
            {
                string strPos = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "WASTEPOS", out strPos);
                LiquidPos curPos = new LiquidPos();
                curPos.PraseString(strPos);
                _WasteLiquidPos = curPos;
                return curPos;
            }
            set
            {
                _WasteLiquidPos = value;
                IniMgr.Get.SetStringToConfig(DevHelper.Get.DevCfgName, "LIQUID", "WASTEPOS", _WasteLiquidPos.ToString());
            }
        }
        #endregion

        #region 洗针液体积
        /// <summary>
        /// 洗针液体积
        /// </summary>
        private LiquidReadyBlock _WashReadyBlock = null;
        /// <summary>
        /// 洗针液体积
        /// </summary>
        public LiquidReadyBlock WashReadyBlock
        {
            // Supplies the volume, aspiration rate and dispense rate Wash uses; like the
            // positions, it is parsed fresh on each get.
            get
            {
                string strBlock = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "WASHREADYBLOCK", out strBlock);
                LiquidReadyBlock curReadyBlock = new LiquidReadyBlock();
                curReadyBlock.PraseString(strBlock);
                _WashReadyBlock = curReadyBlock;
                return curReadyBlock;
            }
            set
            {
                _WashReadyBlock = value;
                IniMgr.Get.SetStringToConfig(DevHelper.Get.DevCfgName, "LIQUID", "WASHREADYBLOCK", _WashReadyBlock.ToString());
            }
        }
        #endregion

        #region 泵前液体积
        /// <summary>
        /// 泵前液体积
        /// </summary>
        private LiquidReadyBlock _PreInjReadyBlock = null;
        /// <summary>
        /// 泵前液体积
        /// </summary>
        public LiquidReadyBlock PreInjReadyBlock
        {
            // Supplies the volume and rates PreInj uses, from the PREINJREADYBLOCK key.
            get
            {
                string strBlock = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "PREINJREADYBLOCK", out strBlock);
                LiquidReadyBlock curReadyBlock = new LiquidReadyBlock();
                curReadyBlock.PraseString(strBlock);
                _PreInjReadyBlock = curReadyBlock;
                return curReadyBlock;
            }
            set
            {
                _PreInjReadyBlock = value;
                IniMgr.Get.SetStringToConfig(DevHelper.Get.DevCfgName, "LIQUID", "PREINJREADYBLOCK", _PreInjReadyBlock.ToString());
            }
        }

        /// <summary>
        /// 预灌速度
        /// </summary>
        private double _PrimeStageSpeed;
        /// <summary>
        /// 预灌速度
        /// </summary>
        public double PrimeStageSpeed
        {
            // Start uses this one value for both X and Y while priming. It is re-read from the
            // configuration every time it is accessed.
            get
            {
                double speed = 0d;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "PRIMESTAGESPEED", out speed);
                _PrimeStageSpeed = speed;
                return _PrimeStageSpeed;
            }
            set
            {
                IniMgr.Get.SetDoubleToConfig(DevHelper.Get.DevCfgName, "LIQUID", "PRIMESTAGESPEED", value);
                _PrimeStageSpeed = value;
            }
        }
        /// <summary>
        /// XY移动速度
        /// </summary>
        private double _StageSpeedX;
        /// <summary>
        /// Read-only X speed from the STAGE-1 section. Wash and PreInj apply it, together with
        /// StageSpeedY, before their move.
        /// </summary>
        public double StageSpeedX
        {
            get
            {
                double speed = 0d;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "STAGE-1", "VelX_mmPerSec", out speed);
                _StageSpeedX = speed;
                return _StageSpeedX;
            }
        }
        private double _StageSpeedY;
        public double StageSpeedY
        {
            get
            {
                double speed = 0d;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "STAGE-1", "VelY_mmPerSec", out speed);
                _StageSpeedY = speed;
                return _StageSpeedY;
            }
        }

        private double _DefaultPrimeZPos;
        /// <summary>
        /// Start uses this Z for the approach move to the first position, with XY taken from that
        /// position, before the loop lowers to the position's own z.
        /// </summary>
        public double DefaultPrimeZPos
        {
            get
            {
                double curPos = 0d;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "DEFAULTPRIMEZPOS", out curPos);
                _DefaultPrimeZPos = curPos;
                return _DefaultPrimeZPos;
            }
        }
        #endregion

        #region S6预灌
        /// <summary>
        /// S6预灌体积量
        /// </summary>
        private LiquidReadyBlock _ReadyS6 = null;
        /// <summary>
        /// Volume and rates used by Start when the current template is S6.
        /// </summary>
        public LiquidReadyBlock PrimeS6ReadyBlock
        {
            get
            {
                string strBlock = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "PRIMES6READYBLOCK", out strBlock);
                LiquidReadyBlock curReadyBlock = new LiquidReadyBlock();
                curReadyBlock.PraseString(strBlock);
                _ReadyS6 = curReadyBlock;
                return curReadyBlock;
            }
            set
            {
                _ReadyS6 = value;
                IniMgr.Get.SetStringToConfig(DevHelper.Get.DevCfgName, "LIQUID", "PRIMES6READYBLOCK", _ReadyS6.ToString());
            }
        }
        #endregion

        #region S13预灌
        /// <summary> 
        /// S13预灌体积量
        /// </summary>
        private LiquidReadyBlock _ReadyS13 = null;
        public LiquidReadyBlock PrimeS13ReadyBlock
        {
            get
            {
                string strBlock = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "PRIMES13READYBLOCK", out strBlock);
                LiquidReadyBlock curReadyBlock = new LiquidReadyBlock();
                // This is the only key that skips parsing an empty entry, so a missing
                // PRIMES13READYBLOCK yields a default-constructed LiquidReadyBlock.
                if (!string.IsNullOrEmpty(strBlock))
                    curReadyBlock.PraseString(strBlock);
                _ReadyS13 = curReadyBlock;
                return curReadyBlock;
            }
            set
            {
                _ReadyS13 = value;
                IniMgr.Get.SetStringToConfig(DevHelper.Get.DevCfgName, "LIQUID", "PRIMES13READYBLOCK", _ReadyS13.ToString());
            }

        }
        #endregion

        #region 与模板有关的内容
        /// <summary>
        /// Routes to the S6 or S13 block by current template name, and throws for any other name.
        /// Start reads it once before its task, so a change saved during a run affects only the
        /// next run.
        /// </summary>
        public LiquidReadyBlock PrimeReadyBlock
        {
            get
            {
                if (_S6ChipTemplateName == _CurTemplateName)
                    return PrimeS6ReadyBlock;
                else if (_S13ChipTemplateName == _CurTemplateName)
                    return PrimeS13ReadyBlock;
                else
                    throw new Exception("Invalid templateName");
            }
            set
            {
                if (_S6ChipTemplateName == _CurTemplateName)
                    PrimeS6ReadyBlock = value;
                else if (_S13ChipTemplateName == _CurTemplateName)
                    PrimeS13ReadyBlock = value;
                else
                    throw new Exception("Invalid templateName");
            }
        }

        /// <summary>
        /// S6真空度堵针检测阈值
        /// </summary>
        private double _S6VacummBlockageThreshold
        {
            // Read fresh on every use. IsBlockageDetection compares it with the absolute S6 vacuum
            // reading, so the sign of the reading does not matter.
            get
            {
                double threshold = 0d;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S6BlockageDetectThreshOld", out threshold);
                return threshold;
            }
        }
        /// <summary>
        /// S13真空度堵针检测阈值
        /// </summary>
        private double _S13VacummBlockageThreshold
        {
            // S13 counterpart, read fresh on each blockage check.
            get
            {
                double threshold = 0d;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S13BlockageDetectThreshOld", out threshold);
                return threshold;
            }
        }

        /// <summary>
        /// S6真空度吸附芯片阈值
        /// </summary>
        private double _S6VacummAdsorptionThreshOld
        {
            // IsAdsorption compares this with the absolute S6 vacuum reading, for both chip sizes.
            get
            {
                double threshold = 0d;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S6AdsorptionThreshOld", out threshold);
                return threshold;
            }
        }
        /// <summary>
        /// S13真空度吸附芯片阈值
        /// </summary>
        private double _S13AdsorptionThreshOld
        {
            // Used only when the global chip size is S13, and then together with the S6 threshold.
            get
            {
                double threshold = 0d;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S13AdsorptionThreshOld", out threshold);
                return threshold;
            }
        }
        #endregion
        #region 函数名和变量名导致和芯片模板强关联
        /// <summary>
        /// Field initializers run before the constructor body, so this is already "S6" when the
        /// constructor looks up a loaded dictionary. The empty-file path switches it to "S13".
        /// </summary>
        private string _CurTemplateName = _S6ChipTemplateName; //设置默认模板
        #endregion

        #region 初始化
        /// <summary>
        /// 是否初始化
        /// </summary>
       private bool _isInit = false;
        /// <summary>
        /// Z轴
        /// </summary>
        private IAxisMotion _Axis = null;
        /// <summary>
        /// Only _AxisProfile sets velocities and only _Axis moves. Both, like the pump, stay null
        /// until Init supplies them, which is why every job first calls CheckReadyState.
        /// </summary>
        private IAxisMotionProfile _AxisProfile = null;
        /// <summary>
        ///注射机
        /// </summary>
        private ISyringePump _SyringPump = null;
        /// <summary>
        /// 工作状态
        /// </summary>
        private PrimeStatus _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
        /// <summary>
        /// 预灌线程
        /// </summary>
        private Thread _PrimeThread = null;
        /// <summary>
        /// 是否在变量灌循环
        /// </summary>
        private bool _isRunningPrimeThread = false;
        /// <summary>
        /// DIO
        /// </summary>
        private IDIO _DIO =null;
        #endregion

        #region 私有

        /// <summary>
        /// 暂停和停止处理
        /// </summary>
        private void HandlePauseOrStop()
        {
            // Called between hardware steps; it returns normally when the status is Running or
            // Ready. A Pause blocks the job thread until Continue sets Running (return) or Stop
            // arrives (throw). A Stop throws straight away.
            bool throwStop = false;
            if (PrimeStatus.PrimeStatus_Pause == _PrimeStatus)
            {
                while (true)
                {
                    if (PrimeStatus.PrimeStatus_Running == _PrimeStatus)
                    {
                        break;
                    }
                    else if (PrimeStatus.PrimeStatus_Stop == _PrimeStatus)
                    {
                        throwStop = true;
                        break;
                    }
                    // Polls about ten times a second, so Continue or Stop takes effect within
                    // roughly 99 ms. The axes and pump are left as they stand while waiting.
                    Thread.Sleep(99);
                }
            }
            else if (PrimeStatus.PrimeStatus_Stop == _PrimeStatus)
            {
                throwStop = true;
            }
            // The thrown exception is caught by the job's own handler, which sees the status is
            // already Stop and ends the job without passing it on.
            if (throwStop)
                throw new Exception("Stop!");
        }


        /// <summary>
        /// 准备
        /// </summary>
        public void Ready()
        {
            try
            {
                // Init must have run first; otherwise this throws and _isReady stays false.
                if (!_isInit)
                {
                    throw new Exception("not init");
                }
                // Forcing Stop lets a following Start, Wash, PreInj or Waste pass its status
                // check, whatever state an earlier job left behind.
                _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                _isReady = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 监测是否准备好
        /// </summary>
        private void CheckReadyState()
        {
            // Both flags are required. Init alone is not enough, and nothing in this class clears
            // either flag once it is set.
            if (!_isInit || !_isReady)
            {
                throw new Exception("Prime not ready!");
            }
        }
       
        #endregion
        #region 
        /// <summary>
        /// 废液
        /// </summary>
        public async void Waste()
        {
            // Because the method returns void, the caller gets control back at the first await and
            // cannot await the drain. Progress shows only through GetPrimeStatus, which goes
            // Running and then Stop.
            try
            {
                CheckReadyState();
                if (PrimeStatus.PrimeStatus_Stop != _PrimeStatus)
                    throw new Exception("PrimeStatus Error!");
                var curPos = WasteLiquidPos;
                await Task.Run(() =>
                {
                    try
                    {
                        _PrimeStatus = PrimeStatus.PrimeStatus_Running;
                        // Runs the drain pump output for five seconds. There is no pause check, so
                        // a Pause during the wait is overwritten when the job sets Stop
                        // afterwards.
                        DIOMgr.Get.SetPinOutput("TrayDrainPump", true);
                        Thread.Sleep(5000);
                        DIOMgr.Get.SetPinOutput("TrayDrainPump", false);
                        _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                    }
                    catch (Exception ex)
                    {
                        // A Stop ends the job quietly; any other failure reaches the caller.
                        bool stopped = PrimeStatus.PrimeStatus_Stop == _PrimeStatus;
                        _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                        if (!stopped)
                            throw;
                    }
                    finally
                    {

                    }
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 洗针
        /// </summary>
        public async void Wash()
        {
            // Moves to the wash position, draws liquid with the source valve output high,
            // dispenses it, then draws a fixed 50. Pause and Stop are honoured only at the two
            // HandlePauseOrStop checkpoints.
            try
            {
                CheckReadyState();
                if (PrimeStatus.PrimeStatus_Stop != _PrimeStatus)
                    throw new Exception("PrimeStatus Error!");
                // Position and volumes are read once here, on the caller's thread, so
                // configuration edits during the run do not change it.
                var curPos = WashLiquidPos;
                var curPrime = WashReadyBlock;
                await Task.Run(() =>
                {
                    try
                    {
                        _PrimeStatus = PrimeStatus.PrimeStatus_Running;
                        // 设置速度

                        _AxisProfile.SetVelocity(new LogicAxis[] {LogicAxis.X,LogicAxis.Y},
                            new double[] {StageSpeedX,StageSpeedY});
                        // All three axes go to the wash position at once, and the wait blocks
                        // until every one stops. A Pause or Stop issued during the move takes
                        // effect only after the position is reached.
                        _Axis.MoveAxisTo(new LogicAxis[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, new double[] { curPos.x, curPos.y, curPos.z }, 0);
                        _Axis.WaitForMotionEnd(new LogicAxis[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });
                        HandlePauseOrStop();
                        // The pump valve is at position 0 while aspirating and at position 1 for
                        // the dispense and the final draw.
                        _SyringPump.SwitchValve(0);
                        // DIO打开与Source未知
                        DIOMgr.Get.SetPinOutput("SyringSourceValve", true);
                        _SyringPump.Aspirate(curPrime.Volume, curPrime.AspRate);
                        HandlePauseOrStop();
                        _SyringPump.SwitchValve(1);
                        _SyringPump.Dispense(curPrime.DispenseRate);
                        // Draws a fixed 50 at the block's aspiration rate after dispensing, so the
                        // syringe ends each wash holding that amount.
                        _SyringPump.Aspirate(50, curPrime.AspRate);
                        _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                    }
                    catch (Exception ex)
                    {
                        // A Stop ends the job quietly; any other failure reaches the caller.
                        bool stopped = PrimeStatus.PrimeStatus_Stop == _PrimeStatus;
                        _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                        if (!stopped)
                            throw;
                    }
                    finally
                    {

                    }
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Follows the same sequence as Wash, using the PREINJ position and volumes and driving
        /// SyringSourceValve low instead of high before aspirating.
        /// </summary>
        public async void PreInj()
        {
            try
            {
                CheckReadyState();
                if (PrimeStatus.PrimeStatus_Stop != _PrimeStatus)
                    throw new Exception("PrimeStatus Error!");
                var curPos = PreInjLiquidPos;
                var curPrime = PreInjReadyBlock;
                await Task.Run(() =>
                {
                    try
                    {
                        _PrimeStatus = PrimeStatus.PrimeStatus_Running;
                        _AxisProfile.SetVelocity(new LogicAxis[] { LogicAxis.X, LogicAxis.Y },
                            new double[] {StageSpeedX,StageSpeedY});
                        _Axis.MoveAxisTo(new LogicAxis[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, new double[] { curPos.x, curPos.y, curPos.z }, 0);
                        _Axis.WaitForMotionEnd(new LogicAxis[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z });
                        // The same checkpoint as in Wash: motion always completes before a pending
                        // Pause or Stop is honoured.
                        HandlePauseOrStop();
                        _SyringPump.SwitchValve(0);
                        // DIO打开与Source未知
                        DIOMgr.Get.SetPinOutput("SyringSourceValve", false);
                        _SyringPump.Aspirate(curPrime.Volume, curPrime.AspRate);
                        HandlePauseOrStop();
                        _SyringPump.SwitchValve(1);
                        _SyringPump.Dispense(curPrime.DispenseRate);
                        _SyringPump.Aspirate(50, curPrime.AspRate);
                        _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                    }
                    catch (Exception ex)
                    {
                        // A Stop ends the job quietly; any other failure reaches the caller.
                        bool stopped = PrimeStatus.PrimeStatus_Stop == _PrimeStatus;
                        _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                        if (!stopped)
                            throw;
                    }
                    finally
                    {

                    }
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 是否吸附成功
        /// </summary>
        /// <returns></returns>
        public bool IsAdsorption()
        {
            // Selects the rule by the global chip size. S6 needs only the S6 vacuum channel to
            // reach its threshold. S13 needs both channels at their own thresholds. Any other size
            // returns false.
            bool isAdsorption = false;
            if (Instrument.Helper.ChipSizeType.ChipSizeType_S6 == Instrument.GlobalStatusMgr.Get.GlobalChipSizeType)
            {
                // If the analog read fails the branch is skipped and the result stays false.
                // Otherwise, with a threshold of 40, a reading of -55 gives |−55| = 55 ≥ 40 and
                // counts as adsorbed.
                double? s6Reading = 0.0d;
                if (AIOMgr.Get.GetAnalogValue("S6VacuumAnalogInput", out s6Reading))
                {
                    var s6Vacuum = s6Reading.GetValueOrDefault();
                    if (Math.Abs(s6Vacuum) >= _S6VacummAdsorptionThreshOld)
                        isAdsorption = true;
                }
            }
            else if (Instrument.GlobalStatusMgr.Get.GlobalChipSizeType == Instrument.Helper.ChipSizeType.ChipSizeType_S13)
            {
                // A failed read leaves that channel's vacuum at 0, which passes only if its
                // threshold is 0 or below.
                double? s6Reading = 0.0d;
                double? s13Reading = 0.0d;
                double s6Vacuum = 0;
                double s13Vacuum = 0;
                if (AIOMgr.Get.GetAnalogValue("S6VacuumAnalogInput", out s6Reading))
                {
                    s6Vacuum = s6Reading.GetValueOrDefault();

                }
                if (AIOMgr.Get.GetAnalogValue("S13VacuumAnalogInput", out s13Reading))
                {
                    s13Vacuum = s13Reading.GetValueOrDefault();

                }
                if (Math.Abs(s6Vacuum) >= _S6VacummAdsorptionThreshOld && Math.Abs(s13Vacuum) >= _S13AdsorptionThreshOld)
                {
                    isAdsorption = true;
                }
            }
            return isAdsorption;
        }
        /// <summary>
        /// 手动预灌堵针探测
        /// </summary>
        public bool IsBlockageDetection()
        {
            // Not gated by CheckReadyState or the run status, and it blocks the calling thread for
            // about 1.1 s. It opens the S13 valve, then the S6 valve 50 ms later, and waits one
            // second for the vacuum to build before reading.
            DIOMgr.Get.SetPinOutput("S13VacummValve", true);
            Thread.Sleep(50);
            DIOMgr.Get.SetPinOutput("S6VacummValve", true);
            Thread.Sleep(1000);
            // Each channel starts as normal, so a failed analog read never reports a blockage on
            // that channel.
            bool s6Normal = true;
            double? reading = 0.0d;
            if (AIOMgr.Get.GetAnalogValue("S6VacuumAnalogInput", out reading))
            {
                var vacuum = reading.GetValueOrDefault();
                if (Math.Abs(vacuum) >= _S6VacummBlockageThreshold)
                    s6Normal = true;
                else
                    s6Normal = false;
            }
            bool s13Normal = true;
            // The same reading variable is reused. The S13 branch is entered only when its own
            // read succeeds, so the earlier S6 value is never tested against the S13 threshold.
            if (AIOMgr.Get.GetAnalogValue("S13VacuumAnalogInput", out reading))
            {
                var vacuum = reading.GetValueOrDefault();
                if (Math.Abs(vacuum) >= _S13VacummBlockageThreshold)
                    s13Normal = true;
                else
                    s13Normal = false;
            }
            // The valves close in the same staggered order they opened, whatever the readings
            // were.
            DIOMgr.Get.SetPinOutput("S13VacummValve", false);
            Thread.Sleep(50);
            DIOMgr.Get.SetPinOutput("S6VacummValve", false);
            // This returns true only when both channels reach their blockage thresholds. Either
            // channel below threshold reports a blockage.
            return s6Normal && s13Normal;
        }
        #endregion

        /// <summary>
        /// 启动
        /// </summary>
        public async void Start()
        {
            // Primes the current template: approach, aspirate, then dispense on a side task while
            // the stage visits every position in list order, then a final 50 draw.
            try
            {
                CheckReadyState();
                if (PrimeStatus.PrimeStatus_Stop != _PrimeStatus)
                    throw new Exception("PrimeStatus Error!");
                // Ready is set on the caller's thread before the task starts, so a second Start
                // issued at once fails the Stop check. Pause has no effect in this state, because
                // it acts only on Running.
                _PrimeStatus = PrimeStatus.PrimeStatus_Ready;
                var curReadyBlock = PrimeReadyBlock;
                await Task.Run(() =>
                {
                    try
                    {
                        // If Stop arrived before the task got here, the status stays Stop and the
                        // run ends at the first loop checkpoint. With an empty list there is no
                        // checkpoint, so the run continues to the end.
                        if (_PrimeStatus == PrimeStatus.PrimeStatus_Ready)
                        {
                            _PrimeStatus = PrimeStatus.PrimeStatus_Running;
                        }

                        // The approach uses PrimeStageSpeed on both axes and holds Z at
                        // DefaultPrimeZPos. With an empty list the stage does not move, and the
                        // pump still aspirates and dispenses where it stands.
                        if (_CurPrimePos?.Count > 0)
                        {
                            var firstPos = _CurPrimePos[0];
                            // 设置速度
                            _AxisProfile.SetVelocity(new LogicAxis[] { LogicAxis.X, LogicAxis.Y },
                                new double[] { PrimeStageSpeed, PrimeStageSpeed });
                            _Axis.MoveAxisTo(new LogicAxis[] {LogicAxis.X,LogicAxis.Y,LogicAxis.Z},new double[]{firstPos.x,firstPos.y, DefaultPrimeZPos},0);
                            _Axis.WaitForMotionEnd(new LogicAxis[]{LogicAxis.X, LogicAxis.Y, LogicAxis.Z});
                        }
                        _SyringPump.SwitchValve(0);
                        // DIO打开与Source未知
                        DIOMgr.Get.SetPinOutput("SyringSourceValve", false);
                        _SyringPump.Aspirate(curReadyBlock.Volume,curReadyBlock.AspRate);
                        _SyringPump.SwitchValve(1);
                        // The dispense runs on its own task, so the syringe keeps pushing while
                        // the loop moves the stage. Liquid is laid along the path between
                        // positions rather than at each point alone.
                        var task = Task.Run(()=>
                        {
                            _SyringPump.Dispense(curReadyBlock.DispenseRate);
                        });
                        // Gives the dispense task a 9 ms head start before the first move of the
                        // loop.
                        Thread.Sleep(9);
                        // Only the first position moves Z, to that position's z. Later positions
                        // move X and Y only, so with z values 2.0 then 3.5, the stage stays at
                        // 2.0.
                        bool movedZ = false;
                        foreach (var pos in _CurPrimePos)
                        {
                            // Checked before each move, so a Pause holds the stage at the last
                            // position reached. The dispense task is not paused by this.
                            HandlePauseOrStop();
                            if(!movedZ)
                            {
                                _Axis.MoveAxisTo(new LogicAxis[] { LogicAxis.X, LogicAxis.Y,LogicAxis.Z}, new double[] { pos.x, pos.y,pos.z}, 0);
                                _Axis.WaitForMotionEnd(new LogicAxis[] { LogicAxis.X, LogicAxis.Y,LogicAxis.Z});
                                movedZ = true;
                            }
                            else
                            {
                                _Axis.MoveAxisTo(new LogicAxis[] { LogicAxis.X, LogicAxis.Y}, new double[] { pos.x, pos.y}, 0);
                                _Axis.WaitForMotionEnd(new LogicAxis[] { LogicAxis.X, LogicAxis.Y});
                            }
                        }
                        // Waits at most 15 s. Wait(int) returns false on timeout and the code goes
                        // on regardless. An exception from the dispense task surfaces here as an
                        // AggregateException and is handled below.
                        task?.Wait(15000);
                        _SyringPump.Aspirate(50, curReadyBlock.AspRate);
                        _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                    }
                    catch (Exception ex)
                    {
                        // A Stop ends the run quietly; any other failure resets the status to Stop
                        // and reaches the caller.
                        bool stopped = PrimeStatus.PrimeStatus_Stop == _PrimeStatus;
                        _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
                        if (!stopped)
                            throw;
                    }
                });

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 暂停
        /// </summary>
        public void Pause()
        {
            try
            {
                CheckReadyState();
                // Acts only on Running. A Pause while Ready, Stop or already Pause is ignored
                // without error.
                if (PrimeStatus.PrimeStatus_Running == _PrimeStatus)
                {
                    _PrimeStatus = PrimeStatus.PrimeStatus_Pause;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 继续
        /// </summary>
        public void Continue()
        {
            try
            {
                CheckReadyState();
                // Acts only on Pause, so Continue never revives a job that has been stopped.
                if (PrimeStatus.PrimeStatus_Pause == _PrimeStatus)
                {
                    _PrimeStatus = PrimeStatus.PrimeStatus_Running;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            try
            {
                CheckReadyState();
                // Sets Stop from any state. A job ends at its next HandlePauseOrStop, while Waste,
                // which has no checkpoint, finishes its timed drain regardless.
                _PrimeStatus = PrimeStatus.PrimeStatus_Stop;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 当前的预灌状态
        /// </summary>
        /// <returns></returns>
        public PrimeStatus GetPrimeStatus
        {
            get
            {
                // Returns the live status shared by the job task and the control calls, without a
                // lock.
                return _PrimeStatus;
            }
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="axisProfile"></param>
        /// <param name="syringe"></param>
        public void Init(IAxisMotion axis,IAxisMotionProfile axisProfile,ISyringePump syringe)
        {
            // Stores the interfaces as given, with no null check. A later call replaces them.
            // Ready must still be called before any job.
            _Axis = axis;

            _AxisProfile=axisProfile;
            _SyringPump = syringe;
            _isInit = true;
        }
        /// <summary>
        /// Loads the templates from disk, creates defaults when nothing was read, and wraps the S6
        /// and S13 lists in the binding lists the editor methods use.
        /// </summary>
        private PrimeMgr()
        {
            //启动时，去读取硬盘保存的文件

            // 先读取芯片模板
            LoadPrimeTemplate();
            // A loaded file must contain both "S6" and "S13" keys. Otherwise the dictionary
            // indexer throws KeyNotFoundException out of the constructor and so out of Get.
            if (_PrimePoss == null || _PrimePoss.Count == 0)
            {
                //如果配置文件没读到内容，创建一个空模板出来
                _PrimePoss = new Dictionary<string, List<LiquidPos>>();
                _PrimePoss.Add(_S13ChipTemplateName,new List<LiquidPos>());
                _PrimePoss.Add(_S6ChipTemplateName,new List<LiquidPos>());   
                // With a fresh empty dictionary, S13 becomes the current template and _CurPrimePos
                // points at its empty list.
                _CurPrimePos = _PrimePoss[_S13ChipTemplateName];

                _CurTemplateName = _S13ChipTemplateName;
            }
            else
            {
                //预灌功能总是手动启动，暂时没必要恢复
                _CurPrimePos = _PrimePoss[_CurTemplateName];
            }
            // 绑定
            _BindingPrimePosS13 = new BindingList<LiquidPos>(_PrimePoss[_S13ChipTemplateName]);
            // Binding lists are built once. They stay tied to these list objects even after a
            // later LoadPrimeTemplate-style replacement of _PrimePoss.
            _BindingPrimePosS6 = new BindingList<LiquidPos>(_PrimePoss[_S6ChipTemplateName]);
        }
    }

    /// <summary>
    /// Plain public fields with no behaviour or validation. Unset numbers default to 0, the bool to
    /// false and the string to null.
    /// </summary>
    public class ThumbReadyInfo
    {
         public bool isHisResolutionThumb;
         public string taskId;
         public int thumbWidth;
         public int thumbHeight;
         public int srcImgWidth;
         public int srcImgHeight;
         public int thumbrowCnt;
         public int thumbcolCnt;
         public int bitperpixel;
         public int downSampleRate;
         public ImgRoateType rateType;
         public bool isFine;
    }

    /// <summary>
    /// Plain public size and rate fields with no behaviour or validation; every field defaults to 0
    /// until set.
    /// </summary>
    public class DownSampleImageInfo
    {
        public int downWidth;
        public int downHeight;
        public int downRate;

        public int downThumbWidth;
        public int downThumbHeight;
    }

}
