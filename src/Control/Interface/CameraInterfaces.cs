/*
 * Camera contracts. ICamera covers the camera lifecycle, recording, software triggering, exposure,
 * gain, gamma and white balance, and delivers frames through the ImageReceived event and the
 * ImageInfos queue. ICameraControl groups color capture sequences with trigger polarity and
 * exposure timing.
 */
using System.Collections.Generic;

using BelteVik.Control.Helper.Data;
using BelteVik.Helper.Common.Utils;

namespace BelteVik.Control.Interface
{
    public interface ICamera
    {
        string Name { get; }
        int BitsPerPixel { get; }
        int InitialExposureTime_ms { get; }
        float InitialGain { get; }
        float InitialGama { get; }
        int XResolution { get; }
        int YResolution { get; }
        bool IsHardwareTrigger { get; set; }
        double PixelSize { get; }
        ImageInfoQueue ImageInfos { get; }
        void Init();
        void OpenCamera();
        void CloseCamera();
        void StartRecord();
        void StopRecord();
        /// <summary>
        /// info defaults to null, so a trigger can be issued without an ImageInfo.
        /// </summary>
        void SoftTrigger(ImageInfo info = null);
        string GetVersion();
        void SetExposureTime(float ms);
        float GetExposureTime();
        void SetGain(float gainValue);
        float GetGain();
        void SetGamma(float gamaValue);
        float GetGamma();
        event ImageReceiveEventHandle ImageReceived;
        event CameraExposureEndHandle CameraExposureEventHandle;
        bool SetWB(float r, float g, float b);
    }

    public interface ICameraControl
    {
        void CaptureGreenRed();
        void CaptureRedGreen();
        void CaptureRed();
        void CaptureGreen();
        /// <summary>
        /// Exposure and readout are passed here as short values, unlike the float milliseconds
        /// taken by ICamera.SetExposureTime.
        /// </summary>
        void SetCameraExposureAndReadoutTime(short exportTime, short readoutTime);
        /// <summary>
        /// The two SetCameraParameters overloads differ by parameter order and type: a camera byte
        /// plus polarity, or polarity plus a list of exposure times. Each one has a matching Get
        /// overload with out parameters.
        /// </summary>
        void SetCameraParameters(byte camera, SignalPolarity polarity);
        void GetCameraParameters(out byte camera, out SignalPolarity polarity);
        void SetCameraParameters(SignalPolarity polarity, IList<double> exposureTimes);
        void GetCameraParameters(out SignalPolarity polarity, out IList<double> exposureTimes);
    }
}
