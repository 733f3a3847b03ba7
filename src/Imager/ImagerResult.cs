/*
 * Carries one imager output: type, flag, index and score, raw 16-bit pixels with their size, grid
 * row and column, and an Id.
 */
using System;

namespace BelteVik.Imager
{
    public struct ImagerResult
    {
        public BelteVik.Helper.Common.Utils.ImageType Type;
        public int Flag;
        public int index;
        public float result;

        public ushort[] pData;

        public int width;
        public int height;

        public int rowIndex;
        public int colIndex;
        public string Id;
    }

}
