/*
 * Tests drive scans on the shared instrument unit and check the TIFF files written under today's
 * scan save folder. Small builders make the ready info and task info for a grid of rows and
 * blocks, and FitcUnit puts the shared imager into FITC and gray-camera mode before each scan.
 * Images and Load rebuild the save folder from the current date, the task id, the cycle, the chip
 * and the FOV image folder. The later tests feed the thumbnail manager and data manager directly
 * with made-up tiles, so their pixel values can be traced to the output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using BelteVik.Imager;
using BelteVik.Instrument;
using BelteVik.Instrument.Channel;
using BelteVik.Instrument.Helper;
using DataModels;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, which matters here because they share
    /// Instrument.Unit and the ChannelMgr, ImagerServer and progress singletons.
    /// </summary>
    [Collection("Instrument")]
    public class ScanTests
    {
        /// <summary>
        /// With PegInterval_mm = 0.64 / 128 = 0.005 mm, one 0.64 mm step gives 128 pulses, which is
        /// the 128-line image height checked below.
        /// </summary>
        private const float StepFov = 0.64f;

        /// <summary>The ready info of a scan of rows 0..rows-1 and blocks 0..cols-1, one PEG pulse a camera line.</summary>
        private static OmicsReadyInfo Ready(int rows, int cols, int slices = 1) => new OmicsReadyInfo(1)
        {
            StartRowIndex = 0,
            EndRowIndex = rows,
            StartColIndex = 0,
            EndColIndex = cols,
            stepFov_mm = StepFov,
            PegInterval_mm = StepFov / 128,
            PulseWidth_ms = 0.01f,
            ViewportX_mm = 10,
            ViewportY_mm = 5,
            AFMode = OmicsAFMode.AFMode_Off,
            SafeZPosition_mm = -3f,
            DefaultAFZPosition_mm = -3.4f,
            SliceNumber = slices,
            StepDis = 0.05f,
        };

        /// <summary>
        /// The random eight-character id gives each task its own save folder, and ChipNum "C1"
        /// becomes the prefix of every block file name, as in C1_0000_0001.
        /// </summary>
        private static ScanTaskInfo Task(int rows, int slices, ScanTypeEnum type) => new ScanTaskInfo
        {
            TaskId = "Scan" + Guid.NewGuid().ToString("N").Substring(0, 8),
            CycleNum = 1,
            sliceNumber = slices,
            rowCnt = rows,
            scanType = type,
            CameraType = CameraTypeEnum.CAM_BLACK,
            ChipNum = "C1",
        };

        /// <summary>
        /// Channel and camera mode are set on shared singletons, so each test that scans calls this
        /// first rather than relying on what an earlier test left behind.
        /// </summary>
        private static OmicsDevice FitcUnit()
        {
            OmicsDevice unit = Instrument.Unit;
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_FITC);
            ImagerServer.Get.SwitchGrayCamMode();
            return unit;
        }

        /// <summary>
        /// Returns the paths of all .tif files under the task's FOV folder, relative to that folder
        /// and sorted, so block files come out in row then column order.
        /// </summary>
        private static string[] Images(ScanTaskInfo task)
        {
            var now = DateTime.Now;
            string dir = CatalogsMgr.GetScanSavePath(now.Year, now.Month, now.Day, task.TaskId, task.CycleNum);
            // Backslashes in the saved path are turned into the platform separator before the chip
            // and FOV folders are appended.
            dir = Path.Combine(dir.Replace('\\', Path.DirectorySeparatorChar), task.ChipNum, CatalogsMgr.FOVImagesFoder);
            return Directory.GetFiles(dir, "*.tif", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// Loads one image found by Images; a failed load fails the test with the file name as
        /// message, and the width and height come back through the out parameters.
        /// </summary>
        private static ushort[] Load(ScanTaskInfo task, string image, out int width, out int height)
        {
            var now = DateTime.Now;
            string dir = CatalogsMgr.GetScanSavePath(now.Year, now.Month, now.Day, task.TaskId, task.CycleNum).Replace('\\', Path.DirectorySeparatorChar);
            // An empty array is passed by reference for LoadFile to fill.
            ushort[] data = new ushort[0];
            Assert.True(new TifFile().LoadFile(ref data, Path.Combine(dir, task.ChipNum, CatalogsMgr.FOVImagesFoder, image), out width, out height), image);
            return data;
        }

        [Fact]
        public void ScanSavesEachBlockAndAThumbnail()
        {
            OmicsDevice unit = FitcUnit();
            var frames = new ConcurrentDictionary<(int, int), ushort[]>();
            // Frames with a negative index are skipped; the rest are keyed by row and column so
            // each saved file can be matched to the raw camera frame.
            ImagerResultHandler take = r => { if (r.index >= 0) frames[(r.rowIndex, r.colIndex)] = r.pData; };
            ImageProc gray = ImageManager.Get().ImageProc.First(p => p.CameraType == CameraTypeEnum.CAM_BLACK);
            // The handler is added before the scan starts and removed in finally, so a later test
            // never records into this dictionary.
            gray.ImagerResultEvent += take;
            try
            {
                unit.ReadyTask(Ready(2, 2));
                ScanTaskInfo task = Task(2, 1, ScanTypeEnum.ContinueScan);
                Assert.True(unit.StartScanAsync(task).Result);
                // A completed scan leaves the shared progress at exactly 100.
                Assert.Equal(100f, OmicsProgressHelper.Get.CurProgress);

                string[] files = Images(task);
                // The first 12 characters are chip, row and column, the last two padded to four
                // digits; the thumbnail file is left out.
                Assert.Equal(new[] { "C1_0000_0000", "C1_0000_0001", "C1_0001_0000", "C1_0001_0001" },
                    files.Where(f => !f.Contains(".thumb")).Select(f => f.Substring(0, 12)));
                foreach (string file in files.Where(f => !f.Contains(".thumb")))
                {
                    ushort[] pixels = Load(task, file, out int w, out int h);
                    // Each block image is 4064 pixels wide and 128 lines high, one line per PEG
                    // pulse.
                    Assert.Equal((4064, 128), (w, h));
                    // Characters 3 to 6 give the row and 8 to 11 the column, so "C1_0001_0000"
                    // maps to the frame of row 1, column 0.
                    ushort[] frame = frames[(int.Parse(file.Substring(3, 4)), int.Parse(file.Substring(8, 4)))];
                    // 12-bit camera pixels are stored scaled to 16 bits
                    Assert.Equal(frame.Select(p => (ushort)(p << 4)), pixels);
                }
                // the thumbnail holds the 2 x 2 blocks turned a quarter
                Load(task, files.Single(f => f.Contains(".thumb")), out int tw, out int th);
                // Two blocks each way give 8128 by 256.
                Assert.Equal((4064 * 2, 128 * 2), (tw, th));
            }
            finally
            {
                gray.ImagerResultEvent -= take;
            }
        }

        [Fact]
        public void SliceScanImagesEachSliceAtItsZ()
        {
            OmicsDevice unit = FitcUnit();
            var zAtPulses = new ConcurrentBag<double>();
            // The Z axis (index 2) is read at each trigger pulse and rounded to 3 decimals, so
            // small position noise within one sweep collapses to one value.
            Action sample = () => zAtPulses.Add(Math.Round(unit.GetACSPositon()[2], 3));
            unit.ReadyTask(Ready(1, 1, 3));
            ScanTaskInfo task = Task(1, 3, ScanTypeEnum.ST_SLICE3D);
            StandIns.TriggerCable.Pulse += sample;
            try
            {
                Assert.True(unit.StartScanAsync(task).Result);
            }
            finally
            {
                StandIns.TriggerCable.Pulse -= sample;
            }
            // three Y sweeps, at defaultZ - 0.05, defaultZ and defaultZ + 0.05
            Assert.Equal(new[] { -3.45, -3.4, -3.35 }, zAtPulses.Distinct().OrderBy(z => z));
            // Each slice is saved with its own .Z<n>.tif ending, taken from the first dot of the
            // name.
            Assert.Equal(new[] { ".Z0.tif", ".Z1.tif", ".Z2.tif" }, Images(task).Select(f => f.Substring(f.IndexOf('.'))));
        }

        [Fact]
        public void StopScanEndsARunningScanAndTheNextScanThumbsItsOwnBlocks()
        {
            OmicsDevice unit = FitcUnit();
            unit.ReadyTask(Ready(6, 1));
            ScanTaskInfo task = Task(6, 1, ScanTypeEnum.ContinueScan);
            Task<bool> scan = unit.StartScanAsync(task);
            // Waits up to 20 s for the first progress, so the stop lands while the six-row scan is
            // running.
            SpinWait.SpinUntil(() => OmicsProgressHelper.Get.CurProgress > 0, 20000);
            unit.StopScan();
            // A stopped scan completes with false, yet progress is still set to 100.
            Assert.False(scan.Result);
            Assert.Equal(100f, OmicsProgressHelper.Get.CurProgress);
            // Between one and five files were saved, fewer than a full six-block scan would give.
            Assert.InRange(Images(task).Length, 1, 5);

            // a larger scan after the stopped one: all its blocks and its own thumbnail
            unit.ReadyTask(Ready(3, 3));
            task = Task(3, 1, ScanTypeEnum.ContinueScan);
            Assert.True(unit.StartScanAsync(task).Result);
            Assert.Equal(9, Images(task).Count(f => !f.Contains(".thumb")));
            Load(task, Images(task).Single(f => f.Contains(".thumb")), out int tw, out int th);
            // The thumbnail must match this 3 by 3 task, 12192 by 384, not the sizes of the
            // stopped one.
            Assert.Equal((4064 * 3, 128 * 3), (tw, th));
        }

        [Fact]
        public void FailedScansReportTheCodesErrorAndSwitchTheLightOff()
        {
            Setup.Configs();
            // A device that was never given ReadyTask faults the scan task, and Wait wraps the
            // NullReferenceException in an AggregateException.
            var bare = new OmicsDevice("Omics1", 1, false);
            var ex = Assert.Throws<AggregateException>(() => bare.StartScanAsync(Task(1, 1, ScanTypeEnum.ContinueScan)).Wait());
            Assert.IsType<NullReferenceException>(ex.InnerException);

            // no slice count: the row fails once its light is on
            OmicsDevice unit = FitcUnit();
            unit.ReadyTask(Ready(1, 1));
            // A slice count of 0 makes the scan divide by zero.
            ex = Assert.Throws<AggregateException>(() => unit.StartScanAsync(Task(1, 0, ScanTypeEnum.ContinueScan)).Wait());
            Assert.IsType<DivideByZeroException>(ex.InnerException);
            // After that failure no laser in the shared list may be left on.
            Assert.DoesNotContain(true, Instrument.Laser.On);
        }

        [Fact]
        public void CurveFitRowFollowsTheFocusMapAtEachY()
        {
            OmicsDevice unit = FitcUnit();
            // Reading the lazy value makes sure its one-time setup has run before this test loads
            // its own grid.
            _ = FocusMapTests.PreLoaded.Value;
            // the row (X 10, Y 3.72 to 6.344) runs past the grid's last Y: those points have no Z
            var grid = new[] { 0.0, 10 }.SelectMany(x => new[] { 3.0, 4, 5 }.Select(y => new ACSPoint(x, y, 0))).ToArray();
            InterpolatUtils.Initial(grid, 2, 3);
            // Z falls along Y as -3.4 + 0.02 * (Y - 4): Y 3 gives -3.42 and Y 5 gives -3.38;
            // Calculate returns 0 when the fit succeeds.
            Assert.Equal(0, InterpolatUtils.Calculate(grid.Select(p => new ACSPoint(p.X, p.Y, -3.4 + 0.02 * (p.Y - 4))).ToList()));
            OmicsReadyInfo ready = Ready(1, 1);
            ready.AFMode = OmicsAFMode.AFMode_Sample_CurveFit;
            unit.ReadyTask(ready);
            try
            {
                Assert.True(unit.StartScanAsync(Task(1, 1, ScanTypeEnum.ST_SLICE3D)).Result);
                // the row's map, switched on again, gives at Y 4.55 the Z of its nearest point (10, 5)
                unit.EnableMapAF();
                unit.MoveTo(y: 4.55);
                // Polls until the target Z is within 0.001 mm of the grid's Z at (10, 4.55).
                Assert.True(Setup.WaitFor(() => Math.Abs(unit.GetTargetPos() - InterpolatUtils.GetZ(10, 4.55).Value) < 1e-3));
            }
            finally
            {
                // Switching the map off, freeing the grid and returning to (0, 0, -3.4) leaves the
                // unit as the next test in the collection expects it.
                unit.EnableMapAF(false);
                InterpolatUtils.Dispose();
                unit.MoveTo(0, 0, -3.4);
            }
        }

        [Fact]
        public void ATaskStartedWhileOneIsOpenIsRefusedAndReadsAsFailed()
        {
            Setup.Configs();
            ScanTaskInfo task = Task(1, 1, ScanTypeEnum.ContinueScan);
            ImagerServer.Get.StartTask(task);
            // A second StartTask before the first one ends throws with this exact message and
            // leaves a non-OK last error.
            Assert.Equal("ImagerStatus Error!", Assert.Throws<Exception>(() => ImagerServer.Get.StartTask(task)).Message);
            Assert.NotEqual(ImagerLastErrorStatus.ImagerLastErrorStatus_OK, ImagerServer.Get.LastErrorStatus);
        }

        [Fact]
        public void ThumbsOfTilesThatAreNotSquareAreTurnedAndDownsampledWhole()
        {
            Setup.Configs();
            // a 3 x 2 image turned left: its last column becomes the first row
            ushort[] src = { 1, 2, 3, 4, 5, 6 };
            // The 3 by 2 source has rows (1 2 3) and (4 5 6); the turned result is 2 wide and 3
            // high.
            Assert.True(new ThumbMgr().LeftRoateImage(ref src, 3, 2, out ushort[] turned));
            Assert.Equal(new ushort[] { 3, 6, 2, 5, 1, 4 }, turned);

            // two 60 x 20 tiles in a row, downsampled by 2 and laid in turned as the thumbnail is
            const int w = 60, h = 20;
            ScanTaskInfo task = Task(1, 1, ScanTypeEnum.ContinueScan);
            var now = DateTime.Now;
            Func<int, ImageInfo> info = block => new ImageInfo { ChipNum = task.ChipNum, Id = task.TaskId, CycleNum = task.CycleNum, Year = now.Year, Month = now.Month, Day = now.Day, Width = w, Height = h, rcolIndex = block, Type = ImageType.ContinueScan };
            var thumbs = new ThumbMgr();
            // Each 60 by 20 tile turned becomes 20 by 60, so two side by side make the 40 by 60
            // thumbnail; the downsampled copy is checked separately.
            thumbs.StartTask(new ThumbReadyInfo { taskId = task.TaskId, srcImgWidth = w, srcImgHeight = h, thumbrowCnt = 1, thumbcolCnt = 2, thumbWidth = h * 2, thumbHeight = w, bitperpixel = 12, downSampleRate = 2 }, true);
            for (int block = 0; block < 2; block++)
                thumbs.AddImage(new SortImageInfo { info = info(block), pData = Enumerable.Range(0, w * h).Select(i => (ushort)(block * 1000 + i)).ToArray() });
            thumbs.ComplteTask(info(0));
            ushort[] down = Load(task, Images(task).Single(f => f.Contains(".downSample")), out int dw, out int dh);
            Assert.Equal((30, 20), (dw, dh));
            // output row r is row r % 10 of tile r / 10, every second pixel
            Assert.Equal(Enumerable.Range(0, 30 * 20).Select(k => (ushort)((k / 300 * 1000 + k / 30 % 10 * 2 * w + k % 30 * 2) << 4)), down);
        }
        [Fact]
        public void SharpestSliceOfEachBlockIsKept()
        {
            Setup.Configs();
            const int w = 64, h = 32;
            ScanTaskInfo task = Task(1, 3, ScanTypeEnum.ContinueScan);
            var thumb = new ThumbReadyInfo { taskId = task.TaskId, srcImgWidth = w, srcImgHeight = h, thumbrowCnt = 1, thumbcolCnt = 2, thumbWidth = h * 2, thumbHeight = w, bitperpixel = 12, isFine = true };
            // Two blocks per line, three slices and one row, with isFine set so the manager keeps
            // one slice per block.
            DataMgr.Get.StartOneTask(new SortReadyInfo { scanType = task.scanType, ImageNumberPerLine = 2, SliceNumber = 3, RowNumber = 1, ThumbReady = thumb }, thumb);
            // block 0 is in focus in slice 1, block 1 in slice 2; the other slices are soft
            Func<int, int, bool> sharp = (slice, block) => slice == block + 1;
            // The sharp tile is a checkerboard of 3000 and 500 plus the block number; the soft
            // tiles are a smooth ramp of 1000 + 10 * slice + column.
            Func<int, int, ushort[]> image = (slice, block) => Enumerable.Range(0, w * h)
                .Select(i => (ushort)(sharp(slice, block) ? ((i % w + i / w) % 2 == 0 ? 3000 : 500) + block : 1000 + 10 * slice + i % w)).ToArray();
            var now = DateTime.Now;
            Func<int, ImageInfo> info = block => new ImageInfo { ChipNum = task.ChipNum, Id = task.TaskId, CycleNum = task.CycleNum, Year = now.Year, Month = now.Month, Day = now.Day, Width = w, Height = h, rcolIndex = block, Type = ImageType.ContinueScan };
            for (int slice = 0; slice < 3; slice++)
                for (int block = 0; block < 2; block++)
                {
                    ushort[] pixels = image(slice, block);
                    var bytes = new byte[pixels.Length * 2];
                    // The ushort pixels are copied as raw bytes, two per pixel, because
                    // InsertOneImage takes a byte array.
                    Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
                    DataMgr.Get.InsertOneImage(slice, block, info(block), bytes);
                }
            // The thumbnail info is set before the task is completed.
            DataMgr.Get.ThumbInfo = info(0);
            DataMgr.Get.CompleteOneTask();

            // the kept tiles are saved under Fine, and the thumbnail is made of them
            SpinWait.SpinUntil(() => Images(task).Count(f => f.StartsWith("Fine")) == 2, 5000);
            string[] fine = Images(task).Where(f => f.StartsWith("Fine")).ToArray();
            Assert.Equal(2, fine.Length);
            for (int block = 0; block < 2; block++)
                Assert.Equal(image(block + 1, block).Select(p => (ushort)(p << 4)), Load(task, fine[block], out _, out _));
            Assert.Single(Images(task), f => f.Contains(".thumb"));
        }
    }
}
