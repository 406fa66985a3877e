/*
 * Maps an address to a LINQ to SQL table row keyed by a location's QuadKey, so the address storage
 * can cache reverse-geocoding results. Each address property is redeclared with new and a Column
 * attribute so the mapper sees a column, while the value stays in the base Address. The
 * constructor copies a location's QuadKey and every address field into a new row.
 */
using System.Data.Linq.Mapping;

namespace Lumia.Location.Phone
{
    /// <summary>
    /// An address with a database table mapping.
    /// </summary>
    [Table]
    public class CachedAddress: Address, IAddress
    {
        /// <summary>
        /// How many digits to use of quadKey locations for reverse addresses
        /// </summary>
        public const int QuadKeyDigits = 15;

        /// <summary>
        /// Holds the location's full QuadKey, not a shortened one. The storage's Fetch matches rows
        /// whose key starts with the first QuadKeyDigits digits of the requested QuadKey, so a
        /// query with 18 digits finds any row that shares its first 15.
        /// </summary>
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public string QuadKey { get; set; }

        /// <summary>
        /// Each column below follows this pattern: the getter and setter forward to the base
        /// member, so code reading through Address or IAddress sees the value the table stores.
        /// </summary>
        [Column]
        public new string Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        [Column]
        public new string StreetNumber
        {
            get { return base.StreetNumber; }
            set { base.StreetNumber = value; }
        }

        [Column]
        public new string Street
        {
            get { return base.Street; }
            set { base.Street = value; }
        }

        [Column]
        public new string City
        {
            get { return base.City; }
            set { base.City = value; }
        }

        [Column]
        public new string PostalCode
        {
            get { return base.PostalCode; }
            set { base.PostalCode = value; }
        }

        [Column]
        public new string Region
        {
            get { return base.Region; }
            set { base.Region = value; }
        }

        [Column]
        public new string State
        {
            get { return base.State; }
            set { base.State = value; }
        }

        [Column]
        public new string Country
        {
            get { return base.Country; }
            set { base.Country = value; }
        }

        /// <summary>
        /// The mapper uses this parameterless constructor to create instances when it reads rows.
        /// </summary>
        public CachedAddress()
        {
        }

        /// <summary>
        /// Initializes an instance
        /// </summary>
        /// <param name="location">The location to be cached with the address</param>
        /// <param name="address">The address to be cached with the location</param>
        public CachedAddress(IQuadKeyLocation location, IAddress address)
        {
            // Null fields stay null, so missing parts of an address stay missing in the row. The
            // location, its QuadKey and the address must be non-null, or string.Copy or the member
            // access throws.
            QuadKey = string.Copy(location.QuadKey);
            Name = address.Name == null ? null : string.Copy(address.Name);
            StreetNumber = address.StreetNumber == null ? null : string.Copy(address.StreetNumber);
            Street = address.Street == null ? null : string.Copy(address.Street);
            City = address.City == null ? null : string.Copy(address.City);
            PostalCode = address.PostalCode == null ? null : string.Copy(address.PostalCode);
            Region = address.Region == null ? null : string.Copy(address.Region);
            State = address.State == null ? null : string.Copy(address.State);
            Country = address.Country == null ? null : string.Copy(address.Country);
        }
    }
}
