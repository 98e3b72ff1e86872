// Stand-in for the Xbox input and services: the Kinect device's status and the types that the
// presence analytics monitor records.
using System;

namespace Microsoft.Xbox.Input
{
    public enum KinectDeviceStatus
    {
        NotConnected,
        Initializing,
        Connected
    }

    public enum GamePadButton
    {
        A,
        B,
        X,
        Y
    }

    public class KinectDeviceStatusChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The device sets DeviceStatus; a change raises DeviceStatusChanged.
    /// </summary>
    public static class Kinect
    {
        private static KinectDeviceStatus deviceStatus;

        public static event EventHandler<KinectDeviceStatusChangedEventArgs> DeviceStatusChanged;

        public static KinectDeviceStatus DeviceStatus
        {
            get { return deviceStatus; }
            set
            {
                if (deviceStatus != value)
                {
                    deviceStatus = value;
                    DeviceStatusChanged?.Invoke(null, new KinectDeviceStatusChangedEventArgs());
                }
            }
        }
    }
}

namespace Microsoft.Xbox.Services
{
    public enum UsageEventType
    {
        Started,
        Paused,
        Resumed,
        Stopped,
        Completed
    }

    public class UserRating
    {
        public int RatingValue { get; set; }

        public int UserInterest { get; set; }

        public DateTime LastUpdated { get; set; }
    }
}
