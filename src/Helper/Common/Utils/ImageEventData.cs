using DataModels.Enums;
using System;

namespace BelteVik.Helper.Common.Utils
{
    [Serializable]
    public class ImageEventData : EventArgs, IPreAlloction<ImageEventData>
    {
        /// <summary>
        /// image infomation with statistical properties like pixel depth, dimension of image width and height...
        /// </summary>
        public ImageInfo imageInfo;
        /// <summary>
        /// raw image data
        /// </summary>
        public byte[] data;
        /// <summary>
        /// generally, you can describe the image into four image type likely; Dat, Raw, Map ,Thumb (a.k.a tissue slide map),... indicate the image will be saved at different directory
        /// </summary>
        public ImageTypeName imgType;

        /// <summary>
        /// Sizes the pixel buffer once. CopyTo fills the destination without reallocating it.
        /// </summary>
        public void PreAllocate(int bytes)
        {
            data = new byte[bytes];
        }
        /// <summary>
        /// Copies source data.Length bytes, so dst.data must be at least that long. Ring slots and
        /// the cache are preallocated with the same size for this reason.
        /// </summary>
        public void CopyTo(ImageEventData dst)
        {
            // The metadata is cloned so that the destination does not share an ImageInfo with the
            // source.
            dst.imageInfo = (ImageInfo)imageInfo.Clone();
            dst.imgType = imgType;
            System.Buffer.BlockCopy(data, 0, dst.data, 0, data.Length);
        }
    }
}
