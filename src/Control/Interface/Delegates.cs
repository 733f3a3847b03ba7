/*
 * Callback signatures for the device interfaces' events. Each takes one event-args object, except
 * CameraExposureEndHandle, which takes none, and ImageReceiveDelegate, which takes a raw byte
 * array.
 */
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Common.Utils;

namespace BelteVik.Control.Interface
{
    public delegate void AnalogIOEventHandle(AnalogIOEventArgs args);
    public delegate void AnalogIOValueChangedHandle(AnalogIOValueArgs args);
    public delegate void CameraExposureEndHandle();
    public delegate void DigitalIOEventHandle(DigitalIOEventArgs args);
    public delegate void DigitalOutEventHandle(DigitalOutEventArgs args);
    public delegate void ImageReceiveDelegate(byte[] imageData);
    public delegate void ImageReceiveEventHandle(ImageEventData args);
    public delegate void InvalidTriggerEventHanle(InvalidTriggerEventArgs args);
}
