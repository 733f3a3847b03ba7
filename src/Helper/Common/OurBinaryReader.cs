/*
 * Extends BinaryReader so that integer and double reads can switch to big-endian byte order
 * through a public flag. When the flag is set, each override reads the value's raw bytes, reverses
 * them and converts them with BitConverter; otherwise it calls the base reader.
 */
using System;
using System.IO;

namespace BelteVik.Helper.Common {
  public class OurBinaryReader : BinaryReader {

    /// <summary>
    /// Can be changed between reads. It affects only the six overrides below.
    /// </summary>
    public bool isBigEndian = false;

    public OurBinaryReader(Stream stream) : base(stream) { }

    /// <summary>
    /// Reverses in place and returns the same array instance.
    /// </summary>
    private byte[] reverse(byte[] b) {
      Array.Reverse(b);
      return b;

    }

    public override int ReadInt32() {
      // Near the end of the stream, ReadBytes can return fewer than four bytes, and then
      // BitConverter throws instead of the base reader's end-of-stream error.
      if (isBigEndian)
        return BitConverter.ToInt32(reverse(ReadBytes(4)), 0);
      return base.ReadInt32();
    }

    public override short ReadInt16() {
      if (isBigEndian)
        return BitConverter.ToInt16(reverse(ReadBytes(2)), 0);
      return base.ReadInt16();
    }

    public override Int64 ReadInt64() {
      if (isBigEndian)
        return BitConverter.ToInt64(reverse(ReadBytes(8)), 0);
      return base.ReadInt64();
    }


    public override ushort ReadUInt16() {
      if (isBigEndian)
        return BitConverter.ToUInt16(reverse(ReadBytes(2)), 0);
      return base.ReadUInt16();
    }

    public override uint ReadUInt32() {
      if (isBigEndian)
        return BitConverter.ToUInt32(reverse(ReadBytes(4)), 0);
      return base.ReadUInt32();
    }

    public override double ReadDouble() {
      if (isBigEndian)
        return BitConverter.ToDouble(reverse(ReadBytes(8)), 0);
      return base.ReadDouble();
    }
  }
}
