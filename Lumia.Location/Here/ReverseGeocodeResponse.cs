/*
 * Parses a reverse geocoding reply from a JSON stream and serves the results of its single view as
 * addresses. It reads the deserialized Response tree directly instead of the base class's location
 * list.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Lumia.Location.Here.Primitives;
using System.Runtime.Serialization.Json;

namespace Lumia.Location.Here
{
    [DataContract]
    public class ReverseGeocodeResponse : AbstractAddressList
    {
        /// <summary>
        /// Any serializer failure is caught and reported as false with a null value.
        /// </summary>
        public static bool TryParse(Stream stream, out ReverseGeocodeResponse value)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(ReverseGeocodeResponse));
                value = serializer.ReadObject(stream) as ReverseGeocodeResponse;
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        [DataMember(Name = "Response")]
        public Response Response { get; set; }

        public override IAddress this[int index]
        {
            get
            {
                // An index outside 0 to Count minus one throws ArgumentOutOfRangeException, even
                // when results are present.
                if (0 <= index && index < Count)
                {
                    return RecreateAddress(Response.View[0].Results[index].Location);
                }

                throw new ArgumentOutOfRangeException();
            }
        }

        public override int Count
        {
            get
            {
                // Zero unless the response has exactly one view.
                if (null != Response.View && 1 == Response.View.Count)
                {
                    return Response.View[0].Results.Count;
                }

                return 0;
            }
        }
    }
}
