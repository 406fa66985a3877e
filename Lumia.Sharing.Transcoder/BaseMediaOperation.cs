/*
 * Holds the shared state of one media operation (source, output folder, name and id) and turns
 * transcoding progress into events. Prepare resolves the input from FilePath and creates the
 * output file in Folder. Subclasses implement Execute and report progress through
 * OnProgressCallback.
 */
using System;
using Windows.Storage;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Lumia.Sharing.Transcoder
{
    public abstract class BaseMediaOperation : IMediaOperation
    {
        private string storyId;

        public abstract Task<MediaOperationResult> Execute(System.Threading.CancellationToken token, int numberOfItems, int index);

        public BaseMediaOperation(StorageFolder folder, string id, string fileName)
        {
            this.Folder = folder;
            // The folder's name becomes the story id sent with every progress event; a null folder
            // throws here.
            this.storyId = folder.Name;
            this.FileName = fileName;
            this.Id = id;
        }

		public BaseMediaOperation(StorageFolder folder, string id, string fileName, string filePath)
			: this(folder, id, fileName)
		{
			this.FilePath = filePath;
		}	

        /// <summary>
        /// Leaves every property and the story id null.
        /// </summary>
        internal BaseMediaOperation()
        {
        }

        public IStorageFile InputFile { get; protected set; }

        public StorageFile OutputFile { get; protected set; }

        public StorageFolder Folder { get; protected set; }

        public string FilePath { get; protected set; }

        public string FileName { get; protected set; }

        public string Id { get; protected set; }

        public IRandomAccessStreamReference InputStream { get; protected set; }

        public EventHandler<MediaOperationProgressEventArgs> OnItemProgress { get; set; }

		public virtual async Task Prepare()
		{
			// InputFile is loaded only when a path was given; otherwise it keeps whatever a
			// subclass set.
			if (FilePath != null)
			{
				this.InputFile = await StorageFile.GetFileFromPathAsync(FilePath);
			}
			if (Folder != null)
			{
				// GenerateUniqueName picks another name when FileName is taken, so OutputFile.Name
				// can differ from FileName.
				this.OutputFile = await Folder.CreateFileAsync(FileName, CreationCollisionOption.GenerateUniqueName);
			}
		}

        internal void OnProgressCallback(double value, int numberItems, int index)
        {
            // Without a subscriber, progress reports are dropped.
            if (OnItemProgress != null)
            {
                OnItemProgress(this, new MediaOperationProgressEventArgs(storyId, this.Id, numberItems, index, this.OutputFile, value));
            }
        }
    }
}
