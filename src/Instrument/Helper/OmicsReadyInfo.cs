/*
 * Settings for one run: a task name, start and end column and row indices, millimetre steps and
 * positions, a millisecond pulse width, an autofocus mode with its Z positions, and slice
 * settings. Only YUnit is set by the constructor, and every other property keeps its type's
 * default until assigned.
 */
namespace BelteVik.Instrument.Helper
{
    public class OmicsReadyInfo
    {
        public int YUnit { get; set; }
        public string TaskName { get; set; }
        public int StartColIndex { get; set; }
        public int EndColIndex { get; set; }
        public int StartRowIndex { get; set; }
        public int EndRowIndex { get; set; }
        public float stepFov_mm { get; set; }//采集步长
        public float PegInterval_mm { get; set; }//挡销间距
        public float PulseWidth_ms { get; set; }//励磁时间
        public float ViewportX_mm { get; set; }//查看位置X
        public float ViewportY_mm { get; set; }//查看位置Y

        public OmicsAFMode AFMode { get; set; }
        public float SafeZPosition_mm { get; set; }
        public float DefaultAFZPosition_mm { get; set; }
        public float NewDefaultAFZPosition_mm { get; set; }

        /// <summary>
        /// 写卡片
        /// </summary>
        public bool HaveChilp { get; set; }

        //建议扫描步长换算设置
        public int SliceNumber { get; set; }

        public float StepDis { get; set; }
        public OmicsReadyInfo(int yUnit)
        {
            this.YUnit = yUnit;
        }
    }
}
