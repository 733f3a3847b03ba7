/*
 * Reads the units listed in the system config, brings them up and prints each unit's stage
 * position, autofocus signals, switch states and vacuum values. It then switches to the FITC
 * channel and the gray camera mode, runs a two-row continuous scan on the first unit, and lists
 * the TIFF files that scan saved. Main registers the message subscription, the configs, the
 * camera-format callback and the chip size before Init. It calls ConnectAll before reading any
 * device and ReadyTask before StartScanAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelteVik.Control.Helper;
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Common;
using BelteVik.Helper.Config;
using BelteVik.Imager;
using BelteVik.Instrument;
using BelteVik.Instrument.Channel;
using BelteVik.Instrument.Helper;
using DataModels;

namespace BelteVik.Example
{
    /// <summary>
    /// The host's part: registers the shipped configs, hands in the camera formats and the chip
    /// size, brings the units up, switches to the FITC channel and runs a small scan.
    /// </summary>
    public static class Program
    {
        private static int Main()
        {
            // Subscribing before Init and ConnectAll means messages raised while the units come up
            // are printed too, each with a "  > " prefix.
            EventAggregator.Instance.Subscribe<SystemNotifyMsg>(m => Console.WriteLine("  > " + m.Msg));
            OmicsMgr mgr = OmicsMgr.Get;
            OmicsDevHelper.Get.PreCreateConfig();
            // The host supplies the camera image formats through this callback instead of the
            // library reading them itself; see ReadCameraCfgs below.
            ConfigProxy.ReadCameraCfgs = ReadCameraCfgs;
            GlobalStatusMgr.Get.GlobalChipSizeType = ChipSizeType.ChipSizeType_S13;

            // The result is keyed by unit id; the same keys are used below to fetch each
            // OmicsDevice from the manager.
            var units = OmicsDevHelper.Get.EnumDevice();
            Console.WriteLine("Units in SYSTEM_MULTI.CFG: {0}", units.Count);
            foreach (var unit in units.Values)
                Console.WriteLine("  [{0}] {1} simulated={2}", unit.Id, unit.Name, unit.IsSimulated);

            mgr.Init();
            Console.WriteLine("Connecting...");
            mgr.ConnectAll();
            Thread.Sleep(500);  // the units' poll threads take their first readings
            foreach (int id in units.Keys)
            {
                OmicsDevice dev = mgr.GetOmicsDevice(id);
                // The position and autofocus values come back through out parameters and are
                // printed in the next lines.
                dev.GetACSPosition(out double x, out double y, out double z);
                dev.GetAFPara(out double afDiv, out double afSum, out double afDiff);
                Console.WriteLine("[{0}] {1}: connected={2} status={3}", id, dev.DeviceName, mgr.IsConnected(id), mgr.DeviceStatus(id));
                Console.WriteLine("  stage X={0:F3} Y={1:F3} Z={2:F3} mm, AF signal={3:F3} sum={4:F3} diff={5:F3}", x, y, z, afDiv, afSum, afDiff);
                Console.WriteLine("  waste switch={0} pure water switch={1} reagent switch={2}", dev.WastgeSwitchState, dev.PureWaterSwitchState, dev.ReagentSwitchState);
                Console.WriteLine("  S6 vacuum={0} S13 vacuum={1}", dev.S6VacuumValue, dev.S13VacuumValue);
            }

            // Only the first enumerated unit is scanned; if the config lists no units, First
            // throws InvalidOperationException.
            OmicsDevice omics = mgr.GetOmicsDevice(units.Keys.First());
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_FITC);
            Console.WriteLine("Channel FITC: camera {0}", ChannelMgr.Get.GetCamTypeIndex());
            ImagerServer.Get.SwitchGrayCamMode();

            // The scan geometry and focus settings are handed to the device here, before the scan
            // task below starts it.
            omics.ReadyTask(new OmicsReadyInfo(1)
            {
                TaskName = "Example",
                StartRowIndex = 0,
                EndRowIndex = 2,
                StartColIndex = 0,
                EndColIndex = 3,
                stepFov_mm = 0.64f,
                PegInterval_mm = 0.005f,
                PulseWidth_ms = 0.01f,
                ViewportX_mm = 10,
                ViewportY_mm = 5,
                AFMode = OmicsAFMode.AFMode_Off,
                SafeZPosition_mm = -3f,
                DefaultAFZPosition_mm = -3.4f,
                SliceNumber = 1,
                StepDis = 0.01f,
            });
            // The time suffix gives ids like "Example143005", so runs on the same day get separate
            // save folders, because the date and the task id both go into the save path.
            var task = new ScanTaskInfo
            {
                TaskId = "Example" + DateTime.Now.ToString("HHmmss"),
                CycleNum = 1,
                sliceNumber = 1,
                rowCnt = 2,
                scanType = ScanTypeEnum.ContinueScan,
                CameraType = ChannelMgr.Get.GetCamTypeIndex(),
                ChipNum = "C1",
            };
            Console.WriteLine("Scanning 2 rows of 3 blocks...");
            // Result blocks Main until the scan task completes; ok is false when the scan stopped
            // before finishing.
            bool ok = omics.StartScanAsync(task).Result;
            Console.WriteLine("Scan {0}, progress {1}%", ok ? "done" : "stopped", OmicsProgressHelper.Get.CurProgress);
            DateTime today = DateTime.Now;
            // The image folder is rebuilt from today's date, the task id, the cycle number and the
            // chip number. Backslashes from GetScanSavePath are swapped for the platform separator
            // so the path also resolves where the separator is '/'.
            string images = Path.GetFullPath(Path.Combine(
                CatalogsMgr.GetScanSavePath(today.Year, today.Month, today.Day, task.TaskId, task.CycleNum).Replace('\\', Path.DirectorySeparatorChar),
                task.ChipNum, CatalogsMgr.FOVImagesFoder));
            Console.WriteLine("Images in {0}:", images);
            // Files are searched recursively and sorted by full path. The Substring drops the
            // folder prefix and one separator, so each file prints as a path relative to the image
            // folder.
            foreach (string file in Directory.GetFiles(images, "*.tif", SearchOption.AllDirectories).OrderBy(f => f))
                Console.WriteLine("  {0}", file.Substring(images.Length + 1));

            mgr.DisConnectAll();
            // The exit code is 0 when the scan finished and 1 when it stopped.
            return ok ? 0 : 1;
        }

        /// <summary>The host's image format of each camera of CAMERA.CFG (the tests hand in the same).</summary>
        public static List<CameraCfgModel> ReadCameraCfgs()
        {
            string cam = DevHelper.Get.CameraCfgName;
            // Each camera enumerated from the camera config yields one model, whose Name is the
            // camera's CamType.
            return CAMHelper.Get.EnumDevice().Values.Select(c =>
            {
                // The camera's cfgTag names its section in the camera config file, and the four
                // integers are read from that section.
                IniMgr.Get.GetIntFromConfig(cam, c.cfgTag, "XResolution", out int x);
                IniMgr.Get.GetIntFromConfig(cam, c.cfgTag, "YResolution", out int y);
                IniMgr.Get.GetIntFromConfig(cam, c.cfgTag, "XOffset", out int xOffset);
                IniMgr.Get.GetIntFromConfig(cam, c.cfgTag, "ExposureTime", out int exposure);
                return new CameraCfgModel { Name = c.CamType, XResolution = x, YResolution = y, XOffset = xOffset, ExposureTime = exposure };
            }).ToList();
        }
    }
}
