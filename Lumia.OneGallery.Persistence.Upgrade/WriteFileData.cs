/*
 * Carries a caption, a favorite flag and a latitude/longitude pair for one file.
 */
namespace Lumia.OneGallery.Persistence.Upgrade
{
    public class WriteFileData
    {
        public string Caption { get; set; }
        public bool Favorite { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
