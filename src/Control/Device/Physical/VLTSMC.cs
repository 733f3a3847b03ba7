/*
 * Reads and writes the digital and analog pins of a Leadshine controller board through the LTSMC
 * library, behind the IDIO and IAIO interfaces. Connect opens the board as card _ConnectNo at an
 * IP address taken from the device config, and each later library call passes that same card
 * number. DisConnect closes the card and then runs the base teardown.
 */
using System;
using Leadshine;
using BelteVik.Control.Device;
using BelteVik.Control.Helper;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;

namespace BelteVik.Control.Device.Physical
{
    public class VLTSMC : DevBase, IDIO, IAIO
    {

        /// <summary>
        /// Read fresh from the config file on every access, under the section named by _DeviceName,
        /// so a config change takes effect at the next Connect.
        /// </summary>
        string _IPAddress
        {
            get
            {
                string address = "";
                IniMgr.Get.GetStringFromConfig(Helper.Common.DevHelper.Get.DevCfgName, _DeviceName, "IPAddrress", out address);
                return address;
            }
        }
        /// <summary>
        /// Fixed config section name; the constructor's deviceName goes only to the base class.
        /// </summary>
        string _DeviceName = "LTSMC";
        ushort _ConnectNo = 0; //控制卡号码
        public VLTSMC(string deviceName) : base(deviceName)
        {


        }

        public override void Connect()
        {
            try
            {
                // A nonzero return counts as failure; the catch below then leaves Connected false
                // and rethrows.
                short result = LTSMC.smc_board_init(_ConnectNo, 2, _IPAddress, 0);
                if (result != 0)
                {
                    throw new Exception("Connect LTSMC304 Error!");
                }
                base.Connect();
                this.Connected = true;
            }
            catch (Exception e)
            {
                this.Connected = false;
                throw e;
            }
        }

        public override void DisConnect()
        {
            try
            {
                LTSMC.smc_board_close(_ConnectNo);
                base.DisConnect();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public override void Reset()
        {
            throw new NotImplementedException();
        }
        public event DigitalIOEventHandle DigitalIOChanged;

        public bool GetPinInput(int pin)
        {
            try
            {
                short level = LTSMC.smc_read_inbit(_ConnectNo, (ushort)pin);
                // Inverted mapping: a raw level of 0 reports true, and any nonzero level reports
                // false.
                if (level != 0) return false;
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void SetPinOutput(int pinIndex, bool isOn)
        {
            try
            {
                // Converts true to 1 and false to 0 for the library's output level.
                ushort onOff = (ushort)(isOn == true ? 1 : 0);
                short result = LTSMC.smc_write_outbit(_ConnectNo, (ushort)pinIndex, onOff);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public event AnalogIOValueChangedHandle AnalogIOChanged;

        public float? GetAnaPinInput(int pin)
        {
            try
            {
                double value = LTSMC.smc_get_ain(_ConnectNo, (ushort)(pin));
                // Narrows the library's double to float, so the nullable result is never null
                // here.
                return (float)value;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void SetAnaPinOutput(int pinIndex, float value)
        {
            try
            {
                throw new NotImplementedException();
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
