/*
 * Keeps one image processor per camera type in a singleton created on first use, and sends each
 * task, scan and completion call to the processor of its camera type. Each ImageProc holds the
 * current task and scan under a lock. Its frame callback gives each frame the next block of the
 * scan, copies the pixels, and queues the save, the DataMgr insert and the result event on one
 * background worker, so they run in the order the frames arrived. The expected order of calls is
 * Init, ReadOneTask, then ReadyOneScan for each scan while frames arrive, then ComplateOneTask,
 * which waits for the queue before closing the task.
 */
namespace BelteVik.Imager
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using DataModels;
    using BelteVik.Control.Interface;
    using BelteVik.Helper.Common.Utils;

    /// <summary>成像模块管理类: one ImageProc per camera type turns that camera's frames into the
    /// images of the running scan.</summary>
    public class ImageManager
    {
        private static ImageManager _Instance = null;
        private static object _lockObject = new object();

        private ImageManager() { }

        public static ImageManager Get()
        {
            // The outer check skips the lock once the instance exists. The inner check stops two
            // threads that both passed the outer check from creating two instances.
            if (_Instance == null)
            {
                lock (_lockObject)
                {
                    if (_Instance == null)
                    {
                        _Instance = new ImageManager();
                    }
                }
            }
            return _Instance;
        }

        /// <summary>One image processor per camera type, created by Init.</summary>
        public List<ImageProc> ImageProc { get; } = new List<ImageProc>();

        /// <summary>
        /// Creates the processor of each camera type from the first setting of that type.
        /// </summary>
        public void Init(CameraSetting[] settings, bool simulate)
        {
            foreach (CameraSetting setting in settings)
            {
                // A second setting of a type already present is skipped. Calling Init again adds
                // only new types and leaves the existing processors as they are.
                if (!ImageProc.Any(p => p.CameraType == setting.cameraInfo.TypeName))
                    ImageProc.Add(new ImageProc(setting));
            }
        }

        /// <summary>In TDI mode the frames are the blocks of a scan; otherwise they are live frames.</summary>
        public void SetTDIMode(CameraTypeEnum cameraType, bool useTDI)
        {
            // An unknown camera type is ignored here, while GetProc throws for one.
            ImageProc proc = ImageProc.FirstOrDefault(p => p.CameraType == cameraType);
            if (proc != null)
                proc.IsTDI = useTDI;
        }

        public void ReadOneTask(ScanTaskInfo runInfo)
        {
            // Every processor gets the task, whatever its camera type, which clears each one's
            // scan and first row.
            foreach (ImageProc proc in ImageProc)
                proc.ReadTask(runInfo);
        }

        public void ReadyOneScan(CameraTypeEnum cameraType, ImagerTaskOneScanInfo inf)
        {
            GetProc(cameraType).ReadyScan(inf);
        }

        public void ComplateOneTask(CameraTypeEnum cameraType)
        {
            GetProc(cameraType).CompleteTask();
        }

        /// <summary>
        /// Ends the work in hand: every frame taken is saved and the running task dropped. The
        /// processors stay, since ImagerServer does not Init again after its ShutDown.
        /// </summary>
        public void Dispose()
        {
            foreach (ImageProc proc in ImageProc)
                proc.Dispose();
        }

        private ImageProc GetProc(CameraTypeEnum cameraType)
        {
            ImageProc proc = ImageProc.FirstOrDefault(p => p.CameraType == cameraType);
            // Only types that Init created have a processor.
            if (proc == null)
                throw new Exception("No image processor for camera type " + cameraType);
            return proc;
        }
    }

    /// <summary>
    /// Numbers the frames of one camera against the blocks of the current scan, saves each image,
    /// hands it to DataMgr and raises ImagerResultEvent. Frames outside a scan, or past its last
    /// block, are raised as results only.
    /// </summary>
    public class ImageProc
    {
        private readonly CameraSetting _setting;
        private readonly object _lock = new object();
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private ScanTaskInfo _task = null;
        private ImagerTaskOneScanInfo _scan = null;
        private int _frameIndex = 0;
        private int _firstRow = -1;
        private int _pending = 0;

        public ImageProc(CameraSetting setting)
        {
            _setting = setting;
            CameraType = setting.cameraInfo.TypeName;
            IsTDI = setting.useTDI;
            var worker = new Thread(() =>
            {
                // One consumer thread, so saves and events follow frame order. The exception is
                // traced and dropped so that a failed save does not stop later frames, and the
                // finally block counts the frame as done either way.
                foreach (Action work in _work.GetConsumingEnumerable())
                {
                    try { work(); }
                    catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
                    finally { Interlocked.Decrement(ref _pending); }
                }
            });
            worker.Name = "ImageProc " + CameraType;
            worker.IsBackground = true;
            worker.Start();
        }

        public CameraTypeEnum CameraType { get; }

        public bool IsTDI { get; set; }

        public event ImagerResultHandler ImagerResultEvent;

        public void ReadTask(ScanTaskInfo runInfo)
        {
            lock (_lock)
            {
                _task = runInfo;
                _scan = null;
                // -1 means no scan of this task has set the first row yet.
                _firstRow = -1;
            }
        }

        public void ReadyScan(ImagerTaskOneScanInfo inf)
        {
            lock (_lock)
            {
                _scan = inf;
                // Frame numbering restarts with each scan, and frames are matched to blocks purely
                // by arrival order.
                _frameIndex = 0;
                // Only the first scan of the task that has at least one block records the first
                // row and starts the thumbnail. Later rows are counted from it: if that scan
                // starts at row 4, a block at row 6 gets rrowIndex 2.
                if (_task != null && _firstRow < 0 && inf.ImagerScanBlockList.Count > 0)
                {
                    _firstRow = inf.ImagerScanBlockList[0].RowIndex;
                    StartThumb(inf.ImagerScanBlockList.Count);
                }
            }
        }

        /// <summary>Waits until every image of the task is saved, then closes the task in DataMgr.</summary>
        public void CompleteTask()
        {
            // The wait happens before the lock is taken, so frame callbacks arriving meanwhile can
            // still lock and queue their work.
            WaitSaved();
            lock (_lock)
            {
                // With no task, for example on a second call, nothing is sent to DataMgr once the
                // queue is empty.
                if (_task == null)
                    return;
                DataMgr.Get.ThumbInfo = NewInfo(_task.ChipNum);
                DataMgr.Get.CompleteOneTask();
                _task = null;
                _scan = null;
            }
        }

        /// <summary>The camera's frame callback: the frame's pixels are copied at once, since the
        /// camera reuses its buffer.</summary>
        public void CameraFrameHandler(ImageEventData args)
        {
            int width = args.imageInfo.Width;
            int height = args.imageInfo.Height;
            ushort[] pixels = ToPixels(args.data, width, height);
            ImageInfo info = null;
            int index = -1;
            lock (_lock)
            {
                // A frame becomes a block only in TDI mode, with a task and a scan, and while
                // blocks remain. Otherwise info stays null and index stays -1, so the frame is
                // only raised as a result.
                if (IsTDI && _task != null && _scan != null && _frameIndex < _scan.ImagerScanBlockList.Count)
                {
                    index = _frameIndex++;
                    ImagerScanBlock block = _scan.ImagerScanBlockList[index];
                    // The scan's chip number is used when it has one, else the task's.
                    info = NewInfo(_scan.ChipNum ?? _task.ChipNum);
                    info.Width = width;
                    info.Height = height;
                    info.rowIndex = block.RowIndex;
                    info.colIndex = block.ColIndex;
                    info.rrowIndex = block.RowIndex - _firstRow;
                    // Columns count from this scan's first block, while rows count from the task's
                    // first row.
                    info.rcolIndex = block.ColIndex - _scan.ImagerScanBlockList[0].ColIndex;
                    info.SliceIndex = _scan.sliceIndex;
                    info.SliceNumber = _task.sliceNumber;
                    // For slice 3 this gives ".Z3", which SliceImage places before ".tif".
                    if (_task.sliceNumber > 1)
                        info.ExName = ".Z" + _scan.sliceIndex;
                }
            }
            // The counter is raised before the work is queued, so WaitSaved cannot see zero while
            // a frame is queued but not yet counted.
            Interlocked.Increment(ref _pending);
            _work.Add(() =>
            {
                if (info != null)
                {
                    SliceImage.SaveAsTif(info, pixels, _setting.bitsPerPixel);
                    byte[] bytes = new byte[pixels.Length * 2];
                    // The pixels go to DataMgr as two bytes each, in the machine's byte order.
                    Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
                    DataMgr.Get.InsertOneImage(info.SliceIndex, index, info, bytes);
                }
                // Flag carries the slice index for block frames and 0 otherwise. Id is read when
                // the worker runs, so it is null if the task was closed by then.
                ImagerResultEvent?.Invoke(new ImagerResult()
                {
                    Type = ImageType.ContinueScan,
                    index = index,
                    Flag = info == null ? 0 : info.SliceIndex,
                    pData = pixels,
                    width = width,
                    height = height,
                    rowIndex = info == null ? -1 : info.rowIndex,
                    colIndex = info == null ? -1 : info.colIndex,
                    Id = _task?.TaskId,
                });
            });
        }

        public void Dispose()
        {
            WaitSaved();
            lock (_lock)
            {
                // The worker thread and queue stay alive, so the processor can take a new task
                // afterwards.
                _task = null;
                _scan = null;
            }
        }

        private void WaitSaved()
        {
            // Polls every 5 ms with no time limit, and returns only once the worker has finished
            // every queued frame.
            while (Volatile.Read(ref _pending) > 0)
                Thread.Sleep(5);
        }

        private ImageInfo NewInfo(string chipNum)
        {
            DateTime now = DateTime.Now;
            // The date comes from the local clock each time an info is built, so every frame takes
            // the date at its own arrival.
            return new ImageInfo()
            {
                ChipNum = chipNum,
                Type = ImageType.ContinueScan,
                Id = _task.TaskId,
                CycleNum = _task.CycleNum,
                Year = now.Year,
                Month = now.Month,
                Day = now.Day,
                CameraIndex = _setting.cameraInfo.cameraIndex,
                CameraName = _setting.cameraInfo.serialNo,
                CameraBitsPerPixel = _setting.bitsPerPixel,
                ExposureTime = _setting.exposureTime,
                CameraGain = (int)_setting.gain,
                IsSaveToDisk = true,
                cameraType = CameraType,
            };
        }

        /// <summary>Starts the task's best-slice choice and thumbnail, once the blocks per row are known.</summary>
        private void StartThumb(int blocksPerRow)
        {
            // For example, yResolution 1000 with 5 blocks per row gives a thumbnail 5000 wide, and
            // xResolution 2000 with 3 rows gives 6000 high.
            ThumbReadyInfo thumb = new ThumbReadyInfo()
            {
                taskId = _task.TaskId,
                srcImgWidth = _setting.xResolution,
                srcImgHeight = _setting.yResolution,
                thumbrowCnt = _task.rowCnt,
                thumbcolCnt = blocksPerRow,
                // the tiles are laid in rotated, so the thumbnail's rows run along the scan rows
                thumbWidth = _setting.yResolution * blocksPerRow,
                thumbHeight = _setting.xResolution * _task.rowCnt,
                bitperpixel = _setting.bitsPerPixel,
                isFine = _task.sliceNumber > 1,
            };
            SortReadyInfo sort = new SortReadyInfo()
            {
                scanType = _task.scanType,
                ImageNumberPerLine = blocksPerRow,
                SliceNumber = _task.sliceNumber,
                RowNumber = _task.rowCnt,
                ThumbReady = thumb,
            };
            DataMgr.Get.StartOneTask(sort, thumb);
        }

        /// <summary>Frame bytes to pixels: one or two bytes a pixel as sent, colour pixels as the mean of their channels.</summary>
        private static ushort[] ToPixels(byte[] data, int width, int height)
        {
            int count = width * height;
            ushort[] pixels = new ushort[count];
            // The bytes per pixel come from integer division of the data length by the pixel
            // count, so 3000 bytes for 100×10 pixels gives 3. A frame with no pixels, or with less
            // than one byte a pixel, leaves the array empty or all zero.
            int bytesPerPixel = count == 0 ? 0 : data.Length / count;
            if (bytesPerPixel == 2)
            {
                // The two bytes of each pixel are read in the machine's byte order.
                Buffer.BlockCopy(data, 0, pixels, 0, count * 2);
            }
            else if (bytesPerPixel == 1)
            {
                for (int i = 0; i < count; i++)
                    pixels[i] = data[i];
            }
            else if (bytesPerPixel > 2)
            {
                for (int i = 0; i < count; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < bytesPerPixel; c++)
                        sum += data[i * bytesPerPixel + c];
                    // The channels are averaged with integer division, so bytes 10, 20 and 31 give
                    // 20.
                    pixels[i] = (ushort)(sum / bytesPerPixel);
                }
            }
            return pixels;
        }
    }
}
