/*
 * An internal class with only an empty constructor and no state.
 */
using BelteVik.Helper.Config;
namespace BelteVik.Driver
{
    class ActBase
    {
        public ActBase()
        {
        }
    }
}
