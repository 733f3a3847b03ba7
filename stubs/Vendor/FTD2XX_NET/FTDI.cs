// Stand-in for the FTDI D2XX .NET wrapper (FTD2XX_NET.FTDI), which is not served: a device is opened by
// its serial number, and its bytes go to and come from the board attached under that number
// (LightTriggerBoard).
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK = 0, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }
        public enum FT_DEVICE { FT_DEVICE_BM, FT_DEVICE_232H }
        public enum FT_DATA_BITS : byte { FT_BITS_8 = 8 }
        public enum FT_STOP_BITS : byte { FT_STOP_BITS_1 = 0 }
        public enum FT_PARITY : byte { FT_PARITY_NONE = 0 }
        public enum FT_FLOW_CONTROL : ushort { FT_FLOW_RTS_CTS = 0x0100 }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
            public FT_DEVICE Type;
        }

        public class FT232H_EEPROM_STRUCTURE
        {
            public string SerialNumber;
        }

        private LightTriggerBoard _board;
        private readonly Queue<byte> _rx = new Queue<byte>();
        private uint _readTimeout;

        public bool IsOpen => _board != null;

        public FT_STATUS GetNumberOfDevices(ref uint devCount)
        {
            devCount = (uint)LightTriggerBoard.SerialNumbers.Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[] serials = LightTriggerBoard.SerialNumbers;
            for (int i = 0; i < devicelist.Length && i < serials.Length; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = serials[i], Type = FT_DEVICE.FT_DEVICE_232H };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            LightTriggerBoard board = LightTriggerBoard.Find(serialnumber);
            if (board == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            if (!board.Claim())
                return FT_STATUS.FT_DEVICE_NOT_OPENED; // opened by another handle
            lock (_rx)
                _rx.Clear();
            _board = board;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (_board == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            _board.Release();
            _board = null;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// This stub ignores baud rate, data characteristics and flow control and only reports
        /// whether a board is open, unlike the D2XX wrapper, which configures the device with them.
        /// </summary>
        public FT_STATUS SetBaudRate(uint baudRate) => Status();
        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS dataBits, FT_STOP_BITS stopBits, FT_PARITY parity) => Status();
        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL flowControl, byte xon, byte xoff) => Status();

        public FT_STATUS GetLatency(ref byte latency)
        {
            // The latency here is a fixed 16, whereas the D2XX wrapper reads the device's latency
            // timer.
            latency = 16;
            return Status();
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            _readTimeout = readTimeout;
            return Status();
        }

        public FT_STATUS GetDeviceType(ref FT_DEVICE deviceType)
        {
            // This stub always gives FT232H, whereas the D2XX wrapper reports the type of the
            // opened device.
            deviceType = FT_DEVICE.FT_DEVICE_232H;
            return Status();
        }

        public FT_STATUS ReadFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h)
        {
            LightTriggerBoard board = _board;
            if (board == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            // This stub fills only SerialNumber, whereas the D2XX wrapper reads every field of the
            // EEPROM.
            ee232h.SerialNumber = board.SerialNumber;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            LightTriggerBoard board = _board;
            if (board == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            board.Receive(dataBuffer, numBytesToWrite);
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            LightTriggerBoard board = _board;
            if (board == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (_rx)
            {
                board.Deliver(_rx);
                rxQueue = (uint)_rx.Count;
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>Waits up to the read timeout for numBytesToRead bytes and returns those that came.</summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            Stopwatch sw = Stopwatch.StartNew();
            numBytesRead = 0;
            while (true)
            {
                LightTriggerBoard board = _board;
                if (board == null)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                lock (_rx)
                {
                    board.Deliver(_rx);
                    while (numBytesRead < numBytesToRead && _rx.Count > 0)
                        dataBuffer[numBytesRead++] = _rx.Dequeue();
                }
                if (numBytesRead == numBytesToRead || sw.ElapsedMilliseconds >= _readTimeout)
                    return FT_STATUS.FT_OK;
                Thread.Sleep(1);
            }
        }

        private FT_STATUS Status() => _board == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
    }
}
