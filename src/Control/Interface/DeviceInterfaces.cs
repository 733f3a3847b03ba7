/*
 * Contracts between device managers, drivers and callers. IDevice is the per-device lifecycle and
 * status, and IDevMgr performs the same operations on devices addressed by integer id. Smaller
 * interfaces add analog and digital pins, detection on a named port and baud rate, power
 * switching, firmware board access, SBC control, and resettable statistics.
 */
using System;

using BelteVik.Control.Device;

namespace BelteVik.Control.Interface
{
    public interface IAIO
    {
        /// <summary>
        /// The analog read returns a nullable float, while the digital read returns a plain bool.
        /// </summary>
        float? GetAnaPinInput(int pin);
        void SetAnaPinOutput(int pinIndex, float value);
        event AnalogIOValueChangedHandle AnalogIOChanged;
    }

    public interface IDIO
    {
        bool GetPinInput(int pin);
        void SetPinOutput(int pinIndex, bool isOn);
        event DigitalIOEventHandle DigitalIOChanged;
    }

    public interface IDetectable
    {
        bool Detect(string portname, int baudrate);
    }

    public interface IDevMgr
    {
        bool IsConnected(int devId);
        DeviceStatusEnum DeviceStatus(int devId);
        void Init();
        bool Connect(int devId);
        void ConnectAll();
        void DisConnect(int devId);
        void DisConnectAll();
        void ReConnectAll();
        void ReConnect(int devId);
        IDevice GetDevice(int devId);
        void ResetAll();
        void Reset(int devId);
    }

    public interface IDevice
    {
        void InitializeDevice();
        bool Connected { get; }
        void Connect();
        void DisConnect();
        DeviceStatusEnum DeviceStatus { get; }
        void Reset();
        string DeviceName { get; set; }
        DevProxy GetDevProxy(string Name);
    }

    public interface IDevicePowerOnOff
    {
        void PowerOnOff(DeviceType device, bool isPowerOn);
    }

    public interface IFirmwareBoard
    {
        /// <summary>
        /// BoardID is a settable byte, while GetBoardID and BoardVersion are read-only nullable
        /// bytes.
        /// </summary>
        byte BoardID { get; set; }
        byte? GetBoardID { get; }
        byte? BoardVersion { get; }
        Version FirmwareVersion { get; }
        void GetBoardandFWInfo();
        /// <summary>
        /// BootLoad and Jump take a ulong address and report their result as a bool.
        /// </summary>
        bool BootLoad(string file, ulong address);
        bool Jump(ulong address);
    }

    public interface IFirmwareVersion
    {
        string GetFirmwareVersion();
    }

    public interface ISBC
    {
        uint GetBoardValue(uint boardID);
        void SendCPUTemp();
        void SBCShutdown();
        void SBCReboot();
    }

    /// <summary>
    /// Because IStats extends ICloneable, implementations must also supply Clone, which returns
    /// object.
    /// </summary>
    public interface IStats : ICloneable
    {
        string Category { get; set; }
        string Description { get; set; }
        string Results { get; }
        void Reset();
    }
}
