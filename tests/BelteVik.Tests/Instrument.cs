using System;
using System.Collections.Generic;
using System.Linq;
using BelteVik.Control.Device;
using BelteVik.Control.Helper;
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Config;
using BelteVik.Imager;
using BelteVik.Instrument;
using BelteVik.Instrument.Helper;
using BelteVik.Stubs.Devices;
using DataModels;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// The instrument as the host brings it up, in the example's order: the serial device
    /// stand-ins on their configured ports, the shipped configs, the camera formats and the chip
    /// size handed in, then OmicsMgr.Init and ConnectAll. Brought up once for the tests of the
    /// "Instrument" collection and brought up again when a test left it down; taken down after
    /// them, so that the ports and cameras are free for the other tests.
    /// </summary>
    internal static class Instrument
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, PtyDevice> _devices = new Dictionary<string, PtyDevice>();

        public static Mc600 Mc600 => (Mc600)_devices["MC600"];
        public static CniLaser Laser => (CniLaser)_devices["CNILASER"];
        public static CubeLed Led => (CubeLed)_devices["CUBE"];
        public static CavroPump Pump => (CavroPump)_devices["SP"];

        public const int UnitId = 1;

        /// <summary>The connected unit.</summary>
        public static OmicsDevice Unit
        {
            get
            {
                lock (_lock)
                {
                    OmicsDevice dev = OmicsMgr.Get.GetOmicsDevice(UnitId);
                    if (dev != null && dev.Connected && _devices.Values.All(d => d.OwnsLink))
                        return dev;
                    StartHost();
                    OmicsMgr.Get.Init();
                    OmicsMgr.Get.ConnectAll();
                    return OmicsMgr.Get.GetOmicsDevice(UnitId);
                }
            }
        }

        /// <summary>The host's part before Init: configs, hooks, chip size, and each device on its port.</summary>
        public static void StartHost()
        {
            lock (_lock)
            {
                Setup.Configs();
                ConfigProxy.ReadCameraCfgs = Example.Program.ReadCameraCfgs;
                GlobalStatusMgr.Get.GlobalChipSizeType = ChipSizeType.ChipSizeType_S13;
                Start("MC600", port => new Mc600(port));
                Start("CNILASER", port => new CniLaser(port));
                Start("CUBE", port => new CubeLed(port));
                Start("SP", port => new CavroPump(port));
            }
        }

        /// <summary>Closes the unit's serial ports and cameras and disconnects it, then stops the devices.</summary>
        public static void ShutDown()
        {
            lock (_lock)
            {
                OmicsDevice unit = OmicsMgr.Get.GetOmicsDevice(UnitId);
                if (unit != null)
                {
                    foreach (DevProxy proxy in new[] { unit.MC600, unit.SP, unit.SCLED, unit.CNILaser })
                        proxy.DisConnect();
                }
                ImagerServer.Get.ShutDown();
                OmicsMgr.Get.DisConnectAll();
                foreach (PtyDevice d in _devices.Values)
                    d.Dispose();
                _devices.Clear();
            }
        }

        private static void Start(string section, Func<string, PtyDevice> create)
        {
            if (_devices.TryGetValue(section, out PtyDevice old) && old.OwnsLink)
                return;
            old?.Dispose();
            _devices[section] = create(Port(section));
        }

        private static string Port(string section)
        {
            IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, section, "PortName", out string port);
            return port;
        }
    }

    [CollectionDefinition("Instrument")]
    public class InstrumentCollection : ICollectionFixture<InstrumentFixture>
    {
    }

    public sealed class InstrumentFixture : IDisposable
    {
        public void Dispose()
        {
            Instrument.ShutDown();
        }
    }
}
