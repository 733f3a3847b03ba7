/*
 * Keeps one process-wide registry that maps each channel type to its imager operator and tracks
 * which operator is current. SwitchChannel picks the operator, optionally loads new slide
 * positions into it, then runs its status switch. The light and camera calls afterwards go to
 * whichever operator was picked last, so a channel must be selected before they are used.
 */
using DataModels;
using System;
using System.Collections.Generic;
using System.Threading;
using BelteVik.Control.Channel;


namespace BelteVik.Instrument.Channel
{
    public class ChannelMgr
    {
        /// <summary>
        /// Created on first access to Get; the constructor is private, so this is the only
        /// instance.
        /// </summary>
        private static ChannelMgr _Instance = null;
        private static volatile object lockObj = new object();

        private ushort _LastErrCode = 0;
        private Thread _SwitchChannelThread = null;

        /// <summary>
        /// Filled once by InitChannel. SwitchChannel checks ContainsKey first, so an unregistered
        /// type is reported with its own message rather than a KeyNotFoundException.
        /// </summary>
        private Dictionary<ChannelType, ChannelOperatorBase> channelOperatorsDic = new Dictionary<ChannelType, ChannelOperatorBase>();
        /// <summary>
        /// Null until a successful SwitchChannel, and reset to null when SwitchChannel gets an
        /// unregistered type.
        /// </summary>
        private ChannelOperatorBase currentChannelOper = null;

        private ChannelMgr()
        {
            InitChannel();
        }
        /// <summary>
        /// Makes at most one 300 ms Join on the switch thread, then lets finalization go on.
        /// </summary>
        ~ChannelMgr()
        {
            if (_SwitchChannelThread != null)
            {
                DateTime waitStart = DateTime.UtcNow;
                while (_SwitchChannelThread.Join(300) || (DateTime.UtcNow - waitStart).TotalMilliseconds > 1500)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two racing first callers from both constructing it.
        /// </summary>
        public static ChannelMgr Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (lockObj)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new ChannelMgr();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// 初始化光通道
        /// </summary>
        void InitChannel()
        {
            DevBrightFieldImager devBrightFieldImager = new DevBrightFieldImager();
            DevFITCImager devFITCImager = new DevFITCImager();
            DevTRICImager devTRICImager = new DevTRICImager();
            DevCy5Imager devCy5Imager = new DevCy5Imager();
            DevPreviewImager devPreviewImager = new DevPreviewImager();

            // AF488 is served by the DevTRICImager instance. Add would throw on a repeated key;
            // InitChannel runs only once, from the private constructor.
            channelOperatorsDic.Add(ChannelType.ChannelType_BrightField, devBrightFieldImager);
            channelOperatorsDic.Add(ChannelType.ChannelType_FITC, devFITCImager);
            channelOperatorsDic.Add(ChannelType.ChannelType_AF488, devTRICImager);
            channelOperatorsDic.Add(ChannelType.ChannelType_Cy5, devCy5Imager);
            channelOperatorsDic.Add(ChannelType.ChannelType_Preview, devPreviewImager);
        }


        /// <summary>
        /// Needs a current channel; with none selected, the member access throws
        /// NullReferenceException.
        /// </summary>
        public ChannelCameraInfo GetCamInfo()
        {
            return currentChannelOper.CameraOper.GetCamInfo();
        }
        public CameraTypeEnum GetCamTypeIndex()
        {
            return currentChannelOper.CameraOper.GetCamTypeIndex();
        }
        public ushort GetLastErrCode()
        {
            return _LastErrCode;
        }

        /// <summary>
        /// Unlike LightOn and SetPower, failures here, including having no current channel, are
        /// only written to the trace and never reach the caller.
        /// </summary>
        public void LightOff()
        {
            try
            {
                if (currentChannelOper != null)
                {
                    currentChannelOper.LightOper.LightOff();
                    System.Diagnostics.Trace.WriteLine("关灯");
                }
                else
                {
                    throw new Exception("CurDevImager is null");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        }


        public void LightOn()
        {
            try
            {
                if (currentChannelOper != null)
                {
                    currentChannelOper.LightOper.LightOn();
                    System.Diagnostics.Trace.WriteLine("开灯");
                }
                else
                {
                    throw new Exception("CurDevImager is null");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// The value is forwarded unchanged; the light classes cast it to int, which drops any
        /// fraction.
        /// </summary>
        public void SetPower(double percent)
        {
            try
            {
                if (currentChannelOper != null)
                {
                    currentChannelOper.LightOper.SetPower(percent);
                }
                else
                {
                    throw new Exception("CurDevImager is null");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// newPois is applied only when it holds exactly four values. A three-element array, for
        /// example, is ignored, and the operator keeps its stored positions.
        /// </summary>
        public void SwitchChannel(ChannelType channel, float[] newPois = null)
        {
            try
            {
                if (channelOperatorsDic.ContainsKey(channel))
                {
                    ChannelOperatorBase currChannel = channelOperatorsDic[channel];
                    if (newPois != null && newPois.Length == 4)
                        currChannel.StatusOper.UpdatePositions(newPois);

                    // The current operator is replaced before the move runs, so if SwitchStatus
                    // throws, the new channel is still current.
                    currentChannelOper = currChannel;
                    currChannel.StatusOper.SwitchStatus();
                }
                else
                {
                    currentChannelOper = null;
                    throw new Exception(string.Format("Invalid DevImagerName:{0}", channel));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
