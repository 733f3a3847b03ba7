// Stand-in for the CNI infrared light source on its serial line, as VCNIForWELDEZOInfrared talks to
// it. A frame is 0x55, 0xAA, length n, n-2 payload bytes, checksum (low byte of the sum from the
// length byte to the last payload byte). Payload 0x00 s switches the light (1 on, 0 off); payload
// 0x03 hi lo sets its power. An accepted frame is answered by repeating it; a frame with a wrong
// checksum or an unknown payload is not answered.
using System.Collections.Generic;

namespace BelteVik.Stubs.Devices
{
    public class CniInfrared : PtyDevice
    {
        public bool On;
        public int Power;

        private readonly List<byte> _frame = new List<byte>();

        public CniInfrared(string link) : base(link) { }

        protected override void Receive(byte b)
        {
            if ((_frame.Count == 0 && b != 0x55) || (_frame.Count == 1 && b != 0xAA))
            {
                _frame.Clear();
                return;
            }
            _frame.Add(b);
            if (_frame.Count < 3 || _frame.Count < _frame[2] + 2)
                return;
            byte[] f = _frame.ToArray();
            _frame.Clear();

            int sum = 0;
            for (int i = 2; i < f.Length - 1; i++)
                sum += f[i];
            if (f[f.Length - 1] != (byte)sum)
                return;
            if (f.Length == 6 && f[3] == 0x00 && f[4] <= 1)
                On = f[4] == 1;
            else if (f.Length == 7 && f[3] == 0x03)
                Power = f[4] << 8 | f[5];
            else
                return;
            Send(f);
        }
    }
}
