/*
 * Collects the images of a continuous scan into one grid per line, indexed by slice and image
 * position. A background thread picks, for each image position, the slice with the highest native
 * sharpness score and passes the winners to a ThumbMgr. StartOneTask sets the layout and starts
 * the thumbnail task, InsertOneImage fills the grid and queues it when its last cell arrives, and
 * DataProcessorThread drains that queue. CompleteOneTask waits for the queue to empty before
 * finishing the thumbnail task. The class also offers a preview queue, an 8-bit bitmap helper and
 * a forced memory trim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using System.Diagnostics;
using System.Collections.Concurrent;
using OpenCvSharp;
using DataModels;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows;
using BelteVik.Control.Device;

namespace BelteVik.Imager
{
    /// <summary>
    /// Layout of one scan: each line holds SliceNumber × ImageNumberPerLine cells, and only
    /// ContinueScan data is stored.
    /// </summary>
    public class SortReadyInfo
    {
        public ScanTypeEnum scanType;
        public int ImageNumberPerLine;
        public int SliceNumber;
        public int RowNumber;
        public ThumbReadyInfo ThumbReady;
    }

    public class SortImageInfo
    {
        public ImageInfo info;
        public UInt16[] pData;//12Bits
    }

    /// <summary>
    /// Preview entry queued by EnqueuePreview with its grid position.
    /// </summary>
    public class PreImageInfo
    {
        public int rowIndex;
        public int colIndex;
        public Mat img;
    }
    public class DataMgr
    {

        #region 进程内存管理
        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize", ExactSpelling = true, SetLastError = true)]
        private static extern int SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);


        #endregion
        /// <summary>
        /// _SortImageInfosQueue holds finished lines and is shared with the processor thread under
        /// _qLock; _isSorting is true while a dequeued line is being scored.
        /// </summary>
        private SortReadyInfo _rdInfo = null;
        private Queue<List<SortImageInfo[]>> _SortImageInfosQueue = new Queue<List<SortImageInfo[]>>();
        private List<SortImageInfo[]> _curImageList = null;
        private Thread _imgProcessThread = null;

        private object _qLock = new object();
        private volatile bool _isSorting = false;
        private bool _IsRunningThread = true;
        /// <summary>
        /// The processor thread starts as soon as the singleton is created.
        /// </summary>
        private DataMgr()
        {

            StartProcessorThread();
        }

        /// <summary>
        /// Only clears the loop flag; after ClearMemory calls GC.SuppressFinalize(this), this
        /// finalizer no longer runs.
        /// </summary>
        ~DataMgr()
        {
            _IsRunningThread = false;
        }

        #region 处理线程
        /// <summary>
        /// 启动处理线程
        /// </summary>
        private void StartProcessorThread()
        {
            if (_imgProcessThread == null)
            {
                _IsRunningThread = true;
                _imgProcessThread = new Thread(DataProcessorThread);
                _imgProcessThread.Start();
                _imgProcessThread.IsBackground = true;
            }
        }

        /// <summary>
        /// 生成8bit图片
        /// </summary>
        /// <param name="rawValues"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static System.Drawing.Bitmap ToGrayBitmap(byte[] rawValues, int width, int height)
        {
            // Create new bitmap which will hold the processed data
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

            // Lock bitmap data
            System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(
                new System.Drawing.Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);

            // Bitmap rows are Stride bytes long, padded to a multiple of four, so each source row
            // is copied and the padding skipped: width 10 gives stride 12 and padding 2. rawValues
            // must hold at least width × height bytes.
            int stride = bmpData.Stride;
            int padding = stride - width;
            IntPtr scan0 = bmpData.Scan0;
            int byteCount = stride * height;


            int nIndex = 0;
            int rawIndex = 0;
            byte[] values = new byte[byteCount];
            for (int row = 0; row < height; row++)
            {
                //扫描全部行数
                for (int col = 0; col < width; col++)
                {
                    //扫描行的全部列
                    values[nIndex++] = rawValues[rawIndex++];
                }
                nIndex += padding;
            }

            // Copy data from byte array to bitmap
            System.Runtime.InteropServices.Marshal.Copy(values, 0, scan0, byteCount);
            bmp.UnlockBits(bmpData);

            // Update palette
            System.Drawing.Imaging.ColorPalette palette;
            // ColorPalette has no public constructor, so one is taken from a temporary 8bpp bitmap
            // and filled with a grey ramp. It must be assigned back because Palette returns a
            // copy.
            using (System.Drawing.Bitmap tmpImage = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
            {
                palette = tmpImage.Palette;
            }
            for (int i = 0; i < 256; i++)
            {
                palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
            }

            // Set custom palette
            bmp.Palette = palette;

            return bmp;
        }

        /// <summary>
        /// 图像评分
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <param name="pDat"></param>
        /// <returns></returns>
        private float CalScore(int w, int h, ushort[] pDat)
        {
            float val = 0;
            try
            {
                // Records the time of each native scoring call in _TestTime; on an exception the
                // score stays 0.
                var t0 = DateTime.UtcNow;
                val = ExternAlogrithmHelper.Get.CalCulateImageQuility2(w, h, pDat);
                var span = (DateTime.UtcNow - t0).TotalMilliseconds;
                _TestTime.Add(span);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
            return val;
        }

        /// <summary>
        /// Ring 处理线程-- 图像优选
        /// </summary>
        private void DataProcessorThread()
        {
            // Each pass takes one finished line under _qLock, scores every cell and, for each
            // image position, forwards the image from the best-scoring slice. The finally clears
            // _isSorting after every pass, including passes that found the queue empty.
            while (_IsRunningThread)
            {
                try
                {
                    List<SortImageInfo[]> curLine = null;
                    lock (_qLock)
                    {
                        if (_SortImageInfosQueue.Count == 0)
                        {
                            // A continue inside the try still runs the finally, and the loop
                            // checks the queue again with no pause.
                            continue;
                        }
                        curLine = _SortImageInfosQueue.Dequeue();
                        _isSorting = true;
                    }
                    if ((curLine == null) || (curLine.Count < 1))
                        continue;
                    //计算所有图像分数
                    var scoreList = new List<float[]>();
                    foreach (var item in curLine)
                    {
                        float[] scores = new float[item.Length];
                        for (int i = 0; i < item.Length; i++)
                        {
                            float s = CalScore(item[i].info.Width, item[i].info.Height, item[i].pData);
                            scores[i] = s;
                        }
                        scoreList.Add(scores);
                    }

                    //喂入最大分数对应切片索引
                    int[] bestSlice = new int[scoreList[0].Length];
                    var sliceCount = scoreList.Count;
                    var imageCount = scoreList[0].Length;
                    // Picks, for each image position, the first slice with the highest score:
                    // slice 0 with [3, 5] and slice 1 with [4, 2] give bestSlice [1, 0].
                    for (int k = 0; k < imageCount; k++)
                    {
                        int index = 0;
                        for (int i = 0; i < sliceCount; i++)
                        {
                            if (scoreList[i][k] > scoreList[index][k])
                            {
                                index = i;
                            }
                        }
                        bestSlice[k] = index;
                    }

                    //拷贝数据进入处理假面
                    for (int k = 0; k < imageCount; k++)
                    {
                        var maxIndex = bestSlice[k];
                        var bestSliceImages = curLine[maxIndex];
                        SortImageInfo res = bestSliceImages[k];
                        // The chosen SortImageInfo object itself is passed to the thumbnail
                        // manager.
                        ThMgr.AddImage(res);
                    }
                }
                catch (Exception e)
                {

                }
                finally
                {
                    _isSorting = false;
                }
            }
        }

        #endregion



        #region 线程数据处理

        /// <summary>
        /// 启动一行数据的处理
        /// </summary>
        public void StartOneTask(SortReadyInfo inf, ThumbReadyInfo thumbInfo)
        {
            // Frees memory, stores the scan layout and thumbnail info, and starts the thumbnail
            // task; it must come before InsertOneImage, which reads _rdInfo.
            ClearMemory();
            _rdInfo = inf;
            _thumbRdInfo = thumbInfo;
            ThMgr.StartTask(thumbInfo);
        }

        /// <summary>
        /// Allocates a new grid of SliceNumber arrays with ImageNumberPerLine empty cells each; the
        /// previous grid stays referenced by the queue.
        /// </summary>
        private void StartOneLine()
        {
            try
            {
                _curImageList = new List<SortImageInfo[]>();
                for (int i = 0; i < _rdInfo.SliceNumber; i++)
                {
                    SortImageInfo[] arr = new SortImageInfo[_rdInfo.ImageNumberPerLine];
                    for (int k = 0; k < _rdInfo.ImageNumberPerLine; k++)
                    {
                        arr[k] = new SortImageInfo();
                    }
                    _curImageList.Add(arr);
                }

            }
            catch (Exception)
            {
            }
        }

        //如果是队列的方式话，中间会丢失部分数据，因此降低清晰处理，采用了指针直接定位的方法.
        public void InsertOneImage(int sliceIndex, int imageIndex, ImageInfo inf, byte[] data)
        {
            // Only ContinueScan images are kept. Cell (0, 0) starts a new grid and the last
            // slice's last image queues it, so a line must begin with (0, 0) and end with that
            // last cell. Indexes out of range, or a call before StartOneTask, throw and are
            // swallowed.
            try
            {
                if (ScanTypeEnum.ContinueScan == _rdInfo.scanType)
                {
                    // Reads the bytes as 16-bit samples, two bytes per pixel; data longer than 2 ×
                    // Width × Height bytes makes BlockCopy throw.
                    UInt16[] lineBit12 = new ushort[inf.Width * inf.Height];
                    Buffer.BlockCopy(data, 0, lineBit12, 0, data.Length);

                    //创建一条新的DATA存储器队列
                    if ((sliceIndex == 0) && (imageIndex == 0))
                        StartOneLine();

                    _curImageList[sliceIndex][imageIndex].pData = lineBit12;
                    _curImageList[sliceIndex][imageIndex].info = inf;
                    if ((sliceIndex == _rdInfo.SliceNumber - 1) && (imageIndex == _rdInfo.ImageNumberPerLine - 1))
                        CompleteOneLine();
                }
            }
            catch (Exception e)
            {
            }
        }

        private ConcurrentQueue<PreImageInfo> preImageInfosQueue = new ConcurrentQueue<PreImageInfo>();
        public ConcurrentQueue<PreImageInfo> PreImageInfoQueue { get { return preImageInfosQueue; } }
        /// <summary>
        /// Queues the given Mat object itself for readers of PreImageInfoQueue.
        /// </summary>
        public void EnqueuePreview(ImageInfo inf, Mat img)
        {
            var data = new PreImageInfo();
            data.rowIndex = inf.rowIndex;
            data.colIndex = inf.colIndex;
            data.img = img;
            PreImageInfoQueue.Enqueue(data);
        }

        /// <summary>
        /// 完成一行
        /// </summary>
        private void CompleteOneLine()
        {
            try
            {
                // Hands the grid to the processor thread; _curImageList still points at it until
                // the next (0, 0) cell arrives.
                lock (_qLock)
                {
                    _SortImageInfosQueue.Enqueue(_curImageList);
                }
                GC.Collect();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Forces a collection and turns off this object's finalizer. On Windows NT it also calls
        /// SetProcessWorkingSetSize with -1, -1, which asks the OS to trim the process working set.
        /// </summary>
        public void ClearMemory()
        {
            //回收内存
            GC.Collect();
            GC.SuppressFinalize(this);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            }
        }
        /// <summary>
        /// 完成1个扫描
        /// </summary>
        public void CompleteOneTask()
        {
            // The last rows may still be scored on the processor thread: the thumbnail waits for them.
            while (_isSorting || _SortImageInfosQueue.Count > 0)
                Thread.Sleep(5);
            // Only ContinueScan tasks finish the thumbnail task, passing ThumbInfo and not the
            // ThumbReadyInfo given to StartOneTask.
            if (ScanTypeEnum.ContinueScan == _rdInfo.scanType)
            {
                ThMgr.ComplteTask(_thumbInfo);
            }
            ClearMemory();
        }


        #endregion


        #region 线程测试
        private List<double> _TestTime = new List<double>();
        #endregion

        #region 外部接口
        /// <summary>
        /// Creates the singleton lazily with double-checked locking on _objLock.
        /// </summary>
        public static DataMgr Get
        {
            get
            {

                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new DataMgr();
                        }
                    }
                }
                return _Instance;
            }
        }
        private static DataMgr _Instance = null;
        private static volatile object _objLock = new object();


        //缩略图处理
        public ThumbMgr ThMgr = new ThumbMgr("ThumbProcessor2");
        private ThumbReadyInfo _thumbRdInfo = null;

        private int newSlice = -1;

        private object _qpLock = new object();
        private ImageInfo _thumbInfo = new ImageInfo();
        /// <summary>
        /// Image info passed to ThMgr.ComplteTask when a scan completes.
        /// </summary>
        public ImageInfo ThumbInfo
        {
            get { return _thumbInfo; }
            set { _thumbInfo = value; }
        }
        #endregion
    }


}
