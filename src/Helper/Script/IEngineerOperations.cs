/*
 * Lets engineer scripts list plugin hardware by name and fetch one device object by its name.
 */
using System.Collections.Generic;

namespace BelteVik.Helper.Script
{
    public interface IEngineerOperations
    {
        IReadOnlyDictionary<string, object> EnumeratePluginHardware();

        object GetDeviceObject(string objName);
    }
}
