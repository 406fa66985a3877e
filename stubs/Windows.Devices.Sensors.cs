// Stand-in for the WinRT accelerometer (Windows.Devices.Sensors): a plain device whose current reading is set by the caller.
namespace Windows.Devices.Sensors
{
    /// <summary>One accelerometer reading in g.</summary>
    public sealed class AccelerometerReading
    {
        public AccelerometerReading(double x, double y, double z)
        {
            AccelerationX = x;
            AccelerationY = y;
            AccelerationZ = z;
        }

        public double AccelerationX { get; private set; }

        public double AccelerationY { get; private set; }

        public double AccelerationZ { get; private set; }
    }

    /// <summary>The device's accelerometer; its reading is whatever was set last (lying flat until then).</summary>
    public sealed class Accelerometer
    {
        private static readonly Accelerometer Default = new Accelerometer();

        private AccelerometerReading reading = new AccelerometerReading(0, 0, -1);

        public static Accelerometer GetDefault()
        {
            return Default;
        }

        public AccelerometerReading GetCurrentReading()
        {
            return reading;
        }

        /// <summary>Sets the reading the device reports from now on.</summary>
        public void SetCurrentReading(AccelerometerReading value)
        {
            reading = value;
        }
    }
}
