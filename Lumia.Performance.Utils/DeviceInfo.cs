using Microsoft.Phone.Info;

namespace Lumia.Performance.Utils
{
    /// <summary>
    /// What the device tells of itself.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// The device's manufacturer and model name.
        /// </summary>
        public string GetProductString()
        {
            return DeviceExtendedProperties.GetValue("DeviceManufacturer") + " " + DeviceExtendedProperties.GetValue("DeviceName");
        }

        /// <summary>
        /// Whether the device reports the BARC capability.
        /// </summary>
        public bool IsBARCAvailable()
        {
            object value;
            return DeviceExtendedProperties.TryGetValue("BARCAvailable", out value) && value is bool && (bool)value;
        }
    }
}
