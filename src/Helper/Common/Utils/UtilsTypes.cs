/*
 * IPreAlloction<T> pairs preallocation by byte count with copying into a T. The enums give image
 * capture kinds and message severities.
 */
namespace BelteVik.Helper.Common.Utils
{
    public interface IPreAlloction<T>
    {
        void PreAllocate(int bytes);
        void CopyTo(T dst);
    }

    public enum ImageType : int
    {
        SingelSnap = 1,
        ContinueScan = 2,
    }

    public enum MsgSeverity : int
    {
        Unknown = 0,
        Information = 1,
        Alert = 2,
        Warning = 3,
        Error = 4,
    }
}
