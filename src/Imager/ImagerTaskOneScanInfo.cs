/*
 * Holds one scan's description for StartOneScan; the count of ImagerScanBlockList sets how many
 * countdown entries the imager's check thread must consume.
 */
namespace BelteVik.Imager{
    using System.Collections.Generic;

    /// <summary>一次扫描的信息 </summary>
    public class ImagerTaskOneScanInfo
    {
        /// <summary>同一张芯片影像存储的子图片张数</summary>
        public string ChipNum;

        /// <summary>芯片编号索引 </summary>
        public int index;
        /// <summary>扫描类型</summary>
        public DataModels.ScanTypeEnum ScanType;
        
        /// <summary>切片编号索引 </summary>
        public int sliceIndex;
        public string savePath;
               /// <summary>定位点数据</summary>
        public List<ImagerScanBlock> ImagerScanBlockList = new List<ImagerScanBlock>();
    }
}
