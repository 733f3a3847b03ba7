/*
 * Drives the bright-field light through the SCLED proxy of device 1, turning it on, off, or to a
 * given intensity.
 */
using System;
using BelteVik.Control.Interface;
using BelteVik.Control.Channel;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Device;

namespace BelteVik.Instrument.Channel
{
    public class LightDevBrightField : IChannelLightOper
    {
        private DevProxy _Light = null;
        /// <summary>
        /// The proxy is looked up once here. If device 1 or the proxy is absent, _Light stays null
        /// and every later call throws.
        /// </summary>
        public LightDevBrightField()
        {
            IDevice dev = OmicsMgr.Get.GetDevice(1);
            if (dev != null)
            {
                _Light = dev.GetDevProxy("SCLED");
            }
        }

        public void LightOff()
        {
            try
            {
                if (_Light != null)
                {
                    _Light.Get<ILED>().LightOff();
                }
                else
                {
                    throw new Exception("not found SCLED device");
                }
            }
            catch (Exception ex)
            {
                // Both the missing-device exception and any error from the LED reach the caller.
                throw ex;
            }
        }


        public void LightOn()
        {
            try
            {
                if (_Light != null)
                {
                    _Light.Get<ILED>().LightOn();
                }
                else
                {
                    throw new Exception("not found SCLED device");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// The cast truncates toward zero, so 55.9 becomes intensity 55.
        /// </summary>
        public void SetPower(double percent)
        {
            try
            {
                if (_Light != null)
                {
                    _Light.Get<ILED>().SetIntensity((int)percent);
                }
                else
                {
                    throw new Exception("not found SCLED device");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
