namespace Lumia.Location
{
    /// <summary>
    /// The level of detail used to represent a map location.
    /// </summary>
    public enum Granularity
    {
        /// <summary>
        /// Country level of detail.
        /// </summary>
        Country = 0,

        /// <summary>
        /// City level of detail.
        /// </summary>
        City = 1,

        /// <summary>
        /// Street level of detail. Usually the most accurate detail.
        /// </summary>
        Street = 2,
    }
}
