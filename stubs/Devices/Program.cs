// Runs every serial device stand-in on its pseudo-terminal, linked in the working directory where
// the device config (MULTIOMICS.CFG, or the file named as the first argument) points each
// section's PortName, until SIGTERM or SIGINT; then removes the links.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Unix;
using Mono.Unix.Native;

namespace BelteVik.Stubs.Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string cfg = args.Length > 0 ? args[0] : "MULTIOMICS.CFG";
            var devices = new List<PtyDevice>
            {
                new Mc600(PortName(cfg, "MC600")),
                new CniLaser(PortName(cfg, "CNILASER")),
                new CniInfrared(PortName(cfg, "CNIINFRARED")),
                new CubeLed(PortName(cfg, "CUBE")),
                new CavroPump(PortName(cfg, "SP")),
                new IdexValve(PortName(cfg, "SV")),
            };
            foreach (var device in devices)
                Console.WriteLine("{0} on {1}", device.GetType().Name, device.Link);
            Console.WriteLine("ready");
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
            foreach (var device in devices)
                device.Dispose();
            return 0;
        }

        /// <summary>The PortName key of an INI section.</summary>
        public static string PortName(string cfg, string section)
        {
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(cfg))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                    inSection = line == "[" + section + "]";
                else if (inSection && line.StartsWith("PortName="))
                    return line.Substring("PortName=".Length).Trim();
            }
            throw new InvalidDataException("no PortName in [" + section + "] of " + cfg);
        }
    }
}
