using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lumia.Sharing.Transcoder
{
    /// <summary>
    /// Defines the basic interface for all media operations.
    /// </summary>
    /// <remarks>
    /// One media item to prepare for sharing; Prepare must run before Execute, since Execute uses
    /// the output file that Prepare creates.
    /// </remarks>
    public interface IMediaOperation
    {
        IStorageFile InputFile { get; }
        StorageFile OutputFile { get; }
        StorageFolder Folder { get; }
        string FilePath { get; }

        /// <summary>
        /// Gets file name which is eventually transcoded / cropped / rotated etc
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Gets a value indicating unique id. This id can be used to correlate results with operations.
        /// </summary>
        string Id { get; }

        IRandomAccessStreamReference InputStream { get; }

        /// <summary>
        /// Event will be invoked when progress is reported.
        /// </summary>
        EventHandler<MediaOperationProgressEventArgs> OnItemProgress { get; set; }

        /// <summary>
        /// Prepare transcoding. This will be called in UI thread to do necessary tasks for UI
        /// </summary>
        /// <returns>Task instance</returns>
        Task Prepare();

        /// <summary>
        /// Executes transcode operation. This method will be invoked in background thread (non-UI thread).
        /// </summary>
        /// <param name="token">Cancellation token to observe cancel request</param>
        /// <param name="numberOfItems">Total items count which is transcoding in progress</param>
        /// <param name="index">Index of current item</param>
        /// <returns>Result of the operation</returns>
        Task<MediaOperationResult> Execute(CancellationToken token, int numberOfItems, int index);
    }
}
