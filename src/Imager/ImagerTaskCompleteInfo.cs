namespace BelteVik.Imager{
    /// <summary>每张芯片 完成拍摄后 返回的图片集位置信息 </summary>
    public class ImagerTaskCompleteInfo {
    }
}
