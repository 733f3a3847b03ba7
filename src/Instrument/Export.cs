/*
 * Declares global event callbacks, both without and with arguments.
 */
namespace BelteVik.Instrument
{
    public delegate void GlobalEventHandle();

    public delegate void GlobalEventHandleEx(GlobalEventArgs args);
}
