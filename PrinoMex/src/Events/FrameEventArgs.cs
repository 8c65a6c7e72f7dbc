/*
 * Event data for one frame reported during capture: the sensor id and the frame, both set only by
 * the constructor.
 */
using System;
using PrinoMex.DataTypes;

namespace PrinoMex.Events
{
    public class FrameEventArgs : EventArgs
    {
        #region Attributes

        public string IdSensor
        {
            get;
            private set;
        }

        public FingerprintImage Frame
        {
            get;
            private set;
        }

        #endregion

        public FrameEventArgs(string sensor, FingerprintImage img)
        {
            this.IdSensor = sensor;
            this.Frame = img;
        }
    }
}
