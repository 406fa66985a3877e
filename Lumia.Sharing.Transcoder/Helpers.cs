/*
 * Returns the smaller axis ratio, so scaling by it fits both dimensions inside the maximum box.
 */
using System;
using System.Linq;

namespace Lumia.Sharing.Transcoder
{
    public static class Helpers
    {
        public static double CalculateAspectRatioFit(double srcWidth, double srcHeight, double maxWidth, double maxHeight)
        {
            return Math.Min(maxWidth / srcWidth, maxHeight / srcHeight);
        }
    }
}
