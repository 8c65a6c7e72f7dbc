using System;

namespace PrinoMex.Events
{
    /// <summary>
    /// Event data for a sensor plugged into or unplugged from the machine.
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        #region Attributes

        public string IdSensor
        {
            get;
            private set;
        }

        public DataTypes.StatusEventType EventType
        {
            get;
            private set;
        }

        #endregion

        public StatusEventArgs(string sensor, DataTypes.StatusEventType eventType)
        {
            this.IdSensor = sensor;
            this.EventType = eventType;
        }
    }
}
