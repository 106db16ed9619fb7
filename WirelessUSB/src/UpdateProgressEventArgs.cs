using System;

namespace WirelessUSB
{
    /// <summary>
    /// Progress of a firmware update over the COM link.
    /// </summary>
    public class UpdateProgressEventArgs : EventArgs
    {
        public UpdateProgressEventArgs(uint percentage, int currentDevice, int totalDeviceCount)
        {
            Percentage = percentage;
            CurrentDevice = currentDevice;
            TotalDeviceCount = totalDeviceCount;
        }

        public uint Percentage { get; }
        public int CurrentDevice { get; }
        public int TotalDeviceCount { get; }
    }
}
