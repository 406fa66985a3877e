using System.Collections.Generic;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppData.Synchronization
{
    /// <summary>
    /// Compares what storage holds against the files found on the device, producing one result per
    /// source.
    /// </summary>
    public interface ISyncHandler
    {
        /// <summary>
        /// Compare item lists and generate the sync result.
        /// </summary>
        /// <param name="storedItems">Persistent storage items from storage</param>
        /// <param name="mediaFileList">Current media files from facade</param>
        /// <param name="source">source of the scanned media files</param>
        /// <returns>sync result</returns>
        ISyncResult Synchronize(IList<IItemId> storedItems, IList<IMediaFile> mediaFileList, SourceType source);
    }
}
