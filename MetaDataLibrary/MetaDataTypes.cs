using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MetaDataLibrary
{
    /// <summary>
    /// Byte order of the TIFF structure inside an Exif segment.
    /// </summary>
    public enum TiffByteOrder
    {
        Unknown = 0,
        LittleEndian = 1,
        BigEndian = 2,
    }

    /// <summary>
    /// The properties of one XMP namespace, kept as local name to value, as found in the
    /// rdf:Description elements of an XMP packet.
    /// </summary>
    public class NokiaImagingXmpContainer
    {
        private readonly XNamespace mNamespace;
        private readonly Dictionary<string, string> mProperties = new Dictionary<string, string>();

        public NokiaImagingXmpContainer(XNamespace ns, IEnumerable<XElement> elements)
        {
            mNamespace = ns;
            if (elements != null)
            {
                foreach (XElement element in elements.Where(e => e.Name.Namespace == ns))
                {
                    mProperties[element.Name.LocalName] = element.Value;
                }
            }
        }

        public void SetProperty(string key, string value)
        {
            mProperties[key] = value;
        }

        public string GetProperty(string key)
        {
            string value;
            return mProperties.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Adds one element per property to the given rdf:Description element.
        /// </summary>
        public void AddDataToXmlDescriptionElement(XElement description)
        {
            foreach (KeyValuePair<string, string> property in mProperties)
            {
                description.Add(new XElement(mNamespace + property.Key, property.Value));
            }
        }
    }

    /// <summary>
    /// A snapshot handle on the metadata of a loaded image.
    /// </summary>
    public class MetaData
    {
        public MetaData(MetaDataLib library)
        {
        }
    }

    /// <summary>
    /// A region of an image (normalized coordinates of its centre, width and height) with a
    /// title and optional named details.
    /// </summary>
    public class PointOfInterest
    {
        private Dictionary<string, object> mDetails = new Dictionary<string, object>();

        public PointOfInterest(string title, double x, double y, double w, double h)
        {
            Title = title;
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        public string Title { get; private set; }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double W { get; set; }

        public double H { get; set; }

        public void SetDetails(Dictionary<string, object> details)
        {
            mDetails = new Dictionary<string, object>(details);
        }

        public bool ContainsDetails()
        {
            return mDetails.Count > 0;
        }

        /// <summary>
        /// The detail stored under the key as text, or null.
        /// </summary>
        public string GetDetail(string key)
        {
            object value;
            return mDetails.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        public IEnumerable<KeyValuePair<string, object>> GetDetails()
        {
            return mDetails;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0}: x={1} y={2} w={3} h={4}", Title, X, Y, W, H);
            foreach (KeyValuePair<string, object> detail in mDetails)
            {
                builder.AppendFormat(CultureInfo.InvariantCulture, " {0}={1}", detail.Key, detail.Value);
            }
            return builder.AppendLine().ToString();
        }
    }
}
