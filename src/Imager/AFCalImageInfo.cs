/*
 * Plain data holder that ties image info and raw bytes to a count and to float scores.
 */
using DataModels;
using BelteVik.Helper.Common.Utils;

namespace BelteVik.Imager
{
    public class AFCalImageInfo
    {
        public int divCnt;
        public ImageInfo inf;
        public byte[] pDat;
        public float[] score;
    }
}
