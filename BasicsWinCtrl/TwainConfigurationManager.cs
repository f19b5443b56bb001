using System.Collections.Generic;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// The TWAIN settings shared by all devices in use. Devices register while they are in use and
    /// receive the settings as they change; the settings are saved with the configuration.
    /// </summary>
    public static class TwainConfigurationManager
    {
        #region Internal vars
        private static readonly List<ITwain> Devices = new List<ITwain>();
        private static bool DetectDeviceAutoRotate_;
        #endregion Internal vars

        #region Properties
        /// <summary>Devices show their parameter panel before each scan.</summary>
        public static bool AcquireUsingInterfaceAlways { get; set; }

        /// <summary>Devices detect whether they rotate the image; handed to every registered device.</summary>
        public static bool DetectDeviceAutoRotate
        {
            get { return DetectDeviceAutoRotate_; }
            set
            {
                DetectDeviceAutoRotate_ = value;
                foreach (ITwain tx in Devices)
                    tx.DetectDeviceAutoRotate = value;
            }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>Registers a device and hands it the current settings.</summary>
        public static void Add(ITwain Twain)
        {
            if (Twain == null || Devices.Contains(Twain)) return;
            Devices.Add(Twain);
            Twain.DetectDeviceAutoRotate = DetectDeviceAutoRotate_;
        }

        public static void Remove(ITwain Twain)
        {
            Devices.Remove(Twain);
        }

        public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            info.AddValue(prefix + "_0", AcquireUsingInterfaceAlways);
            info.AddValue(prefix + "_1", DetectDeviceAutoRotate);
        }

        public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            AcquireUsingInterfaceAlways = info.GetBoolean(prefix + "_0");
            DetectDeviceAutoRotate = info.GetBoolean(prefix + "_1");
        }
        #endregion Public Methods
    }
}
