// Stand-in for the LT light/trigger board (firmware) at the far end of the FTDI cable. It reads the
// 0x55AA frames the host writes (CRC-16, poly 0x1021, init 0xFFFF), answers each with an acknowledgement
// (RESPONSE) and, for the requests that return data, a RESULT computed from its registers; trigger
// pulses that a test gives are counted while it is armed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FTD2XX_NET
{
    public class LightTriggerBoard : IDisposable
    {
        private static readonly Dictionary<string, LightTriggerBoard> _attached = new Dictionary<string, LightTriggerBoard>();

        private const byte RESPONSE = 2, RESULT = 3;
        private const byte OK = 0, INCORRECT_OBJECT_UNIT = 3, INCORRECT_OPERATION_CODE = 4, INCORRECT_PARAMETER = 5, CRC_FAILED = 255;
        private const byte GET_BOARD_FW_VERSION = 0x0F, START_TRIGGER = 0x24, STOP_TRIGGER = 0x25, GET_TRIGGER_STATE = 0x27,
            SET_DEBOUNCE = 0x29, GET_DEBOUNCE = 0x2A, GET_TRIGGER_COUNT = 0x50, SET_LASER = 0x22, CHANGE_CAMERA_DIR = 0x53;
        /// <summary>Setting commands: opcode and parameter length. Each one that is read back is read by opcode + 1.</summary>
        private static readonly Dictionary<byte, int> SetLengths = new Dictionary<byte, int>
        {
            { 0x20, 2 }, { SET_LASER, 18 }, { SET_DEBOUNCE, 1 }, { 0x40, 17 }, { 0x42, 25 }, { 0x44, 11 }, { 0x48, 4 },
            { 0x51, 18 }, { CHANGE_CAMERA_DIR, 4 },
        };
        private static readonly byte[] Gets = { 0x21, 0x23, GET_DEBOUNCE, 0x41, 0x43, 0x45, 0x49 };

        private readonly object _lock = new object();
        private readonly List<byte> _fromHost = new List<byte>();
        private readonly List<Tuple<DateTime, byte[]>> _toHost = new List<Tuple<DateTime, byte[]>>();
        private readonly Dictionary<byte, byte[]> _registers = new Dictionary<byte, byte[]>();
        private readonly int[] _counts = new int[10];
        private bool _claimed;

        private LightTriggerBoard(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        /// <summary>Plugs a board in under its FTDI serial number.</summary>
        public static LightTriggerBoard Attach(string serialNumber)
        {
            lock (_attached)
                return _attached[serialNumber] = new LightTriggerBoard(serialNumber);
        }

        /// <summary>Unplugs the board.</summary>
        public void Dispose()
        {
            lock (_attached)
                if (_attached.TryGetValue(SerialNumber, out var b) && b == this)
                    _attached.Remove(SerialNumber);
        }

        internal static string[] SerialNumbers
        {
            get { lock (_attached) return _attached.Keys.ToArray(); }
        }

        internal static LightTriggerBoard Find(string serialNumber)
        {
            lock (_attached)
                return serialNumber != null && _attached.TryGetValue(serialNumber, out var b) ? b : null;
        }

        public string SerialNumber { get; }
        public byte Unit { get; set; } = 0x08;
        public byte Version { get; set; } = 4;
        public Version Firmware { get; set; } = new Version(1, 2, 3);
        /// <summary>Debounce the board measured itself (an input of the test).</summary>
        public byte AutoDebounce { get; set; }
        public bool Armed { get; private set; }
        /// <summary>Milliseconds from a request to its RESULT; a test makes a result come late with it.</summary>
        public int ResultDelay_ms { get; set; } = 2;

        /// <summary>Parameters of the last accepted setting command (null if none came).</summary>
        public byte[] Register(byte opCode)
        {
            lock (_lock)
                return _registers.TryGetValue(opCode, out byte[] r) ? (byte[])r.Clone() : null;
        }

        /// <summary>
        /// One trigger pulse from the stage. Counted while armed: stage trigger, both cameras and the
        /// laser colours of the last SET_LASER (1 green, 2 red, 3 both).
        /// </summary>
        public void Trigger()
        {
            lock (_lock)
            {
                if (!Armed)
                    return;
                int color = _registers.TryGetValue(SET_LASER, out byte[] laser) ? laser[0] : 0;
                _counts[7]++;               // ACS trigger
                _counts[3]++; _counts[4]++; // camera 1 and 2 trigger
                if ((color & 1) != 0) _counts[1]++;
                if ((color & 2) != 0) _counts[2]++;
            }
        }

        internal bool Claim()
        {
            lock (_lock)
            {
                if (_claimed)
                    return false;
                _claimed = true;
                _fromHost.Clear();
                _toHost.Clear();
                return true;
            }
        }

        internal void Release()
        {
            lock (_lock)
                _claimed = false;
        }

        /// <summary>Bytes from the host; each complete frame is handled.</summary>
        internal void Receive(byte[] data, int count)
        {
            lock (_lock)
            {
                _fromHost.AddRange(data.Take(count));
                while (true)
                {
                    int start = 0;
                    while (start + 1 < _fromHost.Count && !(_fromHost[start] == 0x55 && _fromHost[start + 1] == 0xAA))
                        start++;
                    _fromHost.RemoveRange(0, start);
                    if (_fromHost.Count < 4)
                        return;
                    int total = 4 + BitConverter.ToUInt16(new[] { _fromHost[2], _fromHost[3] }, 0) + 2;
                    if (_fromHost.Count < total)
                        return;
                    byte[] frame = _fromHost.GetRange(4, total - 4).ToArray();
                    _fromHost.RemoveRange(0, total);
                    Handle(frame);
                }
            }
        }

        /// <summary>Moves the frames whose time has come into the host's receive queue.</summary>
        internal void Deliver(Queue<byte> rx)
        {
            lock (_lock)
            {
                while (_toHost.Count > 0 && _toHost[0].Item1 <= DateTime.UtcNow)
                {
                    foreach (byte b in _toHost[0].Item2)
                        rx.Enqueue(b);
                    _toHost.RemoveAt(0);
                }
            }
        }

        /// <summary>frame: type, id (2), unit, opcode, parameters, CRC (2).</summary>
        private void Handle(byte[] frame)
        {
            ushort id = BitConverter.ToUInt16(frame, 1);
            byte unit = frame[3], op = frame[4];
            byte[] pars = frame.Skip(5).Take(frame.Length - 7).ToArray();
            if (Crc(frame, frame.Length - 2) != BitConverter.ToUInt16(frame, frame.Length - 2))
            {
                Send(RESPONSE, id, unit, op, new[] { CRC_FAILED }, 0);
                return;
            }
            if (unit != Unit)
            {
                Send(RESPONSE, id, unit, op, new[] { INCORRECT_OBJECT_UNIT }, 0);
                return;
            }
            bool debounce = op == SET_DEBOUNCE || op == GET_DEBOUNCE;
            bool known = SetLengths.ContainsKey(op) || Gets.Contains(op) || op == GET_BOARD_FW_VERSION || op == START_TRIGGER
                || op == STOP_TRIGGER || op == GET_TRIGGER_STATE || op == GET_TRIGGER_COUNT;
            if (!known || (debounce && Version <= 3))
            {
                Send(RESPONSE, id, unit, op, new[] { INCORRECT_OPERATION_CODE }, 0);
                return;
            }
            if (SetLengths.TryGetValue(op, out int len) && pars.Length != len)
            {
                Send(RESPONSE, id, unit, op, new[] { INCORRECT_PARAMETER }, 0);
                return;
            }
            Send(RESPONSE, id, unit, op, new[] { OK }, 0);

            byte[] result = null;
            if (SetLengths.ContainsKey(op))
                _registers[op] = pars;
            if (op == START_TRIGGER || op == STOP_TRIGGER)
                Armed = op == START_TRIGGER;
            else if (op == GET_TRIGGER_STATE)
                result = new[] { (byte)(Armed ? 1 : 0) };
            else if (op == GET_BOARD_FW_VERSION)
                result = new[] { Unit, Version, (byte)Firmware.Major, (byte)Firmware.Minor, (byte)Firmware.Build };
            else if (op == GET_TRIGGER_COUNT || op == CHANGE_CAMERA_DIR)
            {
                var ms = new MemoryStream();
                using (var w = new BinaryWriter(ms))
                    foreach (int c in _counts)
                        w.Write(c);
                result = ms.ToArray();
            }
            else if (Gets.Contains(op))
            {
                byte set = (byte)(op - 1);
                result = _registers.TryGetValue(set, out byte[] r) ? r : new byte[SetLengths[set]];
                if (op == GET_DEBOUNCE)
                    result = new[] { result[0], AutoDebounce };
            }
            if (result != null)
                Send(RESULT, id, unit, op, result, ResultDelay_ms); // the result follows once the command has run
        }

        private void Send(byte type, ushort id, byte unit, byte op, byte[] payload, int afterMs)
        {
            var body = new List<byte> { type, (byte)id, (byte)(id >> 8), unit, op };
            body.AddRange(payload);
            byte[] b = body.ToArray();
            ushort crc = Crc(b, b.Length);
            var frame = new List<byte> { 0x55, 0xAA, (byte)b.Length, (byte)(b.Length >> 8) };
            frame.AddRange(b);
            frame.Add((byte)crc);
            frame.Add((byte)(crc >> 8));
            _toHost.Add(Tuple.Create(DateTime.UtcNow.AddMilliseconds(afterMs), frame.ToArray()));
        }

        private static ushort Crc(byte[] data, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
