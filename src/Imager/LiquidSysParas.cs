/*
 * Builds the scan plan for an imager. ImagerHelper takes a PegCalSystemInfo through SetSystemInfo,
 * and GenerateScanInfo turns a row and column range into PegInfo entries in a shared queue, one
 * per row and Z slice. Each entry holds its Y start and end lines, X position, Z height and the
 * grid blocks it covers, and PegInfo.Clone gives every queued entry its own block list.
 * ImagerExceptionHelper is a lazily created single instance holding a queue of ImageExceptionInfo
 * records. LiquidReadyBlock carries a volume and aspirate and dispense rates, and converts them to
 * and from "vol:..,aspRate:..,DispRate:.." text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteVik.Imager
{
    public struct PegInfo
    {
        public float startPeg; //对路开始线
        public float endPeg; //结束对路线
        public float startYPos; //开始的Y坐标位置
        public float endYPos; //扫描结束的Y坐标位置
        public float XPos;    //X方向的定位数值（为第一个扫描模块的存储方式）
        public float PegZPos; //Peg的Z定位
        public int PegZSliceIndex;//Peg的Z索引从最底部第一层开始
        public List<ImagerScanBlock> imgPosList;//行列矩阵
        /// <summary>
        /// Copies every field and builds a new imgPosList from item.Clone() of each block, since a
        /// plain struct copy would share one list object between both values; throws
        /// NullReferenceException if imgPosList is null.
        /// </summary>
        public PegInfo Clone()
        {
            PegInfo pg = new PegInfo();
            pg.startPeg = startPeg;
            pg.endPeg = endPeg;
            pg.startYPos = startYPos;
            pg.endYPos = endYPos;
            pg.XPos = XPos;
            pg.PegZPos = PegZPos;
            pg.PegZSliceIndex = PegZSliceIndex;

            //-----新建模块位置信息------
            pg.imgPosList = new List<ImagerScanBlock>();
            foreach (var item in imgPosList)
            {
                pg.imgPosList.Add(item.Clone());
            }
            //-----新建模块位置信息------
            return pg;
        }
    }

    public class ImageExceptionInfo
    {
        public string Id;
        public int Cycle;
        public string ExtendStr;
    }
    public class ImagerExceptionHelper
    {
        private static ImagerExceptionHelper _Instance = null;
        private static volatile object _objLock = new object();
        /// <summary>
        /// Lazily creates the single instance, checking _Instance again inside the lock so two
        /// threads that both saw null create only one.
        /// </summary>
        public static ImagerExceptionHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)//双锁定
                    {
                        if (_Instance == null)
                        {
                            _Instance = new ImagerExceptionHelper();
                        }
                    }
                }
                return _Instance;
            }
        }

        public Queue<ImageExceptionInfo> ExceptionQueue { get => _ExceptionQueue;}

        private Queue<ImageExceptionInfo> _ExceptionQueue = new Queue<ImageExceptionInfo>();
    }

    public class PegCalSystemInfo
    {
        public float CornerX;//设备预设扫描目标
        public float CornerY;
        public float stepFOV;//图像块每次位移单位
        public float defaultZ;//默认Z位置
        public int ZSliceNumber;//Z切片数量
        public float ZStepDis;//Z切片步长
    }


    /// <summary>
    /// 计算机扫描Peg生成控制模块
    /// </summary>
    public class ImagerHelper
    {
        private static ImagerHelper _Instance = null;
        private static volatile object _objLock = new object();
        public static ImagerHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)//双锁定
                    {
                        if (_Instance == null)
                        {
                            _Instance = new ImagerHelper();
                        }
                    }
                }
                return _Instance;
            }
        }

        public Queue<PegInfo> PegQueue { 
            get { 
                return pegQueue; 
            }
        }

        /// <summary>
        /// Must be called before GenerateScanInfo, which reads _Info without a null check.
        /// </summary>
        public void SetSystemInfo(PegCalSystemInfo info)
        {
            _Info = info;
        }
        /// <summary>
        /// 包括X和Y方向偏移超出的量
        /// </summary>
        public void GenerateScanInfo(int startRowIndex, int endRowIndex, int startColIndex, int endColIndex, int yUnit, bool isTwoWay = false)
        {
            //计算Z层定位数据
            float[] zPosArray = new float[_Info.ZSliceNumber];
            // Centers the Z slices on defaultZ: with ZSliceNumber 5, defaultZ 10 and ZStepDis 2,
            // lowest is 10 - 4/2*2 = 6, giving 6, 8, 10, 12, 14; the float division puts an even
            // count half a step off, so 4 slices give 7, 9, 11, 13.
            float lowestZPos = _Info.defaultZ - (_Info.ZSliceNumber - 1) * 1.0f / 2 * _Info.ZStepDis;
            for(int i = 0; i < _Info.ZSliceNumber; i++)
            {
                zPosArray[i] = lowestZPos + i * _Info.ZStepDis;
            }
            //清除数据
            pegQueue.Clear();
            //-------
            float unitStepDis = _Info.stepFOV;
            int curYUnit = yUnit;
            // A yUnit of 0 would collapse every Y line onto CornerY, so it falls back to 1 with a
            // trace message; its sign sets the Y direction of the lines.
            if (curYUnit == 0)
            {
                curYUnit = 1;
                System.Diagnostics.Trace.WriteLine("Y方向单位向量设置错误，应用默认值1");
            }
            // Runs once per row from startRowIndex up to but not including endRowIndex; if
            // endRowIndex is not greater, no rows are made and the queue stays empty after the
            // clear above.
            for (int i = 0; i < endRowIndex - startRowIndex; i++)
            {
                if (isTwoWay)
                    if (i % 2 == 1)
                        curYUnit = 1;
                // The start line is one step before startColIndex, and the end line is safeOffset
                // of a step past endColIndex; for example, CornerY 0, unit 1, stepFOV 0.5 and
                // columns 2 to 6 give startPeg 0.5 and endPeg 3.05.
                float startPeg = _Info.CornerY + curYUnit * (startColIndex -1) * unitStepDis;
                float endPeg = _Info.CornerY + curYUnit * (endColIndex + safeOffset) * unitStepDis;

                //--------Peg生成------
                PegInfo rowPegInfo = new PegInfo();
                if (isTwoWay)
                {

                }
                else
                {
                    rowPegInfo.startPeg = startPeg;
                    rowPegInfo.endPeg = endPeg;
                    // The scan Y range reaches one step beyond each line, so the example gives
                    // startYPos 0.0 and endYPos 3.55.
                    rowPegInfo.startYPos = rowPegInfo.startPeg - unitStepDis * curYUnit;
                    rowPegInfo.endYPos = rowPegInfo.endPeg + unitStepDis * curYUnit;


                    // Each further row moves X down by one stepFOV from CornerX.
                    rowPegInfo.XPos = _Info.CornerX - (startRowIndex + i) * unitStepDis;
                }
                //--------Peg生成------
                //------模块所需位置数据-------
                rowPegInfo.imgPosList = new List<ImagerScanBlock>();
                // Column blocks cover startColIndex up to but not including endColIndex, so
                // columns 2 to 6 give four blocks.
                for (int j = 0; j < endColIndex - startColIndex; j++)
                {
                    rowPegInfo.imgPosList.Add(new ImagerScanBlock
                    {
                        RowIndex = startRowIndex + i,
                        ColIndex = startColIndex + j
                    });
                }
                //------模块所需位置数据-------
                for (int k = 0; k < _Info.ZSliceNumber; k++)
                {
                    //把每个Z切片数据的添加到Peg里面
                    PegInfo zPegInfo = rowPegInfo.Clone();
                    zPegInfo.PegZPos = zPosArray[k];
                    zPegInfo.PegZSliceIndex = k;
                    pegQueue.Enqueue(zPegInfo);
                }
            }
        }

        private Queue<PegInfo> pegQueue = new Queue<PegInfo>();
        private PegCalSystemInfo _Info = null;
        /// <summary>
        /// Fraction of a step added past endColIndex when placing endPeg.
        /// </summary>
        private float safeOffset = 0.1f;
    }


    /// <summary>
    /// 液路注液试剂块
    /// </summary>
    [Serializable]
    public class LiquidReadyBlock
    {
        public Double Volume;
        public Double AspRate;
        public Double DispenseRate;
        public new string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "vol:{0},aspRate:{1},DispRate:{2}", Volume, AspRate, DispenseRate);
        }
        /// <summary>
        /// Unlike LiquidPos.PraseString, this reports failure by tracing the message and returning
        /// false instead of throwing; fields parsed before the failing pair keep their new values,
        /// so "vol:1,aspRate:2,foo:3" sets Volume and AspRate and returns false.
        /// </summary>
        public bool PraseString(string strPos)
        {
            try
            {
                string[] tagArray = { "vol", "aspRate", "DispRate" };
                List<string> paraList = new List<string>(tagArray);
                bool malformed = false;
                string[] strArray = strPos.Split(',');
                if (strArray.Length == 3)
                {
                    foreach (var strPair in strArray)
                    {
                        string[] keyValue = strPair.Split(':');
                        if (keyValue.Length == 2)
                        {
                            if (paraList.Contains(keyValue[0]))
                            {
                                paraList.Remove(keyValue[0]);
                                // Parses with the invariant culture, as ToString writes, so a comma
                                // decimal separator cannot break the split on ','.
                                Double val = Convert.ToDouble(keyValue[1], System.Globalization.CultureInfo.InvariantCulture);
                                if (keyValue[0] == "vol")
                                {
                                    Volume = val;
                                }
                                else if (keyValue[0] == "aspRate")
                                {
                                    AspRate = val;
                                }
                                else if (keyValue[0] == "DispRate")
                                {
                                    DispenseRate = val;
                                }
                            }
                            else
                            {
                                malformed = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    malformed = true;
                }
                if (malformed)
                {
                    throw new Exception("Paras error!");
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
