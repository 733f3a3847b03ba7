using System.IO;

namespace BelteVik.Helper.Common.Utils
{
    /// <summary>
    /// Saves one image as a 16-bit TIFF at the path CatalogsMgr builds for it, the pixels scaled
    /// up from bitDepth bits to 16 the way Tif writes them. ExFine names a
    /// sub-folder of the image folder, ExName goes before the extension (".thumb" gives
    /// "..._time.thumb.tif").
    /// </summary>
    public static class SliceImage
    {
        public static string SaveAsTif(ImageInfo info, ushort[] data, int bitDepth)
        {
            string ext = string.IsNullOrEmpty(info.ExName) ? "tif" : info.ExName.TrimStart('.') + ".tif";
            string path = CatalogsMgr.GetSavePath(info, ext);
            if (!string.IsNullOrEmpty(info.ExFine))
                path = Path.Combine(Path.GetDirectoryName(path), info.ExFine, Path.GetFileName(path));

            TifFile tif = new TifFile();
            tif.SetBitDepth(bitDepth);
            tif.SaveFile(ref data, info.Height, info.Width, path);
            return path;
        }
    }
}
