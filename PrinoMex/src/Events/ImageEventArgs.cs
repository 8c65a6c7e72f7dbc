/*
 * Event data for a captured image: the sensor id and the image, both set only by the constructor
 * and read through getters.
 */
using System;
using PrinoMex.DataTypes;

namespace PrinoMex.Events
{
    public class ImageEventArgs : EventArgs
    {
        #region Attributes

        public string IdSensor
        {
            get;
            private set;
        }

        public FingerprintImage ImageCaptured
        {
            get;
            private set;
        }

        #endregion

        public ImageEventArgs(string sensor, FingerprintImage img)
        {
            this.IdSensor = sensor;
            this.ImageCaptured = img;
        }
    }
}
