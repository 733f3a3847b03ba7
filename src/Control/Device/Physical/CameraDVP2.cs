/*
 * Wraps a camera from the DVP SDK. Init lists the attached cameras and creates a shared cyclic
 * buffer sized from the field of view, Connect opens a camera by user id and registers a static
 * stream callback, and SetCameraSetting puts the camera into software-trigger mono mode and starts
 * streaming. Each SoftTrigger requests a frame, the callback copies it into the buffer, and a
 * background polling thread takes frames out and raises ImagerResultEvent. The buffer, the image
 * size and the camera list are static and shared by every instance, while the handle and the
 * polling thread belong to one instance. Init must run before frames arrive.
 */
using DVPCameraType;
using static DVPCameraType.DVPCamera;
using System;
using BelteVik.Imager;

using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using BelteVik.Helper.Common.Utils;

namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// 将正式部件
    /// 从 CameraDVP 到 CameraDVP2
    /// 此部件正式替代之前临时 TestForm 时留下的代码
    /// </summary>
    public class CameraDVP2
    {
        public static IntPtr m_ptr = new IntPtr();
        /// <summary>
        /// Holds at most 16 listed cameras. Init fills slots from index 0, and any further devices
        /// are ignored.
        /// </summary>
        public static dvpCameraInfo[] m_info = new dvpCameraInfo[16];
        public static int m_CamCount = 0;

        /// <summary>
        /// check cycle buffer
        /// </summary>
        private static CyclicBuffer<AFImagerResult> _CheckCycle = null;
        /// <summary>
        /// These defaults apply only until Init replaces them from the field-of-view settings. With
        /// these values each frame is 2592 × 32 = 82944 bytes.
        /// </summary>
        private static int _imgW = 2592;
        private static int _imgH = 32;

        public void Init()
        {
            try
            {
                dvpStatus status;
                UInt32 index;
                UInt32 cameraCounts = 0;
                dvpCameraInfo info = new dvpCameraInfo();

                // The size is read before the buffer is created, because the buffer slot size and
                // the callback's copy length both use _imgW * _imgH.
                _imgH = AFInfoMgrHelper.Get.FovH;
                _imgW = AFInfoMgrHelper.Get.FovW;

                //枚举设备列表
                status = dvpRefresh(ref cameraCounts);
                // Debug.Assert only fires in debug builds, so release builds rely on the status
                // check below.
                Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                if (status == dvpStatus.DVP_STATUS_OK)
                {
                    // The count restarts at zero on every Init, so a repeated call rebuilds the
                    // list instead of appending to it. Entries that fail are skipped without
                    // leaving a gap.
                    m_CamCount = 0;
                    for (index = 0; index < cameraCounts; index++)
                    {
                        //获取指定相机信息
                        status = DVPCamera.dvpEnum(index, ref info);
                        Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                        if (status == dvpStatus.DVP_STATUS_OK && m_CamCount < m_info.Length)
                        {
                            m_info[m_CamCount] = info;
                            m_CamCount++;
                        }
                    }
                }

                // The buffer is created once, with 50 slots of _imgW * _imgH. A later Init with a
                // different field of view keeps this buffer, but the callback then copies the new
                // size.
                if (_CheckCycle == null)
                {
                    _CheckCycle = new CyclicBuffer<AFImagerResult>(50, _imgW * _imgH);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 获取chechCycle
        /// </summary>
        public CyclicBuffer<AFImagerResult> CheckCycle
        {
            // Returns null until Init has run.
            get
            {
                return _CheckCycle;
            }
        }

        /// <summary>
        /// 检查缓存
        /// </summary>
        private void CheckImages()
        {
            // Each pass takes at most one frame and raises the event on this thread. It then calls
            // DelayUtils.UsDelay(9) before polling again. Clearing _KeepRunning ends the loop
            // after the current pass.
            while (_KeepRunning)
            {
                AFImagerResult afImage = null;
                _CheckCycle.TryGet(out afImage);

                if (afImage != null)
                {
                    ImagerResultEvent?.Invoke(afImage);
                }
                DelayUtils.UsDelay(9);
            }
        }

        /// <summary>
        /// 测试写缓存
        /// </summary>
        public void WriteTest()
        {
        }

        /// <summary>
        /// _KeepRunning is set before Start so the loop does not read false and exit at once. As a
        /// background thread it does not keep the process alive.
        /// </summary>
        private void StartCheckImagesThread()
        {
            CheckImageThread = new Thread(CheckImages);
            CheckImageThread.Name = @"CheckImage";
            CheckImageThread.Priority = ThreadPriority.AboveNormal;
            CheckImageThread.IsBackground = true;
            _KeepRunning = true;
            CheckImageThread.Start();
        }

        /// <summary>
        /// Called by the camera library for each arrived frame. It copies exactly _imgW * _imgH
        /// bytes from the native buffer, so each frame must hold at least that many bytes. The
        /// index is always 0. If _CheckCycle is still null or the copy fails, the exception is
        /// caught and the frame is dropped. The return value is always 0.
        /// </summary>
        public static int _dvpStreamCallback(UInt32 handle, DVPCameraType.dvpStreamEvent _event, IntPtr pContext, ref DVPCameraType.dvpFrame refFrame, IntPtr pBuffer)
        {
            try
            {
                byte[] frameData = new byte[_imgW * _imgH];
                Marshal.Copy(pBuffer, frameData, 0, _imgW * _imgH);

                AFImagerResult af = new AFImagerResult();
                af.pDat = frameData;
                af.imageInfo = new AFImageInfo();
                af.imageInfo.index = 0;
                af.imageInfo.w = _imgW;
                af.imageInfo.h = _imgH;

                _CheckCycle.Add(af);
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Zero means no device is open, and both close paths set it back to zero.
        /// </summary>
        private UInt32 m_handle = 0;
        /// <summary>
        /// Acts as a toggle. With no valid handle it opens the camera and registers the callback.
        /// With a valid handle it stops any running stream and closes the device, so a second call
        /// disconnects.
        /// </summary>
        public void Connect(string userId)
        {
            try
            {
                dvpStatus status;

                if (!IsValidHandle(m_handle))
                {
                    //通过设备名打开
                    status = dvpOpenByUserId(userId, dvpOpenMode.OPEN_NORMAL, ref m_handle);
                    if (status != dvpStatus.DVP_STATUS_OK)
                    {
                        // Resetting the handle makes later IsValidHandle checks see no device
                        // after a failed open.
                        m_handle = 0;
                        throw new Exception("Open the device failed!");
                    }

                    //创建回调函数
                    _proc = _dvpStreamCallback;
                    using (Process curProcess = Process.GetCurrentProcess())
                    {
                        using (curProcess.MainModule)
                        {
                            //注册回调函数，第1个参数表示第1组数据流，第4个参数指向图像缓冲区的指针
                            status = dvpRegisterStreamCallback(m_handle, _proc, dvpStreamEvent.STREAM_EVENT_ARRIVED, m_ptr);
                            Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                        }
                    }

                }
                else
                {
                    dvpStreamState state = dvpStreamState.STATE_STOPED;

                    //获取流状态
                    status = dvpGetStreamState(m_handle, ref state);
                    Debug.Assert(status == dvpStatus.DVP_STATUS_OK);

                    if (state == dvpStreamState.STATE_RUNNING)
                    {
                        //停止流
                        status = dvpStop(m_handle);
                        Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                    }

                    //关闭设备
                    status = dvpClose(m_handle);
                    Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                    m_handle = 0;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A failed validity query counts as invalid, so callers treat it as no device.
        /// </summary>
        private bool IsValidHandle(UInt32 handle)
        {
            bool value = false;
            dvpStatus status = dvpIsValid(handle, ref value);

            if (status == dvpStatus.DVP_STATUS_OK)
            {
                return value;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when no device is open. A busy camera and any other failure raise
        /// exceptions with different messages. The frame itself arrives later through the stream
        /// callback.
        /// </summary>
        public void SoftTrigger(AFImageInfo inf)
        {
            try
            {
                if (IsValidHandle(m_handle))
                {
                    dvpStatus status = dvpTriggerFire(m_handle);

                    if (status == dvpStatus.DVP_STATUS_BUSY)
                    {
                        throw new Exception("相机忙碌...");
                    }

                    if (status != dvpStatus.DVP_STATUS_OK)
                    {
                        throw new Exception("相机错误...");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Loop flag for CheckImages, set by StartCheckImagesThread.
        /// </summary>
        bool _KeepRunning = false;
        /// <summary>
        /// The stream is stopped first so that trigger, format, exposure and ROI are applied to a
        /// stopped stream, and it is restarted at the end. After this call, frames only come when
        /// SoftTrigger fires. Nothing happens without a valid handle.
        /// </summary>
        public void SetCameraSetting(AFCameraSetting setting)
        {
            try
            {
                if (IsValidHandle(m_handle))
                {
                    dvpStatus status;
                    dvpStreamState state = dvpStreamState.STATE_STOPED;

                    //获取流状态
                    status = dvpGetStreamState(m_handle, ref state);
                    Debug.Assert(status == dvpStatus.DVP_STATUS_OK);

                    if (state == dvpStreamState.STATE_RUNNING)
                    {
                        //停止流
                        status = dvpStop(m_handle);
                        Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                    }

                    //设置为触发模式
                    status = DVPCamera.dvpSetTriggerState(m_handle, true);
                    Debug.Assert(status == dvpStatus.DVP_STATUS_OK);

                    //设置为软触发
                    status = dvpSetTriggerSource(m_handle, dvpTriggerSource.SOURCE_SOFTWARE);

                    //设置图像输出格式为BAYER格式
                    status = dvpSetSourceFormat(m_handle, dvpStreamFormat.FORMAT_BYR8);

                    //设置图像目标格式
                    status = dvpSetTargetFormat(m_handle, dvpStreamFormat.FORMAT_MONO);

                    //设置曝光时间
                    DVPCamera.dvpSetExposure(m_handle, setting.exposureTime);
                    Debug.Assert(status == dvpStatus.DVP_STATUS_OK);

                    //设置3通道增益
                    DVPCamera.dvpSetRgbGainState(m_handle, true);
                    // The same gain value is applied to all three channels.
                    DVPCamera.dvpSetRgbGain(m_handle, (float)setting.gain, (float)setting.gain, (float)setting.gain);

                    //设置ROI
                    dvpRegion region = new dvpRegion();
                    // rows and cols give the ROI height and width, and rOffset and cOffset give
                    // its Y and X origin. The callback still copies only _imgW * _imgH bytes from
                    // each frame.
                    region.H = setting.rows;
                    region.W = setting.cols;
                    region.X = setting.cOffset;
                    region.Y = setting.rOffset;
                    DVPCamera.dvpSetRoi(m_handle, region);

                    //设置去频闪模式
                    DVPCamera.dvpSetAntiFlick(m_handle, dvpAntiFlick.ANTIFLICK_DISABLE);

                    //设置手动AEC
                    status = DVPCamera.dvpSetAeOperation(m_handle, dvpAeOperation.AE_OP_OFF);

                    //开启流
                    status = DVPCamera.dvpStart(m_handle);
                    Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private Thread CheckImageThread;

        /// <summary>
        /// Unlike Connect, this does not check IsValidHandle before stopping and closing. It resets
        /// the handle to zero afterwards.
        /// </summary>
        public void DisConnect()
        {
            try
            {
                dvpStatus status;
                dvpStreamState state = dvpStreamState.STATE_STOPED;

                //获取流状态
                status = dvpGetStreamState(m_handle, ref state);
                Debug.Assert(status == dvpStatus.DVP_STATUS_OK);

                if (state == dvpStreamState.STATE_RUNNING)
                {
                    //停止流
                    status = dvpStop(m_handle);
                    Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                }

                //关闭设备
                status = dvpClose(m_handle);
                Debug.Assert(status == dvpStatus.DVP_STATUS_OK);
                m_handle = 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Holds the registered stream callback delegate. Connect assigns it before registration.
        /// </summary>
        DVPCameraType.DVPCamera.dvpStreamCallback _proc;

        /// <summary>
        /// 输出图像
        /// </summary>
        public event AFImagerResultHandler ImagerResultEvent;
    }
}
