using System;
using System.IO;
using System.Linq;
using BelteVik.Control.Helper.Common;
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
        public void LoggerWritesItsLineIntoTheLogFile()
        {
            string marker = "host-test-" + Guid.NewGuid();
            LogMgr.GetLogger("HostTest").Log(LogSeverityEnum.Info, marker);
            NLog.LogManager.Flush();

            var files = Directory.GetFiles(LogMgr.LogPath, "*.log", SearchOption.AllDirectories);
            Assert.Contains(files, f => File.ReadAllText(f).Contains(marker));
        }
    }
}
