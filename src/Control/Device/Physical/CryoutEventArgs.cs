/*
 * Carries one firmware message frame to handlers of the event that this argument type belongs to.
 */
using System;

namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// 角播事件
    /// </summary>
    public class CryoutEventArgs : EventArgs
    {
        /// <summary>
        /// 固件消息帧
        /// </summary>
        public FirmwareMessage fwMsg { get; set; }

        public CryoutEventArgs()
        {

        }

    }


}
