// Stand-in for WinRT's value types (Windows.Foundation Point and Size, Windows.Devices.Geolocation BasicGeoposition)
// and the app's memory limit (Windows.System.MemoryManager).
namespace Windows.Foundation
{
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}

namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Altitude { get; set; }
    }
}

namespace Windows.System
{
    public static class MemoryManager
    {
        /// <summary>The memory this process may use: what the runtime sees as available.</summary>
        public static ulong AppMemoryUsageLimit
        {
            get { return (ulong)global::System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; }
        }
    }
}
