// Stand-in for the CNI-SPCAC-01-A multi-channel laser control module (488, 532 and 638 nm) on its
// serial line, as VCNIForWELDEZOLaser talks to it. A command is 8 bytes: 0x53, 0x08, channel,
// 1 = write / 0 = read, two parameter bytes, checksum (low byte of the sum of bytes 0-5), 0x0D.
// Channels 0x01-0x03 hold each colour's power in percent (0-100), 0x11-0x13 its switch (1 on,
// 0 off). A write answers 9 bytes: 0x41, 0x09, channel, 0x01, "OK!" or "ERR", checksum of bytes
// 0-6, 0x0D. A read answers 12 bytes: 0x41, 0x0C, channel, 0x00, the value in six bytes high
// first, checksum of bytes 0-9, 0x0D.
using System.Collections.Generic;

namespace BelteVik.Stubs.Devices
{
    public class CniLaser : PtyDevice
    {
        /// <summary>Power in percent of each colour: 0 = 488 nm (blue), 1 = 532 (green), 2 = 638 (red).</summary>
        public readonly int[] Power = new int[3];
        public readonly bool[] On = new bool[3];

        private readonly List<byte> _frame = new List<byte>();

        public CniLaser(string link) : base(link) { }

        protected override void Receive(byte b)
        {
            if (_frame.Count == 0 && b != 0x53)
                return;
            _frame.Add(b);
            if (_frame.Count < 8)
                return;
            byte[] f = _frame.ToArray();
            _frame.Clear();

            byte channel = f[2];
            int colour = (channel & 0x0f) - 1, kind = channel >> 4, value = f[4] << 8 | f[5];
            bool ok = f[1] == 0x08 && f[7] == 0x0d && f[6] == Sum(f, 6) && colour >= 0 && colour < 3 && kind < 2;
            if (ok && f[3] == 0x00)
            {
                int v = kind == 0 ? Power[colour] : (On[colour] ? 1 : 0);
                var reply = new byte[] { 0x41, 0x0C, channel, 0x00, 0, 0, (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v, 0, 0x0d };
                reply[10] = Sum(reply, 10);
                Send(reply);
                return;
            }
            if (ok && f[3] == 0x01 && kind == 0 && value <= 100)
                Power[colour] = value;
            else if (ok && f[3] == 0x01 && kind == 1 && value <= 1)
                On[colour] = value == 1;
            else
                ok = false;
            var status = new byte[] { 0x41, 0x09, channel, 0x01, 0, 0, 0, 0, 0x0d };
            (status[4], status[5], status[6]) = ok ? ((byte)'O', (byte)'K', (byte)'!') : ((byte)'E', (byte)'R', (byte)'R');
            status[7] = Sum(status, 7);
            Send(status);
        }

        private static byte Sum(byte[] bytes, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
                sum += bytes[i];
            return (byte)sum;
        }
    }
}
