namespace BelteVik.Imager
{
    /// <summary>
    /// One image block of a scan row, at its row and column of the scan grid.
    /// </summary>
    public class ImagerScanBlock
    {
        public int RowIndex { get; set; }
        public int ColIndex { get; set; }

        public ImagerScanBlock Clone()
        {
            return new ImagerScanBlock { RowIndex = RowIndex, ColIndex = ColIndex };
        }
    }

    /// <summary>每次扫描完成后 返回的信息 </summary>
    public class ImagerOneScanCompleteInfo
    {
    }
}
