/*
 * Describes an imaging channel as three operator objects: one moves the optical path into place,
 * one drives the light source, and one reports camera details. The three interfaces below are what
 * those objects implement.
 */
using DataModels;
using System;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;
using BelteVik.Instrument.Channel;

namespace BelteVik.Control.Channel
{
    abstract class ChannelOperatorBase
    {
        abstract public IChannelStatusOper StatusOper { get; }
        abstract public IChannelLightOper LightOper { get; }
        abstract public IChannelCameraOper CameraOper { get; }
    }

    public interface IChannelLightOper
    {
        void LightOn();
        void LightOff();
        void SetPower(double power);
    }

    public interface IChannelCameraOper
    {
        ChannelCameraInfo GetCamInfo();
        CameraTypeEnum GetCamTypeIndex();
    }

    public interface IChannelStatusOper
    {
        void UpdatePositions(float[] positions);
        void SwitchStatus();
        /// <summary>
        /// The default timeout is 30000 ms.
        /// </summary>
        SwitchStatusInfo WaitSwitchStatusDone(Int64 timeout_ms = 30000);
    }
}
