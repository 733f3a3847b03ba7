/*
 * Holds the data types shared by the autofocus code, plus a singleton that keeps the AF camera's
 * sensor size, the centred field of view and a set of autofocus base parameters. AFImagerResult
 * carries one camera frame and can be deep-copied into a preallocated instance. AFInfoMgrHelper
 * recomputes the FOV offsets whenever its FOV height or width is set, and AFImageMgr.Connect reads
 * them to set up the camera.
 */
using System;

namespace BelteVik.Imager
{
    /// <summary>
    /// One AF camera frame: size info plus raw bytes, with its buffer sized in advance through
    /// PreAllocate.
    /// </summary>
    [Serializable]
    public class AFImagerResult : EventArgs, Helper.Common.Utils.IPreAlloction<AFImagerResult>
    {
        public AFImageInfo imageInfo;
        public Byte[] pDat;

        /// <summary>
        /// Sizes the byte buffer; CopyTo needs the destination buffer at least as long as the
        /// source's.
        /// </summary>
        public void PreAllocate(int bytes)
        {            
            pDat = new byte[bytes];
        }

        /// <summary>
        /// Deep copy: clones the info and copies the bytes into dst's existing array; BlockCopy
        /// throws if that array is missing or too short.
        /// </summary>
        public void CopyTo(AFImagerResult dst)
        {
            dst.imageInfo = (AFImageInfo)imageInfo.Clone();
            Buffer.BlockCopy(pDat, 0, dst.pDat, 0, pDat.Length);
        }
    }
    public class AFImageInfo
    {
        public int index;
        public int w;
        public int h;

        /// <summary>
        /// Returns object, so callers cast back as CopyTo does.
        /// </summary>
        public object Clone()
        {
            return new AFImageInfo() { index = index, w = w, h = h };
        }
    }

    public class AFCameraSetting
    {
        public string userId;
        public double exposureTime;
        public int rOffset;
        public int cOffset;
        public int rows;
        public int cols;
        public bool SoftTrigger;
        public bool horzMirror;
        public bool verticalMirror;
        public double gain;
    }

    /// <summary>
    /// 自动对焦算法类型
    /// </summary>
    public enum AFFoundFunc
    {
        VOLLATH4,
        BRENNER,
        DUAL_FILTER_DELTAS,
        ABS_SUM_LAPLACIAN,
        SELECTED_COLOR,
        //af found best z method
        /// <summary>
        /// This is the rule used to pick the best Z from the autofocus sweep.
        /// </summary>
        AFFoundFunc_Max,
        AFFoundFunc_StdDivMean,
        AFFoundFunc_PeekMax
    }

    public class AFBaseInfo
    {
        public AFFoundFunc func;
        public int SubDiv;
        public double P0;
        public double Z0;
        public double DeltaZ;
    }

    public class AFCalInfo
    {
        public int Step;
        public double bestIndex;
        public double Pi;
        public double Zi;
        public double[] calArr;
    }
    public class AFInfoMgrHelper
    {
        /// <summary>
        /// Created eagerly; the lock in Get only guards reading the field that is already set.
        /// </summary>
        private static AFInfoMgrHelper _Instance = new AFInfoMgrHelper();
        private static object _staticObj = new object();
        public static AFInfoMgrHelper Get{ get { lock (_staticObj) { return _Instance; } } }
        private AFBaseInfo _baseAfInfo = new AFBaseInfo();

        /// <summary>
        /// By default the sensor is 2592 × 1944 and the FOV is 128 rows at full width.
        /// </summary>
        private int _CameraW = 2592;
        private int _CameraH = 1944;
        private int _ROffset = 0;
        private int _COffset = 0;
        private int _FovH = 128;
        private int _FovW = 2592;
        private AFInfoMgrHelper()
        {
            UpdateFovInfo();
        }

        public int CameraW
        {
            get { return _CameraW; }
        }

        public int CameraH
        {
            get { return _CameraH; }
        }
        public int ROffset
        {
            get { return _ROffset; }
        }
        public int COffset
        {
            get { return _COffset; }
        }
        public int FovH
        {
            get
            {
                return _FovH;
            }
            set
            {
                _FovH = value;
                UpdateFovInfo();
            }
        }

        public int FovW
        {
            get
            {
                return _FovW;
            }
            set
            {
                _FovW = value;
                UpdateFovInfo();
            }
        }

        /// <summary>
        /// Centres the FOV on the sensor: with the defaults ROffset = (1944 - 128) / 2 = 908 and
        /// COffset = 0. Nothing limits the FOV, so one larger than the sensor gives a negative
        /// offset.
        /// </summary>
        public void UpdateFovInfo()
        {
            _ROffset = (_CameraH - _FovH) / 2;
            _COffset = (_CameraW - _FovW) / 2;
        }

        /// <summary>
        /// Stores the caller's object itself, so later changes made through the caller's reference
        /// show up here too.
        /// </summary>
        public void UpdateAFBaseInfo(ref AFBaseInfo inf)
        {
            _baseAfInfo = inf;
        }
        public void UpdateAFBaseInfo_P0(ref double value)
        {
            _baseAfInfo.P0 = value;
        }
        public void UpdateAFBaseInfo_DeltaZ(ref double value)
        {
            _baseAfInfo.DeltaZ = value;
        }

        public void UpdateAFBaseInfo_Func(ref AFFoundFunc value)
        {
            _baseAfInfo.func = value;
        }

        public void UpdateAFBaseInfo_Z0(ref double value)
        {
            _baseAfInfo.Z0 = value;
        }

        public void UpdateAFBaseInfo_SubDiv(ref int value)
        {
            _baseAfInfo.SubDiv = value;
        }

        /// <summary>
        /// Hands out the stored instance, not a copy; edits by the receiver change the helper's
        /// state.
        /// </summary>
        public void GetAFBaseInfo(out AFBaseInfo inf)
        {            
            inf = _baseAfInfo;
        }
    }
}
