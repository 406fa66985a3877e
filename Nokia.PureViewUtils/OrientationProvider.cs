/*
 * Reads one accelerometer sample and maps the gravity direction in the screen plane to PortraitUp,
 * LandscapeRight or LandscapeLeft; no other orientation is returned.
 */
using System;
using Microsoft.Phone.Controls;
using Windows.Devices.Sensors;

namespace Nokia.PureViewUtils
{
    public static class OrientationProvider
    {
        public static PageOrientation GetPageOrientationFromAccelerometer()
        {
            Accelerometer accelerometer = Accelerometer.GetDefault();
            AccelerometerReading accelerometerReading = accelerometer.GetCurrentReading();
            // Atan2 returns radians in the range -π to π, so a reading of X=1, Y=0 gives 0.
            double angle = Math.Atan2(accelerometerReading.AccelerationY, accelerometerReading.AccelerationX);

            // Initialize to portrait up orientation.
            PageOrientation orientation = PageOrientation.PortraitUp;

            // Only angles strictly within 45 degrees of zero give LandscapeRight and only those
            // beyond 135 degrees either way give LandscapeLeft; the exact boundaries and
            // everything between stay PortraitUp.
            if (angle < Math.PI / 4 && angle > -Math.PI / 4)
            {
                orientation = PageOrientation.LandscapeRight;
            }
            else if (angle > Math.PI * 3 / 4 || angle < -Math.PI * 3 / 4)
            {
                orientation = PageOrientation.LandscapeLeft;
            }

            return orientation;
        }
    }
}
