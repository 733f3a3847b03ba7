/*
 * Carries per-image metadata such as camera settings, dimensions, date parts and grid indices, and
 * can be duplicated through Clone. ImageEventData.CopyTo clones it, so each buffered event gets
 * its own instance instead of sharing the source's.
 */
using DataModels;
using DataModels.Enums;
using System;

namespace BelteVik.Helper.Common.Utils
{
    [Serializable]
    public class ImageInfo : System.ICloneable
    {
        public string ChipNum { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public ImageType Type { get; set; }
        public int CameraIndex { get; set; }
        public string CameraName { get; set; }
        public int CameraBitsPerPixel { get; set; }
        public int ExposureTime { get; set; }
        public int CameraGain { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public string Id { get; set; }
        public int rowIndex { get; set; }
        public int colIndex { get; set; }
        public int rrowIndex { get; set; }
        public int rcolIndex { get; set; }
        public bool IsSaveToDisk { get; set; }
        public bool IsSaveThumbToDisk { get; set; }

        /// <summary>
        /// New instances default to LineScan, and ExFine and ExName default to empty strings rather
        /// than null.
        /// </summary>
        public CameraTypeEnum cameraType { get; set; } = CameraTypeEnum.LineScan;
        public int CycleNum { get; set; }
        public int SliceIndex { get; set; }
        public int SliceNumber { get; set; }
        public string ExFine { get; set; } = "";
        public string ExName { get; set; } = "";
        /// <summary>
        /// Returns an empty string for every instance, so logs and debug views show no details.
        /// </summary>
        public override string ToString()
        {
            return "";
        }
        /// <summary>
        /// Copies each of the 25 properties into a new instance. The strings are shared references,
        /// which has no effect because strings are immutable.
        /// </summary>
        public object Clone()
        {
            return new ImageInfo()
            {
                Width = this.Width,
                Height = this.Height,
                ChipNum = this.ChipNum,
                Type = this.Type,
                cameraType = this.cameraType,
                CameraName = this.CameraName,
                CameraBitsPerPixel = this.CameraBitsPerPixel,
                ExposureTime = this.ExposureTime,
                CameraGain = this.CameraGain,
                IsSaveToDisk = this.IsSaveToDisk,
                IsSaveThumbToDisk = this.IsSaveThumbToDisk,
                Id = this.Id,
                CameraIndex = this.CameraIndex,
                Year = this.Year,
                Month = this.Month,
                Day = this.Day,
                rcolIndex = this.rcolIndex,
                rrowIndex = this.rrowIndex,
                colIndex = this.colIndex,
                rowIndex = this.rowIndex,
                SliceIndex = this.SliceIndex,
                CycleNum = this.CycleNum,
                SliceNumber = this.SliceNumber,
                ExFine = this.ExFine,
                ExName = this.ExName
            };
        }
    }
}
