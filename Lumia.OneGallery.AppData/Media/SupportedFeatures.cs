/*
 * Works out device feature flags once and caches them in one shared instance that is reached
 * through Instance(), because the private constructor blocks other creation. On the first call,
 * Initialise sets the inline video flag, which is false on low-memory devices or when the product
 * string matches a listed entry, and it also sets BARC availability. OnlineStories is not cached:
 * it is compared with a fixed cutoff on every read.
 */
using Lumia.Performance.Utils;
using System;
using System.Linq;

namespace Lumia.OneGallery.AppData.Media
{
    public class SupportedFeatures
    {
        private static SupportedFeatures _instance = null;

        private bool _inlineVideoPlayback;
		/// <summary>
		/// Each entry is matched as a substring of the device product string, not as an exact
		/// value.
		/// </summary>
		private string[] _inlineVideoNotSupportedDeviceList = new string[] { "RM-1010", "RM-1027", "RM-1089", "RM-1090", "RM-1091", "RM-1092", "RM-1140", "RM-1141" };
        private bool _isBarcAvailable;

        private SupportedFeatures()
        {
        }      

        public static SupportedFeatures Instance()
        {
            if (_instance == null)
            {
                _instance = new SupportedFeatures();    
                // Initialise runs only on the first call, and later calls return the cached flags
                // without reading device info again.
                _instance.Initialise();
            }

            return _instance;
        }

        // Inline video playback supported if not low memory device
        public bool InlineVideoPlayback
        {
            get { return _inlineVideoPlayback; }
        }

        // Online stories supported util 30.10.2015
        public bool OnlineStories
        {
            get
            {
                var endDate = new DateTime(2015, 10, 30);
                var nowDate = DateTime.Now;

                // The local clock is read on every access, so the flag becomes false once the
                // cutoff is reached, with no restart needed.
                if (nowDate >= endDate)
                    return false;

                return true;
            }
        }

        public bool IsBarcAvailable
        {
            get { return _isBarcAvailable; }
        }

        private void Initialise()
        {
            DeviceInfo deviceInfo = new DeviceInfo();

            if (!DeviceMemory.IsLowMemoryDevice)
            {
                var productString = deviceInfo.GetProductString();
                // If the product string contains any listed entry, Any is true and playback is
                // false. Low-memory devices skip this lookup.
                _inlineVideoPlayback = !(_inlineVideoNotSupportedDeviceList.Any(productString.Contains));
            }
            else
            {
                _inlineVideoPlayback = false;
            }
            _isBarcAvailable = deviceInfo.IsBARCAvailable();
        }
    }
}
