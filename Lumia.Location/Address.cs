/*
 * Holds the parts of a postal address as plain settable strings and joins them into a
 * comma-separated label whose detail depends on a granularity. Each finer level puts its own part
 * in front of the label of the next coarser one.
 */
using System;

namespace Lumia.Location
{
    public class Address : IAddress
    {
        public string Name { get; set; }
        public string StreetNumber { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string Region { get; set; }
        public string State { get; set; }
        public string Country { get; set; }

        public string ToString(Granularity granularity)
        {
            switch (granularity)
            {
                case Granularity.Country:
                    // State is left out when it is empty or equal to Country, so a State of
                    // "France" with a Country of "France" gives just "France".
                    if(String.IsNullOrEmpty(State) || State == Country)
                        return Country;
                    return String.Format("{0}, {1}", State, Country);

                case Granularity.City:
                    if (String.IsNullOrEmpty(City))
                        return ToString(Granularity.Country);
                    return String.Format("{0}, {1}", City, ToString(Granularity.Country));

                case Granularity.Street:
                    if (String.IsNullOrEmpty(Street))
                        return ToString(Granularity.City);
                    return String.Format("{0}, {1}", Street, ToString(Granularity.City));

                default:
                    // Any granularity other than these three gives null.
                    return null;
            }
        }
    }
}
