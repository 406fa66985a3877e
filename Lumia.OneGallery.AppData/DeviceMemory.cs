using Windows.System;

namespace Lumia.OneGallery.AppData
{
    /// <summary>
    /// DeviceMemory class is used to maintain threshold limits for memory related variables that our app knows about
    /// </summary>
    public class DeviceMemory
    {
        /// <summary>
        /// The minimum memory required to run the application without issues
        /// Value is 390mb
        /// </summary>
        public const ulong LowMemoryLimit = 390 * 1024 * 1024;

        /// <summary>
        /// Telling if this is a device that has low memory limits.
        /// </summary>
        public static bool IsLowMemoryDevice
        {
            get
            {
                // The comparison is against the limit the OS sets for this app, not against
                // physical RAM, so a device counts as low memory when that limit is under 390 MB.
                return MemoryManager.AppMemoryUsageLimit < LowMemoryLimit;
            }
        }
    }
}
