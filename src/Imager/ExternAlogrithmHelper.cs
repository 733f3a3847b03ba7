/*
 * Wraps the native image-quality library through P/Invoke with the cdecl convention and exposes it
 * as a lazily created singleton whose methods forward straight to the imports. The autofocus strip
 * scoring and DataMgr's slice choice both go through CalCulateImageQuility2.
 */
using System;
using System.Runtime.InteropServices;

namespace BelteVik.Imager
{
    public class ExternAlogrithmHelper
    {
        /// <summary>
        /// Scores a window given by start point and FOV size inside an imgWidth × imgHeight buffer;
        /// the ushort array is marshalled as a pointer to its data.
        /// </summary>
        [DllImport("BrinoDexAlogrithm.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern float LapImageQuality(
            int imgWidth,
            int imgHeight,
            UInt16[] pData,
            int startX,
            int startY,
        int fovWidth,
        int fovHeight);

        /// <summary>
        /// Bound to the native CalImageQuality export; callers in this program pass arrays of
        /// exactly imgWidth × imgHeight samples.
        /// </summary>
        [DllImport("BrinoDexAlogrithm.dll", EntryPoint = "CalImageQuality", CallingConvention = CallingConvention.Cdecl)]
        public static extern float LapImageQuality2(
            int imgWidth,
            int imgHeight,
            ushort[] pData);

        [DllImport("BrinoDexAlogrithm.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Test();

        private static object _LockObj = new object();
        private static ExternAlogrithmHelper _Instance = null;
        /// <summary>
        /// Takes the lock on every access, not only when the instance is first created.
        /// </summary>
        public static ExternAlogrithmHelper Get
        {
            get
            {
                lock (_LockObj)
                {
                    if (_Instance == null)
                    {
                        _Instance = new ExternAlogrithmHelper();
                    }
                    return _Instance;
                }
            }
        }

        public float CalculateImageQuality(
            int imgWidth,
            int imgHeight,
            UInt16[] pData,
            int startX,
            int startY,
            int fovWidth,
            int fovHeight)
        {
            return LapImageQuality(imgWidth, imgHeight, pData, startX, startY, fovWidth, fovHeight);
        }

        public float CalCulateImageQuility2(
            int imgWidth,
            int imgHeight,
            UInt16[] pData)
        {
            return LapImageQuality2(imgWidth, imgHeight, pData);
        }

        public int ImageTest()
        {
            return Test();
        }
    }
}
