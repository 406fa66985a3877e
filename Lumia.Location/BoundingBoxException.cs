/*
 * Exception for bounding box input, with one message naming a location's latitude and longitude
 * and another naming a list count that is too small.
 */
using System;

namespace Lumia.Location
{
    public class BoundingBoxException : Exception
    {
        public BoundingBoxException(ILocation location)
            : base(String.Format("The location at ({0}, {1}) falls outside of bounding box constraints.", location.Latitude, location.Longitude))
        {
        }

        public BoundingBoxException(int count)
            : base(String.Format("The list of locations has too few ({0}) items.", count))
        {
        }
    }
}
