/*
 * Event data for a finger placed on or lifted from a sensor: the sensor id and the
 * FingerEventType, both set only by the constructor.
 */
using System;

namespace PrinoMex.Events
{
    public class FingerEventArgs : EventArgs
    {
        #region Attributes

        public string IdSensor
        {
            get;
            private set;
        }

        public DataTypes.FingerEventType EventType
        {
            get;
            private set;
        }

        #endregion

        public FingerEventArgs(string sensor, DataTypes.FingerEventType eventType)
        {
            this.IdSensor = sensor;
            this.EventType = eventType;
        }
    }
}
