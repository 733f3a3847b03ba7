/*
 * Exercises host-side helpers that need no connected instrument: IniMgr reading and writing config
 * files, CatalogsMgr's image save paths, the CyclicBuffer ring, TifFile saving and loading,
 * EncryptionUtils hashing, and LogMgr logging through NLog. Most tests write their own files into
 * the working directory; the first and the missing-section test read the configs that
 * Setup.Configs puts in place. The last argument of IniMgr.Config picks between a config held in
 * memory and one read from disk on every get. An int read from a missing section throws for the
 * shipped config but returns false for the disk-read one.
 */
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
using DataModels;
using Xunit;

namespace BelteVik.Tests
{
    public class HostTests
    {
        public HostTests()
        {
            // xUnit builds a new instance for each test, so the shipped configs are put in place
            // before every test.
            Setup.Configs();
        }

        [Fact]
        public void ShippedConfigValueIsReadThroughIniMgr()
        {
            // These values come from the shipped files, so the asserts change whenever those files
            // do.
            Assert.True(IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "DEV_1", "Name", out string name));
            Assert.Equal("Omics1", name);
            Assert.Equal("MULTIOMICS.CFG", DevHelper.Get.DevCfgName);
            Assert.True(IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevChannelCfgName, "Light_LaserPos", "Value", out double pos));
            Assert.Equal(6, pos);
            // The entry at 1 of EnumDevice's result must carry the same name that was read
            // directly from DEV_1.
            var units = OmicsDevHelper.Get.EnumDevice();
            Assert.Equal("Omics1", units[1].Name);
        }

        [Fact]
        public void WrittenValueReachesTheFileOnDisk()
        {
            string cfgName = "WRITE_TEST.CFG";
            // Two sections with CRLF line ends let the test check that a set in one leaves the
            // other untouched.
            File.WriteAllText(cfgName, "[SCANTASK]\r\nStepFov_mm=0.5\r\n\r\n[OTHER]\r\nKey=1\r\n");
            // true selects the memory-held variant that the comment further down refers to.
            IniMgr.Get.CreateConfig(new IniMgr.Config(cfgName, @".\", true));

            Assert.True(IniMgr.Get.SetDoubleToConfig(cfgName, "SCANTASK", "StepFov_mm", 0.75));

            // Reading the raw lines proves that the value reached the disk and that Key=1 of the
            // other section survived the rewrite.
            string[] lines = File.ReadAllLines(cfgName);
            Assert.Contains("StepFov_mm=0.75", lines);
            Assert.Contains("Key=1", lines);
            // a key the file does not hold is not written by the memory variant
            Assert.False(IniMgr.Get.SetIntToConfig(cfgName, "SCANTASK", "NewKey", 3));
            // The file is checked again, not only the return value.
            Assert.DoesNotContain(File.ReadAllLines(cfgName), l => l.StartsWith("NewKey"));
        }

        [Fact]
        public void MissingSectionIsReportedAsTheCodeReportsIt()
        {
            // For an int, a missing section throws a plain Exception whose message names the
            // section, and an unknown config name throws too.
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
            // Row 2 and column 4 are padded to four digits in the file names, and ExFine adds a
            // subfolder for the JPG.
            var info = new ImageInfo { ChipNum = "C1", rrowIndex = 2, rcolIndex = 4, Year = 2026, Month = 5, Day = 7, Id = "T1", CycleNum = 3, Type = ImageType.ContinueScan, ExFine = @"Fine\" };
            // The path is root, then Scan with the date parts, the Id and the cycle, then the chip
            // and Images folders, and a name starting chip_row_column; only that prefix is
            // checked.
            Assert.StartsWith(Path.Combine("root", @"Scan\2026\5\7\T1\3", "C1", "Images", "C1_0002_0004_"), CatalogsMgr.GetSavePath("root", info));
            string jpg = CatalogsMgr.GetJPGSavePath(info);
            // The JPG lies under the folder GetScanSavePath builds from the same date, Id and
            // cycle, inside ExFine and with no Images folder.
            Assert.StartsWith(CatalogsMgr.GetScanSavePath(2026, 5, 7, "T1", 3) + @"\Fine\C1_0002_0004.", jpg);
            Assert.EndsWith(".jpg", jpg);

            // a config read from disk on every get
            File.WriteAllText("DISK_TEST.CFG", "[A]\r\nKey=x\r\n");
            // false selects the variant that reads the file from disk on every get.
            IniMgr.Get.CreateConfig(new IniMgr.Config("DISK_TEST.CFG", @".\", false));
            Assert.True(IniMgr.Get.GetStringFromConfig("DISK_TEST.CFG", "A", "Key", out string value));
            Assert.Equal("x", value);
            // On this config, a missing key, a missing double and a missing section all return
            // false instead of throwing.
            Assert.False(IniMgr.Get.GetStringFromConfig("DISK_TEST.CFG", "A", "Missing", out value));
            Assert.False(IniMgr.Get.GetDoubleFromConfig("DISK_TEST.CFG", "A", "Missing", out double number));
            Assert.False(IniMgr.Get.GetIntFromConfig("DISK_TEST.CFG", "B", "Key", out int count));

            // a full ring overwrites its oldest item and keeps its count; frames keep their camera type
            var ring = new CyclicBuffer<ImageEventData>(4, 1);
            int lowLoads = 0;
            // Counted so the test can check that the event fires exactly once over all the adds
            // and reads.
            ring.OnBufferLowLoad += () => lowLoads++;
            // The ring holds 4, so adds 5 and 6 overwrite items 1 and 2, and reading oldest first
            // yields 3, 4, 5, 6.
            for (byte n = 1; n <= 6; n++)
                ring.Add(new ImageEventData { imageInfo = new ImageInfo { cameraType = CameraTypeEnum.CAM_WHITE }, data = new[] { n } });
            Assert.Equal(4, ring.UsedCount);
            var got = new List<byte>();
            // TryGet returns false once the ring is empty, which ends the loop.
            while (ring.TryGet(out ImageEventData d))
            {
                got.Add(d.data[0]);
                Assert.Equal(CameraTypeEnum.CAM_WHITE, d.imageInfo.cameraType);
            }
            Assert.Equal(new byte[] { 3, 4, 5, 6 }, got);
            Assert.Equal(1, lowLoads);
        }

        [Fact]
        public void TifFilesReadBackTheirPixelsAndTags()
        {
            // an 8-bit image saved twice through the byte overload, its bit depths set before each save
            var tif = new TifFile();
            byte[] bytes = { 1, 2, 3, 4, 5, 6 };
            // One TifFile object saves twice to the same name, and both saves must succeed with
            // the depths set again each time.
            for (int n = 0; n < 2; n++)
            {
                tif.SetImageBitDepth(8);
                tif.SetBitDepth(8);
                Assert.True(tif.SaveFile(ref bytes, 2, 3, "Tif8.tif"));
            }
            ushort[] pixels = new ushort[0];
            // LoadFile widens the 8-bit bytes to ushort, giving 1 to 6 for the 2 x 3 image.
            Assert.True(new TifFile().LoadFile(ref pixels, "Tif8.tif", out int width, out int height));
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6 }, pixels);

            // hand-made little- and big-endian files: 2 x 2 16-bit pixels at 8 in two strips given as
            // SHORT pairs, the directory at 16, one-valued SSHORT, SLONG and (little-endian) BYTE tags
            foreach (bool bigEndian in new[] { false, true })
            {
                // Each array holds the tag number, the TIFF field type, then the values: width 2,
                // height 2, 16 bits per sample, strip offsets 8 and 12, strip byte counts 4 and 4,
                // then an SSHORT -7, an SLONG 9 and, for little-endian only, a BYTE 5.
                var tags = new List<int[]> { new[] { 256, 3, 2 }, new[] { 257, 3, 2 }, new[] { 258, 3, 16 }, new[] { 273, 3, 8, 12 }, new[] { 279, 3, 4, 4 }, new[] { 64005, 8, -7 }, new[] { 64004, 9, 9 } };
                if (!bigEndian)
                    tags.Add(new[] { 64003, 1, 5 });
                var file = new MemoryStream();
                // put writes the low n bytes of v, low byte first for little-endian and high byte
                // first for big-endian; 42 over 2 bytes becomes 2A 00 or 00 2A, and -7 becomes F9
                // FF or FF F9 because the shift keeps the sign bits.
                Action<long, int> put = (v, n) => { for (int i = 0; i < n; i++) file.WriteByte((byte)(v >> 8 * (bigEndian ? n - 1 - i : i))); };
                // The 8-byte header holds the byte-order mark, the magic 42 and directory offset
                // 16, which comes right after the four 2-byte pixels at offsets 8 to 15.
                put(bigEndian ? 0x4D4D : 0x4949, 2); put(42, 2); put(16, 4);
                foreach (int p in new[] { 1, 2, 3, 4 })
                    put(p, 2);
                put(tags.Count, 2);
                foreach (int[] t in tags)
                {
                    // Value width by type: BYTE takes 1 byte, SLONG 4, and SHORT and SSHORT 2.
                    int size = t[1] == 1 ? 1 : t[1] == 9 ? 4 : 2;
                    put(t[0], 2); put(t[1], 2); put(t.Length - 2, 4);
                    for (int i = 2; i < t.Length; i++)
                        put(t[i], size);
                    // Pads the value field to 4 bytes so each entry is 12 bytes: two SHORTs need
                    // no pad, one SHORT needs 2, one BYTE 3 and one SLONG none.
                    put(0, 4 - size * (t.Length - 2));
                }
                // A next-directory offset of 0 ends the chain.
                put(0, 4);
                File.WriteAllBytes("Hand.tif", file.ToArray());
                Assert.True(new TifFile().LoadFile(ref pixels, "Hand.tif", out width, out height, out var values), bigEndian ? "big-endian" : "little-endian");
                Assert.Equal(new ushort[] { 1, 2, 3, 4 }, pixels);
                // The private tags come back through Tif.TagNum with their signs kept, so the
                // SSHORT reads as -7.
                Assert.Equal(-7, values[Tif.TagNum.Row]);
                Assert.Equal(9, values[Tif.TagNum.Column]);
                if (!bigEndian)
                    Assert.Equal(5, values[Tif.TagNum.Lane]);
            }
        }

        [Fact]
        public void ConfigFileHeldOpenByAReaderIsHashed()
        {
            // The file is then held open by a read-only stream that allows shared reading, and
            // hashing must still succeed.
            Directory.CreateDirectory("HashTest");
            File.WriteAllText(Path.Combine("HashTest", "A.CFG"), "[A]\r\nKey=x\r\n");
            // The file's hash must equal the hash of its text, and the folder overload keys its
            // results by file name.
            string md5 = EncryptionUtils.GenerateStringMD5("[A]\r\nKey=x\r\n");
            using (new FileStream(Path.Combine("HashTest", "A.CFG"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal(md5, EncryptionUtils.GenerateFileMD5(Path.Combine("HashTest", "A.CFG")));
                Assert.Equal(md5, EncryptionUtils.GenerateFileMD5("HashTest", "*.CFG")["A.CFG"]);
            }
        }

        [Fact]
        public void LoggerWritesItsLineIntoTheLogFile()
        {
            // A fresh marker on each run keeps an older log line from satisfying the search.
            string marker = "host-test-" + Guid.NewGuid();
            LogMgr.GetLogger("HostTest").Log(LogSeverityEnum.Info, marker);
            // a name of spaces only is the Default logger
            Assert.Same(LogMgr.GetLogger(), LogMgr.GetLogger("  "));
            // The flush puts the line on disk before the files are read.
            NLog.LogManager.Flush();

            // Every .log file under LogPath is searched, so the test does not depend on which file
            // the HostTest logger writes to.
            var files = Directory.GetFiles(LogMgr.LogPath, "*.log", SearchOption.AllDirectories);
            Assert.Contains(files, f => File.ReadAllText(f).Contains(marker));
        }
    }
}
