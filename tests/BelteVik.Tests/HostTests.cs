using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using BelteVik.Helper.Config;
using BelteVik.Helper.Loggers;
using BelteVik.Instrument.Helper;
using Xunit;

namespace BelteVik.Tests
{
    public class HostTests
    {
        public HostTests()
        {
            Setup.Configs();
        }

        [Fact]
        public void ShippedConfigValueIsReadThroughIniMgr()
        {
            Assert.True(IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "DEV_1", "Name", out string name));
            Assert.Equal("Omics1", name);
            Assert.Equal("MULTIOMICS.CFG", DevHelper.Get.DevCfgName);
            Assert.True(IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevChannelCfgName, "Light_LaserPos", "Value", out double pos));
            Assert.Equal(6, pos);
            var units = OmicsDevHelper.Get.EnumDevice();
            Assert.Equal("Omics1", units[1].Name);
        }

        [Fact]
        public void WrittenValueReachesTheFileOnDisk()
        {
            string cfgName = "WRITE_TEST.CFG";
            File.WriteAllText(cfgName, "[SCANTASK]\r\nStepFov_mm=0.5\r\n\r\n[OTHER]\r\nKey=1\r\n");
            IniMgr.Get.CreateConfig(new IniMgr.Config(cfgName, @".\", true));

            Assert.True(IniMgr.Get.SetDoubleToConfig(cfgName, "SCANTASK", "StepFov_mm", 0.75));

            string[] lines = File.ReadAllLines(cfgName);
            Assert.Contains("StepFov_mm=0.75", lines);
            Assert.Contains("Key=1", lines);
            // a key the file does not hold is not written by the memory variant
            Assert.False(IniMgr.Get.SetIntToConfig(cfgName, "SCANTASK", "NewKey", 3));
            Assert.DoesNotContain(File.ReadAllLines(cfgName), l => l.StartsWith("NewKey"));
        }

        [Fact]
        public void MissingSectionIsReportedAsTheCodeReportsIt()
        {
            var ex = Assert.Throws<Exception>(() =>
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "NO_SUCH_SECTION", "Key", out int _));
            Assert.Equal("not exsit NO_SUCH_SECTION", ex.Message);
            // the string getter only traces it
            Assert.False(IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "NO_SUCH_SECTION", "Key", out string value));
            Assert.Equal("", value);
            Assert.Throws<Exception>(() => IniMgr.Get.GetIntFromConfig("UNKNOWN.CFG", "A", "B", out int _));
        }

        [Fact]
        public void SavePathsDiskConfigAndCyclicBufferGiveTheRightResults()
        {
            var info = new ImageInfo { ChipNum = "C1", rrowIndex = 2, rcolIndex = 4, Year = 2026, Month = 5, Day = 7, Id = "T1", CycleNum = 3, Type = ImageType.ContinueScan, ExFine = @"Fine\" };
            Assert.StartsWith(Path.Combine("root", @"Scan\2026\5\7\T1\3", "C1", "Images", "C1_0002_0004_"), CatalogsMgr.GetSavePath("root", info));
            string jpg = CatalogsMgr.GetJPGSavePath(info);
            Assert.StartsWith(CatalogsMgr.GetScanSavePath(2026, 5, 7, "T1", 3) + @"\Fine\C1_0002_0004.", jpg);
            Assert.EndsWith(".jpg", jpg);

            // a config read from disk on every get
            File.WriteAllText("DISK_TEST.CFG", "[A]\r\nKey=x\r\n");
            IniMgr.Get.CreateConfig(new IniMgr.Config("DISK_TEST.CFG", @".\", false));
            Assert.True(IniMgr.Get.GetStringFromConfig("DISK_TEST.CFG", "A", "Key", out string value));
            Assert.Equal("x", value);
            Assert.False(IniMgr.Get.GetStringFromConfig("DISK_TEST.CFG", "A", "Missing", out value));
            Assert.False(IniMgr.Get.GetDoubleFromConfig("DISK_TEST.CFG", "A", "Missing", out double number));
            Assert.False(IniMgr.Get.GetIntFromConfig("DISK_TEST.CFG", "B", "Key", out int count));

            // a full ring overwrites its oldest item and keeps its count
            var ring = new CyclicBuffer<ImageEventData>(4, 1);
            int lowLoads = 0;
            ring.OnBufferLowLoad += () => lowLoads++;
            for (byte n = 1; n <= 6; n++)
                ring.Add(new ImageEventData { imageInfo = new ImageInfo(), data = new[] { n } });
            Assert.Equal(4, ring.UsedCount);
            var got = new List<byte>();
            while (ring.TryGet(out ImageEventData d))
                got.Add(d.data[0]);
            Assert.Equal(new byte[] { 3, 4, 5, 6 }, got);
            Assert.Equal(1, lowLoads);
        }

        [Fact]
        public void LoggerWritesItsLineIntoTheLogFile()
        {
            string marker = "host-test-" + Guid.NewGuid();
            LogMgr.GetLogger("HostTest").Log(LogSeverityEnum.Info, marker);
            // a name of spaces only is the Default logger
            Assert.Same(LogMgr.GetLogger(), LogMgr.GetLogger("  "));
            NLog.LogManager.Flush();

            var files = Directory.GetFiles(LogMgr.LogPath, "*.log", SearchOption.AllDirectories);
            Assert.Contains(files, f => File.ReadAllText(f).Contains(marker));
        }
    }
}
