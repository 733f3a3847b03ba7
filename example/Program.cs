using System;
using BelteVik.Instrument.Helper;

namespace BelteVik.Example
{
    /// <summary>
    /// The host's part: registers the shipped configs and lists the units of SYSTEM_MULTI.CFG.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            OmicsDevHelper.Get.PreCreateConfig();
            var units = OmicsDevHelper.Get.EnumDevice();
            Console.WriteLine("Units in SYSTEM_MULTI.CFG: {0}", units.Count);
            foreach (var unit in units.Values)
                Console.WriteLine("  [{0}] {1} simulated={2}", unit.Id, unit.Name, unit.IsSimulated);
            Console.WriteLine("OmicsMgr.Init and ConnectAll are not part of this build yet.");
            return 0;
        }
    }
}
