using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lumia.Sharing.Transcoder
{
    /// <summary>
    /// One media item to prepare for sharing; Prepare must run before Execute, since Execute uses
    /// the output file that Prepare creates.
    /// </summary>
    public interface IMediaOperation
    {
        IStorageFile InputFile { get; }
        StorageFile OutputFile { get; }
        StorageFolder Folder { get; }
        string FilePath { get; }
        string FileName { get; }
        string Id { get; }
        IRandomAccessStreamReference InputStream { get; }
        EventHandler<MediaOperationProgressEventArgs> OnItemProgress { get; set; }

        Task Prepare();
        Task<MediaOperationResult> Execute(CancellationToken token, int numberOfItems, int index);
    }
}
