/*
 * Transcodes video from a temporary copy of its input, naming the output after the part of
 * FileName up to the last video ending. Prepare must run before Execute, since it creates the copy
 * and, on that branch, OutputFile. Execute removes the copy only when the base transcode failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace Lumia.Sharing.Transcoder
{
    public class LivingImageVideoTranscodeOperation : VideoTranscodeOperation
    {
        public LivingImageVideoTranscodeOperation(StorageFolder folder, string id, IStorageFile inputFile, MediaEncodingProfile profile) : base(folder, id, inputFile, profile)
        {
        }

        private string tempFileEnding = "_temp.mp4";

        public override async Task Prepare()
        {
            // Only when the ending appears inside the name but not at its end; a name already
            // ending with it, or not holding it, keeps the output chosen by the base class.
            if (FileName.Contains(videoFileEnding) && !FileName.EndsWith(videoFileEnding))
            {
                // Example: if the ending is E, a name aEbEc becomes aE, cut just after its last
                // occurrence.
                var index = FileName.LastIndexOf(videoFileEnding);
                index += videoFileEnding.Length;
                var newVideoName = FileName.Remove(index);
                this.OutputFile = await this.Folder.CreateFileAsync(newVideoName, CreationCollisionOption.ReplaceExisting);
            }
            else
            {
                await base.Prepare();
            }

            if (InputFile != null)
            {
                var tempFileName = InputFile.Name + tempFileEnding;
                // InputFile is swapped for the copy, so the base transcode reads it;
                // GenerateUniqueName avoids replacing an existing file.
                this.InputFile = await InputFile.CopyAsync(Folder, tempFileName, NameCollisionOption.GenerateUniqueName);
            }
        }

        public override async Task<MediaOperationResult> Execute(CancellationToken token, int numberOfItems, int index)
        {
            var result = await base.Execute(token, numberOfItems, index);

            // The suffix check limits deletion to the copy; after success the copy is kept. A
            // denied delete is ignored so the result is still returned.
            if (result.FailureReason != FailureReason.None && InputFile.Name.EndsWith(tempFileEnding))
            {
                try
                {
                    await InputFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (System.UnauthorizedAccessException) {}
            }
            return result;
        }
    }
}
