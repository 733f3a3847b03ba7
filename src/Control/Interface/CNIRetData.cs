/*
 * Holds an error type, six raw data bytes and a command channel as plain fields.
 */
namespace BelteVik.Control.Interface
{
    public class CNIRetData
    {
        public CNIErrType errType;
        public byte data1;
        public byte data2;
        public byte data3;
        public byte data4;
        public byte data5;
        public byte data6;
        public CNICmdChannel cmChannel;
    }
}
