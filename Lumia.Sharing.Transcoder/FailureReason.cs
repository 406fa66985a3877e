namespace Lumia.Sharing.Transcoder
{
    /// <summary>
    /// Defines different failure reason
    /// </summary>
    public enum FailureReason
    {
        /// <summary>
        /// No Failure. Message successful.
        /// </summary>
        None,

        /// <summary>
        /// Unknown failure
        /// </summary>
        Unknown,

        /// <summary>
        /// Invalid profile. CLone the default profile and modify the details.
        /// </summary>
        InvalidProfile,

        /// <summary>
        /// Codec is not found for the given profile
        /// </summary>
        CodecNotFound,

        /// <summary>
        /// Operation was cancelled by user
        /// </summary>
        Cancelled,

        /// <summary>
        /// Unable to process further due to out of memeory.
        /// </summary>
        OutOfMemory
    }
}
