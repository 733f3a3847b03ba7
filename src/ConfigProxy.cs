/*
 * Holds a static delegate that other code assigns to supply the list of camera configurations.
 */
using DataModels;
using System;
using System.Collections.Generic;

namespace BelteVik
{
    public class ConfigProxy
    {
        public static Func<List<CameraCfgModel>> ReadCameraCfgs;     

        public ConfigProxy()
        {
        }
    }
}
