using BelteVik.Helper.Communication.Serial;
using BelteVik.Helper.Config;
using MCAxis = BelteVik.Control.Helper.MC600Axis;
namespace BelteVik.Driver
{
    /// <summary>
    /// Has no members and no constructor work.
    /// </summary>
    class ActBase
    {
        public ActBase()
        {
        }
    }
}
