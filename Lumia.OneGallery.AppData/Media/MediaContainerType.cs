namespace Lumia.OneGallery.AppData.Media
{
    /// <summary>
    /// Type of media container type
    /// </summary>
    public enum MediaContainerType
    {
        /// <summary>
        /// First member, so it is the default value of this enum.
        /// </summary>
        Unknown,
        Picture,
        LivingImage,
        Video,
        /// <summary>
        /// Old Cinemagraph type, cinemagraphs saved with PRO/BASE apps
        /// </summary>
        CinemagraphOld,
        /// <summary>
        /// The current cinemagraph type, kept separate from CinemagraphOld.
        /// </summary>
        Cinemagraph,
        Nar,
        Rich,
        FrankenLivingImage,
        FrankenRelive,
    }
}
