using System;

namespace PelraNex.Utility
{
    /// <summary>
    /// A registered device that arrived or was removed.
    /// </summary>
    public class DeviceListenerEvent : EventArgs
    {
        private readonly VidPid _vidPid;
        private readonly bool _isConnected;

        public DeviceListenerEvent(VidPid vidPid, bool isConnected)
        {
            _vidPid = vidPid;
            _isConnected = isConnected;
        }

        /// <summary>
        /// True for an arrival, false for a removal.
        /// </summary>
        public bool IsConnected()
        {
            return _isConnected;
        }

        public VidPid GetVidPid()
        {
            return _vidPid;
        }
    }
}
