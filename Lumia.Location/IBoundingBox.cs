namespace Lumia.Location
{
    /// <summary>
    /// Describes a bounding box between diagonal pairs.
    /// </summary>
    public interface IBoundingBox
    {
        /// <summary>
        /// Gets the top left corner of the bounding box.
        /// 
        /// Can be replaced by TopRight if is the max pair of the bouding box.
        /// </summary>
        ILocation TopLeft { get; }

        /// <summary>
        /// Gets the bottom right corner of the bounding box.
        /// 
        /// Can be replaced by Bottom Left if that is the min pair of the box.
        /// </summary>
        ILocation BottomRight { get; }

        /// <summary>
        /// Gets the center of all pairs of the location.
        /// </summary>
        ILocation Center { get; }
    }
}
