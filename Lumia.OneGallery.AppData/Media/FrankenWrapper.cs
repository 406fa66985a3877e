/*
 * Opens a media package stored at a file path and returns one part of it to the caller: the living
 * image thumbnail as a filled buffer, the living image video as a stream, a reader over the relive
 * part, or one named relive entry as a buffer. Each method first gets the StorageFile from the
 * path, then opens the package through MediaPackageFactory and checks that the part it needs
 * exists. GetVideo skips the package step and opens the file directly. No state is shared between
 * calls, so every call opens the file again.
 */
using Lumia.Media.Packaging;
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lumia.OneGallery.AppData.Media
{
    public static class FrankenWrapper
    {
        /// <summary>
        /// Get living thumb for franken file.
        /// </summary>
        public static async Task<Windows.Storage.Streams.Buffer> LivingThumbBuffer(string frankenFile)
        {
            // Any exception, such as a missing path or a file that cannot be opened as a package,
            // is caught and returned as null, so callers must check for null.
            try
            {
                var storageFile = await StorageFile.GetFileFromPathAsync(frankenFile);
                var package = await Lumia.Media.Packaging.MediaPackageFactory.OpenPackageAsync(storageFile);
                // The null-conditional check covers both a null package and a package without a
                // living image, and both return null.
                if (package?.LivingImage != null)
                {
                    var reader = new LivingImageReader(package.LivingImage);
                    using (var input = reader.GetThumbnail())
                    {
                        // The buffer is sized to the whole thumbnail stream, so one ReadAsync can
                        // fill it.
                        var buffer = new Windows.Storage.Streams.Buffer((uint)input.Size);
                        await input.ReadAsync(buffer, (uint)input.Size, InputStreamOptions.None);
                        // The using block disposes the thumbnail input stream, and the buffer
                        // keeps the data that was read.
                        return buffer;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        public static async Task<IBuffer> GetReliveFile(string frankenFile, string reliveFile)
        {
            try
            {
                var storageFile = await StorageFile.GetFileFromPathAsync(frankenFile);
                var package = await Lumia.Media.Packaging.MediaPackageFactory.OpenPackageAsync(storageFile);
                if (package?.Relive != null)
                {
                    var reader = new ReliveReader(package.Relive);
                    // reliveFile names an entry inside the relive part, and the reader's buffer is
                    // returned as it is.
                    return reader.GetFileAsBuffer(reliveFile);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }


        public static async Task<ReliveReader> GetReliveReader(string frankenFile)
        {
            try
            {
                var storageFile = await StorageFile.GetFileFromPathAsync(frankenFile);
                var package = await Lumia.Media.Packaging.MediaPackageFactory.OpenPackageAsync(storageFile);
                if (package?.Relive != null)
                {
                    // Returning the reader lets callers fetch several entries after one package
                    // open, while GetReliveFile opens the file again on each call.
                    return new ReliveReader(package.Relive);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        public static async Task<IRandomAccessStream> GetLivingVideo(string frankenFile)
        {
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(frankenFile);
                var package = await Lumia.Media.Packaging.MediaPackageFactory.OpenPackageAsync(file);

                if (package?.LivingImage != null)
                {
                    var reader = new LivingImageReader(package.LivingImage);
                    // The video stream is passed to the caller without a using block, so the
                    // caller must dispose it.
                    return reader.GetVideo();
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get video Stream for video file.
        /// </summary>
        public static async Task<IRandomAccessStream> GetVideo(string fullPath)
        {
            try
            {

                var file = await StorageFile.GetFileFromPathAsync(fullPath);

                // The file is opened read-only without parsing it as a package, and the caller
                // owns the returned stream.
                return await file.OpenAsync(FileAccessMode.Read);
            }
            catch
            {
                return null;
            }
        }
    }
}
