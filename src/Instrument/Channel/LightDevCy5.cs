/*
 * Drives the red channel of the laser behind the CNILaser proxy of device 1. The FITC and TRIC
 * light classes look up the same proxy name and use the blue and green channels.
 */
using System;
using BelteVik.Control.Interface;
using BelteVik.Control.Channel;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Device;

namespace BelteVik.Instrument.Channel
{
    public class LightDevCy5 : IChannelLightOper
    {
        private DevProxy _Light = null;
        /// <summary>
        /// The proxy is looked up once. When device 1 or the proxy is missing, _Light stays null
        /// and each method throws instead of acting.
        /// </summary>
        public LightDevCy5()
        {
            IDevice dev = OmicsMgr.Get.GetDevice(1);
            if (dev != null)
            {
                _Light = dev.GetDevProxy("CNILaser");
            }
        }

        public void LightOff()
        {
            try
            {
                if (_Light != null)
                {
                    _Light.Get<ILaser>().CloseLaser(CNILaserColorChannel.CNILaserColorChannel_Red);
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
                    _Light.Get<ILaser>().OpenLaser(CNILaserColorChannel.CNILaserColorChannel_Red);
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
        /// percent is cast to int before it reaches the laser, so 12.7 becomes 12 and -0.5 becomes
        /// 0.
        /// </summary>
        public void SetPower(double percent)
        {
            try
            {
                if (_Light != null)
                {
                    _Light.Get<ILaser>().SetPower(CNILaserColorChannel.CNILaserColorChannel_Red, (int)percent);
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
