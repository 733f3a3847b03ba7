/*
 * Collects a grid of 16-bit image tiles for one task, writes individual tiles as TIFFs on a
 * background thread and, on completion, stitches the tiles into one mosaic TIFF, either full size
 * or downsampled. StartTask must run first: it sets the task geometry in _rdInfo, clears earlier
 * tiles and starts the worker thread. AddImage is then called once per tile and ComplteTask once
 * at the end. AddImage and the worker share a queue guarded by _lockSortImage. AddImage fills the
 * tile lists that ComplteTask stitches and then resets.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using NLog;
using Newtonsoft.Json;
using BelteVik.Control.Helper.Data;

namespace BelteVik.Imager
{
    public class ThumbMgr
    {
        /// <summary>
        /// Emptied by every StartTask call; no other member here reads it.
        /// </summary>
        public ImageInfoQueue ImageQues = new ImageInfoQueue();
        public ThumbMgr(string name = "Default")
        {
        }

       //ProcessImage
        ushort[] _imgDataUshort = null;//投影产生的缩略图数据
        Thread _imgProcessThread = null;
        /// <summary>
        /// Task geometry from StartTask; every other method reads it, so calling AddImage,
        /// ComplteTask, the generators or the two-argument SaveToDiskU16 before StartTask ends in a
        /// null reference.
        /// </summary>
        ThumbReadyInfo _rdInfo = null;
        bool _isprocessimage = true;
        bool _isstartProcessThread = false;
        /// <summary>
        /// One entry per tile, indexed thumbcolCnt * row + col; entries stay null until AddImage
        /// fills them.
        /// </summary>
        private ushort[][] _imagelist = null;
        private ushort[][] _downimagelist = null;//下采样图像
        /// <summary>
        /// Filled by AddImage and drained by ProcessImage; its entries share their arrays with
        /// _imagelist.
        /// </summary>
        ConcurrentQueue<SortImageInfo> _SortImagesQueue = new ConcurrentQueue<SortImageInfo>();
        object _lockSortImage = new object();
        bool _taskfinish = false;
        bool isDownSample = false;//是否是下采样图像
        DownSampleImageInfo _DownImage = new DownSampleImageInfo();
        /// <summary>
        /// Worker loop on the background thread. Each pass takes at most one queued tile and, when
        /// the task's isFine flag is set, saves it as its own TIFF with ExFine set to "Fine\".
        /// Tiles dequeued while isFine is false are dropped. Any exception, including a failed
        /// save, is swallowed and the loop carries on.
        /// </summary>
        private void ProcessImage()
        {
            while (_isprocessimage)
            {
                try
                {
                    SortImageInfo sortImage = new SortImageInfo();
                    bool dequeued = false;
                    // The count check and the dequeue share the lock that AddImage holds while
                    // enqueueing.
                    lock (_lockSortImage)
                    {
                        if (_SortImagesQueue.Count > 0)
                        {
                            dequeued = _SortImagesQueue.TryDequeue(out sortImage);
                        }
                    }
                    if (dequeued && _rdInfo.isFine)
                    {
                        sortImage.info.ExFine = "Fine\\";
                        SaveToDiskU16(sortImage.info, sortImage.pData);
                    }
                    // The 10 ms pause runs on every pass, so the queue drains at no more than
                    // about 100 tiles per second.
                    Thread.Sleep(10);
                }
                catch (Exception ex)
                { }
            }
        }
        /// <summary>
        /// The flag means the thread is started once, so one worker serves every later task and
        /// reads whichever _rdInfo is current. IsBackground lets the process exit while the thread
        /// is still looping.
        /// </summary>
        private void StartProcessImage()
        {
            if (_isstartProcessThread)
                return;
            try
            {
                _isstartProcessThread = true;
                _imgProcessThread = new Thread(new ThreadStart(ProcessImage));
                _imgProcessThread.Name = "ImageHelper ";
                _imgProcessThread.Priority = ThreadPriority.Normal;
                _imgProcessThread.IsBackground = true;
                _imgProcessThread.Start();
            }
            catch
            {
                // Clearing the flag after a failed start lets the next StartTask try again.
                _isstartProcessThread = false;
                return;
            }
        }
        //image操作

        public bool LeftRoateImage(ref ushort[] srcImg, int w, int h, out ushort[] outImg)
        {
            int idx = 0;
            // Same number of values as the source; the rotated image is h values wide and w rows
            // tall.
            outImg = new ushort[h * w];
            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    // Source pixel (row i, col j) goes to output row w-j-1, col i, in rows h
                    // long. This is a 90 degree turn to the left.
                    outImg[h * (w - j - 1) + i] = srcImg[w * i + j];
                }
            }
            return true;
        }
        /// <summary>
        /// Integer division drops any remainder. For example, 1000 by 800 at rate 10 gives 100 by
        /// 80 and returns true. A width of 95 would give 9, below 10, so it returns false and both
        /// sizes stay 1. A rate of 0 throws DivideByZeroException.
        /// </summary>
        public bool DownSampleSize(int srcW, int srcH, out int nW, out int nH, int DownRate = 10)
        {
            nW = 1;
            nH = 1;
            if (srcW / DownRate < 10 || srcH / DownRate < 10) return false;
            else
            {
                nW = Convert.ToInt32(srcW / DownRate);
                nH = Convert.ToInt32(srcH / DownRate);
                return true;
            }
        }
        /// <summary>
        /// 下采样方法1
        /// </summary>
        public bool DownSampleImage(ushort[] srcData, int srcW, int srcH, int desW, int desH, out ushort[] desData, int DownRate = 10)
        {
            // Nearest sampling with no averaging: takes the top-left pixel of each DownRate by
            // DownRate block. srcH is not read, so the caller must keep desW * DownRate <= srcW
            // and desH * DownRate <= srcH, as DownSampleSize's sizes do.
            desData = new ushort[desW * desH];
            for (int j = 0; j < desH; j++)
            {
                for (int i = 0; i < desW; i++)
                {
                    // At rate 10, output (i 3, j 2) reads source row 20, column 30.
                    desData[j * desW + i] = srcData[j * srcW * DownRate + i * DownRate];
                }
            }
            return true;
        }
        //下采样方法2
        public bool DownSampleImage2(ushort[] srcData, int srcW, int srcH, int desW, int desH, out ushort[] desData, int DownRate = 10)
        {
            // Blends the 3 by 3 block that starts at each sample point. The top-left pixel weighs
            // 0.2 and its eight neighbours 0.1 each, so the weights sum to 1.0. A flat area of
            // 1000 gives 200 + 8 * 100 = 1000.
            desData = new ushort[desW * desH];
            Int64 maxIndex = srcW * srcH;
            for (int j = 0; j < desH; j++)
            {
                for (int i = 0; i < desW; i++)
                {
                    float tmp = 0x0000;
                    int idx1 = j * srcW * DownRate + i * DownRate;
                    // This first term is truncated to a whole number before it is added; the other
                    // eight keep their fractions.
                    tmp += (UInt16)(srcData[idx1] * 0.2);

                    //下一个点
                    int idx2 = j * srcW * DownRate + i * DownRate + 1;
                    // Any neighbour index past the last source value falls back to idx1, which
                    // keeps the bottom rows in range and the total weight at 1.0.
                    idx2 = idx2 > (maxIndex - 1) ? idx1 : idx2;
                    tmp += srcData[idx2] * 0.1f;

                    //下一个点
                    int idx3 = j * srcW * DownRate + i * DownRate + 2;
                    idx3 = idx3 > (maxIndex - 1) ? idx1 : idx3;
                    tmp += srcData[idx3] * 0.1f;

                    //第2行第1个
                    int idx4 = (j + 1) * srcW * DownRate + i * DownRate;
                    idx4 = idx4 > (maxIndex - 1) ? idx1 : idx4;
                    tmp += srcData[idx4] * 0.1f;

                    int idx5 = (j + 1) * srcW * DownRate + i * DownRate + 1;
                    idx5 = idx5 > (maxIndex - 1) ? idx1 : idx5;
                    tmp += srcData[idx5] * 0.1f;

                    int idx6 = (j + 1) * srcW * DownRate + i * DownRate + 2;
                    idx6 = idx6 > (maxIndex - 1) ? idx1 : idx6;
                    tmp += srcData[idx6] * 0.1f;

                    int idx7 = (j + 2) * srcW * DownRate + i * DownRate;
                    idx7 = idx7 > (maxIndex - 1) ? idx1 : idx7;
                    tmp += srcData[idx7] * 0.1f;

                    int idx8 = (j + 2) * srcW * DownRate + i * DownRate + 1;
                    idx8 = idx8 > (maxIndex - 1) ? idx1 : idx8;
                    tmp += srcData[idx8] * 0.1f;

                    int idx9 = (j + 2) * srcW * DownRate + i * DownRate + 2;
                    idx9 = idx9 > (maxIndex - 1) ? idx1 : idx9;
                    tmp += srcData[idx9] * 0.1f;
                    // The cast drops the fractional part of the sum.
                    desData[j * desW + i] = (UInt16)tmp;
                }
            }
            return true;
        }
        /// <summary>
        /// Output rows are thumbHeight values long and there are thumbWidth of them, which is why
        /// ComplteTask records the sizes swapped. Tile pixels are copied line by line without
        /// rotation, but the grid itself is turned. Tile column colIdx becomes a band of
        /// srcImgHeight output rows, and tile row rowIdx becomes a slot counted from the right, so
        /// row 0 lands rightmost. A missing (null) tile makes BlockCopy throw, and that error is
        /// rethrown wrapped.
        /// </summary>
        public bool GenerateThumbImage(out ushort[] outData)
        {
            try
            {
                outData = new ushort[_rdInfo.thumbWidth * _rdInfo.thumbHeight];
                int height = _rdInfo.thumbHeight;
                int width = _rdInfo.thumbWidth;
                Int32 singleImgWidth = _rdInfo.srcImgWidth;
                Int32 singleImgHeight = _rdInfo.srcImgHeight;
                Int32 colCnt = _rdInfo.thumbcolCnt;
                Int32 rowCnt = _rdInfo.thumbrowCnt;
                for (int rowIdx = 0; rowIdx < _rdInfo.thumbrowCnt; rowIdx++)//先拼接,
                {
                    for (int colIdx = 0; colIdx < _rdInfo.thumbcolCnt; colIdx++)
                    {
                        for (int h = 0; h < singleImgHeight; h++)
                        {
                            int start_src = h * singleImgWidth;
                            // With tiles 4 wide and 3 high, 2 tile rows and thumbHeight 8, line h
                            // = 2 of tile row 0, column 1 starts at 8 * 3 * 1 + 2 * 8 + 4 * (2 - 0
                            // - 1) = 44, which is output row 5, column 4.
                            int start_dst = height * singleImgHeight * colIdx + h * height + singleImgWidth * (_rdInfo.thumbrowCnt - rowIdx - 1);
                            System.Buffer.BlockCopy(_imagelist[colCnt * rowIdx + colIdx], start_src * 2, outData, start_dst * 2, singleImgWidth * sizeof(UInt16));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("generateThumb error"+e.ToString());
            }
            return true;
        }
        /// <summary>
        /// Same layout as GenerateThumbImage, using the downsampled tile and mosaic sizes from
        /// StartTask, but tiles that were never added are filled with zeros instead of throwing.
        /// </summary>
        public bool GenerateDownSmapleThumbImage(out ushort[] outData)
        {
            try
            {
                outData = new ushort[_DownImage.downThumbWidth * _DownImage.downThumbHeight];
                int height = _DownImage.downThumbHeight;
                int width = _DownImage.downThumbWidth;
                Int32 singleImgWidth = _DownImage.downWidth;
                Int32 singleImgHeight = _DownImage.downHeight;
                Int32 colCnt = _rdInfo.thumbcolCnt;
                Int32 rowCnt = _rdInfo.thumbrowCnt;
                ushort[] emptyArray = new ushort[singleImgWidth * singleImgHeight];
                for (int rowIdx = 0; rowIdx < _rdInfo.thumbrowCnt; rowIdx++)//先拼接,
                {
                    for (int colIdx = 0; colIdx < _rdInfo.thumbcolCnt; colIdx++)
                    {
                        for (int h = 0; h < singleImgHeight; h++)
                        {
                            int start_src = h * singleImgWidth;
                            int start_dst = height * singleImgHeight * colIdx + h * height + singleImgWidth * (_rdInfo.thumbrowCnt - rowIdx - 1);
                            // outData is already allocated here, so returning false still leaves a
                            // zeroed buffer.
                            if (_downimagelist == null) return false;
                            ushort[] tmpData = _downimagelist[colCnt * rowIdx + colIdx];
                            if(tmpData==null)
                            {
                                tmpData = emptyArray;
                            }
                            System.Buffer.BlockCopy(tmpData, start_src * 2, outData, start_dst * 2, singleImgWidth * sizeof(UInt16));
                        }
                    }
                }

            }
            catch (Exception e)
            {
                throw new Exception("generateThumb error:" + e.ToString());
            }
            return true;
        }
        //保存到本地

        public void SaveToDiskU16(ImageInfo inf, ushort[] pDat)
        {
            try
            {
                // Bit depth comes from the current task's bitperpixel; save failures propagate to
                // the caller.
                SliceImage.SaveAsTif(inf, pDat,_rdInfo.bitperpixel);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same save, with an explicit bit depth instead of the task's.
        /// </summary>
        public void SaveToDiskU16(ImageInfo inf, ushort[] pDat, int bitDepth)
        {
            try
            {
                SliceImage.SaveAsTif(inf, pDat, bitDepth);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //Start Stop
        public void StartTask(ThumbReadyInfo readyInfo,  bool isDownSmapleImage = false)
       
        {
   
            isDownSample = isDownSmapleImage;//先确定是下采样还是
            // Tiles still queued or kept from an earlier task are discarded here, before _rdInfo
            // is replaced.
            ImageQues.Clear();
            SortImageInfo tmpInfo = new SortImageInfo();
            while (_SortImagesQueue.TryDequeue(out tmpInfo)) ;
            _imagelist = null;
            _downimagelist = null;
            _rdInfo = readyInfo;

            // An allocation failure here is swallowed and leaves the previous buffer in place.
            if (!isDownSmapleImage)
            {
                try
                {
                    _imgDataUshort = new ushort[_rdInfo.thumbWidth * _rdInfo.thumbHeight];
                }
                catch
                { }
            }
            if (isDownSmapleImage)
            {
                int downRate = readyInfo.downSampleRate;
                int dW, dH=1;
                // The result is not checked; when a tile would shrink below 10 pixels on a side,
                // dW and dH come back as 1.
                DownSampleSize(_rdInfo.srcImgWidth, _rdInfo.srcImgHeight, out dW, out dH,downRate);//初始化下采样图像
                _DownImage.downWidth = dW;
                _DownImage.downHeight = dH;
                _DownImage.downRate = downRate;
                // The stitched downsampled size is the per-tile size times the tile counts, laid in
                // rotated as thumbWidth and thumbHeight are, matching GenerateDownSmapleThumbImage.
                _DownImage.downThumbWidth = dH * _rdInfo.thumbcolCnt;
                _DownImage.downThumbHeight = dW * _rdInfo.thumbrowCnt;
            }

            // Called last, so the worker only runs once _rdInfo is set for this task.
            StartProcessImage();
        }
        /// <summary>
        /// Stores one tile in its grid slot, queues it for the worker's per-tile save and, in
        /// downsample mode, keeps a reduced copy for the mosaic. The tile is copied into a fresh
        /// array, so the caller may reuse inf.pData afterwards, but it must hold at least
        /// srcImgWidth * srcImgHeight values. Any failure, such as a row or column outside the
        /// grid, is swallowed and that tile is left out.
        /// </summary>
        public void AddImage(SortImageInfo inf)
        {
            try
            {
                // Allocated lazily because StartTask resets it; the size comes from the current
                // task.
                if (_imagelist == null) _imagelist = new ushort[_rdInfo.thumbrowCnt * _rdInfo.thumbcolCnt][];
                int rowIndex = inf.info.rrowIndex;
                int colIndex = inf.info.rcolIndex;
                ushort[] data = inf.pData;
                // With thumbcolCnt 4, rowIndex 2 and colIndex 1, the slot is 9. A repeated row and
                // column replaces the earlier tile in the list, but both tiles are queued.
                int curIndex = _rdInfo.thumbcolCnt * rowIndex + colIndex;
                _imagelist[curIndex] = new ushort[_rdInfo.srcImgWidth * _rdInfo.srcImgHeight];
                System.Buffer.BlockCopy(data, 0, _imagelist[curIndex], 0, _rdInfo.srcImgWidth * _rdInfo.srcImgHeight * 2);
                lock (_lockSortImage)
                {
                    SortImageInfo queued = new SortImageInfo();
                    queued.info = (ImageInfo)inf.info.Clone();
                    // Shares the array just stored in _imagelist rather than copying it again,
                    // with a cloned info.
                    queued.pData = _imagelist[curIndex];
                    _SortImagesQueue.Enqueue(queued);
                }
                // Full-size tiles are still stored and queued in this mode; only the mosaic uses
                // the reduced copies.
                if(isDownSample)
                {
                    if (_downimagelist == null) _downimagelist = new ushort[_rdInfo.thumbrowCnt * _rdInfo.thumbcolCnt][];
                    _downimagelist[curIndex] = new ushort[_DownImage.downWidth * _DownImage.downHeight];
                    ushort[] downData = null;
                    DownSampleImage(data, _rdInfo.srcImgWidth, _rdInfo.srcImgHeight, _DownImage.downWidth, _DownImage.downHeight, out downData, _DownImage.downRate);//获取下采样图像数据
                    System.Buffer.BlockCopy(downData, 0, _downimagelist[curIndex], 0, _DownImage.downWidth* _DownImage.downHeight * 2);
                }

            }
            catch (Exception ex) 
            { 
            }
        }
        /// <summary>
        /// Stitches and saves the mosaic for whichever mode StartTask chose, so each task writes
        /// one mosaic, named with ExName ".downSample" or ".thumb". The tile list is reset
        /// afterwards, so a second call without new tiles writes nothing. Exceptions from stitching
        /// or saving are caught and dropped here.
        /// </summary>
        public void ComplteTask(ImageInfo inf)
        {
            try
            {
                ushort[] data = null;
                
                if (isDownSample&&_downimagelist!=null)
                {
                    ushort[] curdata = null;
                    GenerateDownSmapleThumbImage(out curdata);
                    ImageInfo tmpinf = new ImageInfo();
                    tmpinf = inf;
                    // Width and Height are swapped against the mosaic fields because the
                    // generators use the height value as the row length.
                    tmpinf.Width = _DownImage.downThumbHeight;
                    tmpinf.Height = _DownImage.downThumbWidth;
                    tmpinf.ExName = "." + "downSample";
                    SaveToDiskU16(tmpinf, curdata);
                    // Resetting the list makes the next AddImage allocate a fresh grid.
                    _downimagelist = null;//下采样图像
                }
                else if(!isDownSample&&_imagelist!=null)
                {
                    GenerateThumbImage(out data);
                    ImageInfo tmpinf = new ImageInfo();
                    tmpinf = inf;
                    tmpinf.Width = _rdInfo.thumbHeight;
                    tmpinf.Height = _rdInfo.thumbWidth;
                    tmpinf.ExName = "." + "thumb";
                    SaveToDiskU16(tmpinf, data);
                    _imagelist = null;
                }

            }
            catch (Exception ex)
            { }
        }
    }
}
