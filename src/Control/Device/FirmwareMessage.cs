using System;
using System.Linq;
using BelteVik.Control.Device.Physical;
using BelteVik.Helper.Exceptions;
using BelteVik.Helper.Common;
using System.Runtime.InteropServices;
using System.IO;

namespace BelteVik.Control.Device
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    //---------------------------------------------------------------------------------------------------------------------
    // Encapsulates one frame in the RS485 comm protocol.
    // Knows how to create itself from a framestring of bytes and how to serialize itself into such a string
    //---------------------------------------------------------------------------------------------------------------------
    public class FirmwareMessage
    {
        //Message Types
        public enum FrameTypes : byte { LAUNCH_RESPONSE_RESULT = 1, RESPONSE, RESULT, LAUNCH_RESPONSE, SINGLE_ACK, MULTI_ACK, Command, ReadRequest };
        //PC to Controller (RESPONSE) and  Controller to PC (RESULT) Specific Frames
        public enum ResultMessageTypes : byte { Success = 1, Failed };

        //---- Common
        public enum ErrorTypes : byte { OK = 0, TIMEOUT, INCORRECT_FRAME_TYPE, INCORRECT_OBJECT_UNIT, 
            /// <summary>
            /// Values 0 to 6 follow in order. CRC_FAILED is pinned to 255.
            /// </summary>
            INCORRECT_OPERATION_CODE, INCORRECT_PARAMETER, DUPLICATE_COMMAND, CRC_FAILED = 255 };

        public byte FrameHeader1 { get; }       = HEADER_1;
        public byte FrameHeader2 { get; }       = HEADER_2;

        //TotalLength: this value should exclude FrameHeader1, 2 and CRC bytes
        public UInt16 FrameLength { get; set; } //in number of sent or received bytes
        public FrameTypes FrameType { get; set; } 
        public ushort FrameID { get; set; }
        public byte ObjectUnit { get; set; }
        public byte OperationCode { get; set; }
        public const ushort HEADER = 0x55AA;

        public ErrorTypes? ErrorCode { get; set; } //for  FrameTypes.RESPONSE
        public byte[] OptionalParameters { get; set; }

        public ushort CRCValue { get; set; }
        /// <summary>
        /// Offset 4 skips the two header bytes and the two-byte FrameLength, so the CRC never
        /// covers them.
        /// </summary>
        public const int HEADER_SIZE = 4; // 4 bytes
        // FrameLength counts FrameType, FrameID, ObjectUnit and OperationCode, then the parameters;
        // a laser result carries its two power (DAC) values as 8 optional parameter bytes.
        public const int LEN_OPCODE = 5;
        public const int LEN_OPTIONALPARS_DCNTER_DCODE = 8;
        public const Byte HEADER_1 = 0x55;
        public const Byte HEADER_2 = 0xAA;
        public DateTime TimeStamp { get; set; }

        public byte RetryCount { get; set; }


        //--- CONSTRUCTORS 
        static FirmwareMessage()
        {
            // The static constructor runs once before first use, so the CRC table is ready before
            // any crcFast call below.
            BelteVik.Helper.Common.CRC.crcInit();
            //One-time CRC table initialization
        }

        // used to construct a valid output message
        public FirmwareMessage(FrameTypes msgType, byte unit, byte msgCmd, byte[] parameterByteArry = null)
        {   
            // RESPONSE and RESULT frames come from the controller and are built with the byte[]
            // constructor instead.
            if ((msgType == FrameTypes.RESPONSE) || (msgType == FrameTypes.RESULT))
                throw new Exception("Incorrect constructor for the specifed Message (Frame) Type");
            
            FrameID = 0;
            FrameType = msgType;
            ObjectUnit = unit;
            OperationCode = msgCmd;
            RetryCount = 0;
            ErrorCode = null;
            OptionalParameters = parameterByteArry;
            
            // The frame is serialized once with FrameLength still 0 only to measure it. The 6
            // excludes the two headers, FrameLength and the CRC. For example, 3 parameter bytes
            // give a 14-byte array and FrameLength 8.
            var arr = ToByteArry();
            FrameLength = (UInt16)(arr.Length - 6);
            // ToByteArry writes CRCValue as-is into the last two bytes, so they stay 0 until a CRC
            // is assigned.
            CRCValue = 0;
        }

        public FirmwareMessage(byte[] byteArray)
        {
            // The array starts at FrameType and ends with the CRC. A 10-byte array, with 5 fixed
            // bytes, 3 parameters and the CRC, gives FrameLength 8.
            FrameLength = (UInt16)(byteArray.Length - 2);

            FromByteArray(byteArray);
        }

        public object Clone()
        {
            // Shallow copy: OptionalParameters refers to the same array in the clone and the
            // original.
            return this.MemberwiseClone();
        }

        public override string ToString()
        {
            return Str.Format("FrameType: {0}; FrameID: {1, 5} (0x{2:X4}); ObjectUnit: {3,3}; OperationCode: {4, 3} (0x{5:X2}); Error: {6}; CRC: 0x{7:X4} OPT: '{8}'",
                             FrameType.ToString("G"), FrameID, FrameID, ObjectUnit, OperationCode, OperationCode,
                             ErrorCode.HasValue ? ErrorCode.Value.ToString("G") : "N/A", CRCValue, 
                             OptionalParameters == null ? "NULL" : BitConverter.ToString(OptionalParameters));
        }

        //--------------------------------------------------------------------------------------
        // Generates a frame (a byte array) based on the message object (this class) content
        // Forms a payload (everything in between the CRC and the frame headers) as well, 
        // including the CRC in the last two bytes
        //-------------------------------------------------------------------------------------- 
        public byte[] ToByteArry()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(FrameHeader1);
                writer.Write(FrameHeader2);
                // BinaryWriter writes the ushort fields, including FrameID and CRCValue, low byte
                // first.
                writer.Write(FrameLength);
                writer.Write((byte) FrameType);
                writer.Write(FrameID);
                writer.Write(ObjectUnit);
                writer.Write(OperationCode);
                // The error byte is present only when ErrorCode has a value, which the builder
                // constructor never sets.
                if (ErrorCode.HasValue) writer.Write((byte) ErrorCode.Value);
                if (OptionalParameters != null) writer.Write(OptionalParameters);
                writer.Write(CRCValue);
                return ms.ToArray();
            }
        }

        //--------------------------------------------------------------------------------------
        // Builds a FirmwareMessage object from a frame (received as a byte array)
        // 'bArr' does not include the frame header but comprises everything else 
        //        through the last byte in CRC (included)
        //--------------------------------------------------------------------------------------
        public void FromByteArray(byte[] bArr)
        {
            // The very last frame item, a 2-byte CRC, should have been computed by the firmware
            // and, as we are to assume, is correct. However let us double check it 
            ushort computedCrc = BelteVik.Helper.Common.CRC.crcFast(bArr, bArr.Length - 2);
            ushort receivedCrc = BitConverter.ToUInt16(bArr, bArr.Length - 2);
            // A mismatch throws before any field is read, so a bad frame never yields partial
            // content.
            if (computedCrc != receivedCrc) 
                throw new CrcException(Str.SafeFmt("CRC in the message is: 0x{0:X}, while the computed CRC is: 0x{1}",
                    receivedCrc, computedCrc));

            using (MemoryStream ms = new MemoryStream(bArr))
            using (BinaryReader br = new BinaryReader(ms)) 
            {
                FrameType = (FrameTypes)br.ReadByte();
                FrameID = br.ReadUInt16();
                ObjectUnit = br.ReadByte();
                OperationCode = br.ReadByte();
                switch (FrameType)     // Check what keeps being read
                {
                    // RESPONSE carries one error byte and no parameters. Bytes between it and the
                    // CRC are not read.
                    case FrameTypes.RESPONSE:
                        ErrorCode = (ErrorTypes)br.ReadByte();
                        OptionalParameters = null;
                        break;
                    case FrameTypes.RESULT:
                    case FrameTypes.LAUNCH_RESPONSE:
                    case FrameTypes.LAUNCH_RESPONSE_RESULT:
                        ErrorCode = null;
                        // 7 is the 5 fixed bytes plus the 2 CRC bytes, so exactly the parameters
                        // are read. With no parameters the result is null, not an empty array.
                        OptionalParameters = (bArr.Length > 7 ?  br.ReadBytes(bArr.Length - 7) : null);
                        break;
                    // Unknown frame type values are not rejected. Everything after OperationCode
                    // is ignored.
                    default:
                        ErrorCode = null;
                        OptionalParameters = null;
                        break;
                }
                // After the check above this equals the received CRC.
                CRCValue = computedCrc;
            }
        }


        //---------------------------------------------------------------------
        // For a given message frame (a byte array) forms that frame's payload 
        // (everything in between the CRC and the frame headers) and computes its CRC
        //---------------------------------------------------------------------
        public UInt16 ComputeFrameCRC(byte[] arr)
        {           
            // Drops the first 4 and the last 2 bytes. A 14-byte frame yields an 8-byte payload,
            // the same span FromByteArray checks.
            var payload = new ArraySegment<byte>(arr, HEADER_SIZE, arr.Length - 6).ToArray();
            return BelteVik.Helper.Common.CRC.crcFast(payload, payload.Length); 
        }
    }
}
