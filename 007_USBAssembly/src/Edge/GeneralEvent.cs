using System;
using System.Collections.Generic;

namespace Edge.Common.Events.GeneralEvent
{
    /// <summary>
    /// The values of one progress report, in the order they were added (USBCommunicator adds
    /// the packets done, then the total, 0 when it is not known).
    /// </summary>
    public class GeneralEventArgs : EventArgs
    {
        private readonly List<object> _eventData = new List<object>();

        public IList<object> EventData
        {
            get { return _eventData; }
        }

        public void AddEventData(object data)
        {
            _eventData.Add(data);
        }
    }

    /// <summary>
    /// Progress reports from the USB code to whoever listens, such as the device connector.
    /// </summary>
    public static class GeneralEvent
    {
        public static event EventHandler<GeneralEventArgs> GeneralEventRaised;

        public static void InvokeGeneralEvent(object sender, GeneralEventArgs e)
        {
            var handler = GeneralEventRaised;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
