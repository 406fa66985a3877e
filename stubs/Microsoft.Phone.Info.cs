// Stand-in for the phone's device information (Microsoft.Phone.Info.DeviceExtendedProperties): a plain stand-in
// device with a name, a full HD screen and this machine's memory.
using System.Collections.Generic;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        private static readonly Dictionary<string, object> Values = new Dictionary<string, object>
        {
            { "DeviceManufacturer", "Stand-in" },
            { "DeviceName", "Stand-in device" },
            { "PhysicalScreenResolution", new System.Windows.Size(1080, 1920) },
            { "DeviceTotalMemory", global::System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes },
        };

        public static object GetValue(string propertyName)
        {
            return Values[propertyName];
        }

        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            return Values.TryGetValue(propertyName, out propertyValue);
        }
    }
}
