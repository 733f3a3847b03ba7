/*
 * Holds one camera, light and status operator per imager channel, and the derived imagers call the
 * three protected setters from their constructors.
 */
namespace BelteVik.Instrument.Channel
{
    public class ChannelOperatorBase
    {
        #region property part
        protected bool _isEnabledCamera = false;
        protected bool _isEnabledLight = false;
        protected bool _isEnabledStatus = false;
        /// <summary>
        /// True only after all three setters have received a non-null operator; assigning the
        /// public properties directly does not change these flags.
        /// </summary>
        protected bool IsEnabled()
        {
            return _isEnabledStatus && _isEnabledCamera && _isEnabledLight;
        }

        public IChannelCameraOper CameraOper { get; set; } = null;

        public IChannelLightOper LightOper { get; set; } = null;

        public IChannelStatusOper StatusOper { get; set; } = null;
        #endregion

        #region interface part
        protected void SetCameraOper(IChannelCameraOper oper)
        {
            // A null operator is ignored, leaving the previous operator and its flag unchanged.
            if (null != oper)
            {
                CameraOper = oper;
                _isEnabledCamera = true;
            }
        }

        protected void SetLightOper(IChannelLightOper oper)
        {
            if (null != oper)
            {
                LightOper = oper;
                _isEnabledLight = true;
            }
        }

        protected void SetStatusOper(IChannelStatusOper oper)
        {
            if (null != oper)
            {
                StatusOper = oper;
                _isEnabledStatus = true;
            }
        }
        #endregion
    }
}
