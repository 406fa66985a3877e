namespace Lumia.Sharing.Transcoder
{
    using Windows.Storage;

    /// <summary>
    /// Represents the result of operation i.e. IOperation item
    /// </summary>
    public class MediaOperationResult
    {
        /// <summary>
        /// Gets or sets a value indicating IOperation for which this the result was generated
        /// </summary>
        public IMediaOperation MediaOperation { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating failure reason.
        /// Failure reason is not None if the operation was failure
        /// </summary>
        public FailureReason FailureReason { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating the file in which the converted output is stored.
        /// It is not valid if operation failed.
        /// </summary>
        public StorageFile OutputFile { get; internal set; }
    }
}
