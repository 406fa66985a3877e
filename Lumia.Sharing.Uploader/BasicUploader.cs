using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lumia.Sharing.ServerClient;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Web.Http;

namespace Lumia.Sharing.Uploader
{
    /// <summary>
    /// Data that should be sent when the upload of a file is requested
    /// </summary>
    public class BasicUploadData
    {
        /// <summary>
        /// Id string, used to inform the client about the id of the file that is uploaded
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Uri where the file should be uploaded
        /// </summary>
        public Uri UploadUri { get; set; }

        /// <summary>
        /// File that should be uploaded
        /// </summary>
        public StorageFile File { get; set; }
    }

    /// <summary>
    /// BasicUploader is a file uploader that does not do
    /// any checks before sending the file and also doesn't
    /// do any file modifications
    /// </summary>
    public class BasicUploader : ServerClientBase
    {
        /// <summary>
        /// Event triggered when a file request or a progress callback is made
        /// </summary>
        public event EventHandler<UploadEventArgs> OnUploadProgress;

        /// <summary>
        /// Starts one upload task per entry, runs them all at once, and raises a final Completed
        /// event once every task has finished.
        /// </summary>
        public async Task Upload(string serverId, List<BasicUploadData> uploadCollection,
            Dictionary<string, string> extraInfo, CancellationTokenSource tokenSource)
        {
            // A null collection does nothing at all; not even Completed is raised.
            if (uploadCollection != null)
            {
                bool errorSent = false;
                bool cancelledSent = false;

                // Holds the ids still waiting to upload. The count of finished uploads is worked
                // out from how many ids have been removed.
                HashSet<string> currentCollection = new HashSet<string>();
                foreach (BasicUploadData data in uploadCollection)
                {
                    currentCollection.Add(data.Id);
                }

                List<Task> tasks = new List<Task>();

                for (int i = 0; i < uploadCollection.Count; i++)
                {
                    var data = uploadCollection[i];
                    // Each task keeps its own index for the progress it reports.
                    var index = i;

                    tasks.Add(Task.Run(async () =>
                    {
                        UploadEventArgs args = null;
                        try
                        {
                            // An entry that is null, or has no file or no address, is skipped
                            // without any event. It still counts toward the total used for
                            // progress.
                            if (data != null && data.File != null && data.UploadUri != null)
                            {
                                using (IRandomAccessStreamWithContentType stream =
                                    await data.File.OpenReadAsync())
                                {
                                    await UploadImageAsync(data.UploadUri, stream, tokenSource.Token);

                                    if (OnUploadProgress != null)
                                    {
                                        // Progress is a percentage of the whole batch. For
                                        // example, with 4 entries and 1 id removed,
                                        // uploadedItemCount is 1 and progress is 100*1/4 = 25.
                                        int uploadedItemCount;
                                        // The set is shared by the upload tasks, so it is
                                        // changed and counted under its lock.
                                        lock (currentCollection)
                                        {
                                            currentCollection.Remove(data.Id);
                                            uploadedItemCount = uploadCollection.Count - currentCollection.Count;
                                        }
                                        double progress = (double) (100*uploadedItemCount)/
                                                          uploadCollection.Count;
                                        // Event args are built only when a listener is attached,
                                        // so with no listeners the upload runs without building
                                        // any reports.
                                        args = new UploadEventArgs(progress, UploadState.Uploading, extraInfo);
                                    }
                                }
                            }
                        }
                        catch (HttpRequestException)
                        {
                            // A network error is reported only once per batch. Later network
                            // failures in other tasks raise no event.
                            if (!errorSent)
                            {
                                if (OnUploadProgress != null)
                                {
                                    double progress = (double) (100*index)/uploadCollection.Count;
                                    args = new UploadEventArgs(progress, UploadState.NetworkError, extraInfo);
                                }

                                errorSent = true;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is likewise reported only once, since every task shares
                            // the same token.
                            if (!cancelledSent)
                            {
                                if (OnUploadProgress != null)
                                {
                                    double progress = (double) (100*index)/uploadCollection.Count;
                                    args = new UploadEventArgs(progress, UploadState.Cancelled, extraInfo);
                                }

                                cancelledSent = true;
                            }
                        }
                        catch (Exception)
                        {
                            // Unlike network errors and cancellation, other failures are reported
                            // every time they occur.
                            if (OnUploadProgress != null)
                            {
                                double progress = (double) (100*index)/uploadCollection.Count;
                                args = new UploadEventArgs(progress, UploadState.Error, extraInfo);
                            }
                        }

                        if (args != null && OnUploadProgress != null)
                        {
                            OnUploadProgress(this, args);

                            // This return ends only this task. The other uploads keep running, and
                            // Completed is still raised afterwards.
                            if (args.State == UploadState.NetworkError ||
                                args.State.Equals(UploadState.Cancelled) || args.State.Equals(UploadState.Error))
                            {
                                return;
                            }
                        }
                    }));
                }

                // Any failure is reported through an event inside its own task, so this wait is
                // reached once every task has finished.
                await Task.WhenAll(tasks);

                if (OnUploadProgress != null)
                {
                    // Completed is raised with progress 100 even if some uploads failed or were
                    // cancelled.
                    OnUploadProgress(this, new UploadEventArgs(100, UploadState.Completed, extraInfo));
                }
            }
        }

        /// <summary>
        /// Sends the stream as the body of a PUT to the given address. The caller owns the stream
        /// and disposes it after this returns.
        /// </summary>
        private async Task UploadImageAsync(Uri uri, IRandomAccessStreamWithContentType stream,
            CancellationToken cancellationToken)
        {
            // Create the request
            HttpRequestMessage requestMessage = CreateHttpRequestMessage(
                HttpMethod.Put,
                uri,
                new HttpStreamContent(stream));

            // The request is disposed once the send finishes or throws.
            using (requestMessage)
            {
                await ExecuteHttpRequest(requestMessage, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Enum that describes the state of the upload process
    /// </summary>
    public enum UploadState
    {
        Completed,
        Uploading,
        NetworkError,
        Cancelled,
        Error
    }

    /// <summary>
    /// EventArgs object that contains the progress and state of
    /// transcoding and uploading events.
    /// </summary>
    public class UploadEventArgs : EventArgs
    {
        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="progress">percentage of the progression</param>
        /// <param name="state">state of the upload process</param>
        /// <param name="extraInformation">other informations are represented as key-value pairs</param>
        public UploadEventArgs(double progress, UploadState state, Dictionary<string, string> extraInformation)
        {
            ExtraInformation = extraInformation;
            State = state;
            Progress = progress;
        }

        /// <summary>
        /// Other informations are represented as key-value pairs
        /// </summary>
        public Dictionary<string, string> ExtraInformation { get; private set; }

        /// <summary>
        /// Percentage of the progression of the upload
        /// </summary>
        public double Progress { get; private set; }

        /// <summary>
        /// state of the upload process
        /// </summary>
        public UploadState State { get; private set; }
    }
}
