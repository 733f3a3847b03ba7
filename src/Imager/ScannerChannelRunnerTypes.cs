/*
 * Holds the scanner runner's shared types: image rotation, one image queued for saving with its
 * info and path, error, scan and task status codes, priming states, and the callbacks for results
 * and completions.
 */
using DataModels;

namespace BelteVik.Imager
{
    public enum ImgRoateType
    {
        ImgRoateType_None,
        ImgRoateType_Left,
        ImgRoateType_Right,

    }

    public struct SaveData
    {
        public OpenCvSharp.Mat img;
        public BelteVik.Helper.Common.Utils.ImageInfo info;
        public string savePath;
    }

    public enum ImagerLastErrorStatus
    {
        /// <summary>
        /// StartTaskFail is 1 and StartOneScanFail follows as 2, while OK is given 0 even though it
        /// is declared last.
        /// </summary>
        ImagerLastErrorStatus_StartTaskFail = 1,
        ImagerLastErrorStatus_StartOneScanFail,

        ImagerLastErrorStatus_OK = 0,
    }

    public enum ImagerOneScanComplteStatus
    {
        ImagerOneScanComplteStatus_OK = 0,
        /// <summary>
        /// Failures are negative, with Fail at -1 and Lost at -2, so any value other than 0 is not
        /// OK.
        /// </summary>
        ImagerOneScanComplteStatus_Lost = -2,
        ImagerOneScanComplteStatus_Fail = -1,
    }

    public enum ImagerTaskRunStatus
    {
        /// <summary>
        /// The values jump from 0 to 3, 4 and 6, so the statuses cannot be treated as a sequence
        /// without gaps.
        /// </summary>
        ReadyTask = 0,
        ReadyOrCompleteOneScan = 3,
        RunningOneScan = 4,
        CompleteTask = 6,
    }

    public enum PrimeStatus
    {
        PrimeStatus_Ready,
        PrimeStatus_Running,
        PrimeStatus_Pause,
        PrimeStatus_Stop,
    }

    public delegate void ImagerResultHandler(ImagerResult result);
    public delegate void ImagerCompleteOneScanEventHandler(ImagerOneScanCompleteInfo inf);
    public delegate void ImagerCompleteTaskEventHandler(ImagerTaskCompleteInfo inf);

}
