/*
 * Drives the green channel of the laser behind the CNILaser proxy of device 1. The Cy5 and FITC
 * light classes look up the same proxy name and use the red and blue channels.
 */
using System;
using BelteVik.Control.Interface;
using BelteVik.Control.Channel;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Device;

namespace BelteVik.Instrument.Channel
{
    public class LightDevTRIC : IChannelLightOper
    {
        private DevProxy _Light = null;

        /// <summary>
        /// The proxy is looked up once. When device 1 is absent, the early return leaves _Light
        /// null, and each method then throws instead of acting.
        /// </summary>
        public LightDevTRIC()
        {
            IDevice dev = OmicsMgr.Get.GetDevice(1);
            if (dev == null)
                return;
            _Light = dev.GetDevProxy("CNILaser");
        }

        public void LightOff()
        {
            try
            {
                if (_Light != null)
                {
                    _Light.Get<ILaser>().CloseLaser(CNILaserColorChannel.CNILaserColorChannel_Green);
                }
                else
                {
                    throw new Exception("not found CNILaser device");
                }
            }
            catch (Exception ex)
            {
                // Both the missing-device exception and laser errors are passed on to the caller.
                throw ex;
            }
        }


        public void LightOn()
        {
            try
            {
                if (_Light != null)
                {
                    _Light.Get<ILaser>().OpenLaser(CNILaserColorChannel.CNILaserColorChannel_Green);
                }
                else
                {
                    throw new Exception("not found CNILaser device");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// percent is cast to int before it reaches the laser, so 33.3 becomes 33 and -0.2 becomes
        /// 0.
        /// </summary>
        public void SetPower(double percent)
        {
            try
            {
                if (_Light != null)
                {
                    _Light.Get<ILaser>().SetPower(CNILaserColorChannel.CNILaserColorChannel_Green, (int)percent);
                }
                else
                {
                    throw new Exception("not found CNILaser device");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
