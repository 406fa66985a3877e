using System;
using System.Collections.Generic;
using Nokia.DataContainer.Native;

namespace Nokia.NAR
{
    /// <summary>
    /// Provides access to the contents of .nar archives.
    /// </summary>
    public sealed class NarReader : IDisposable
    {
        /// <summary>
        /// Null until Open succeeds and again after Close; every member other than Open
        /// dereferences it or the manifest, so calls outside that window throw.
        /// </summary>
        private DataContainerReader reader;
        private NarManifest manifest;

        /// <summary>
        /// Gets the name of the application that was used for creating the captured image files.
        /// </summary>
        public String Application { get { return manifest.Application; } }

        /// <summary>
        /// Gets the filenames of the available images in the current NAR archive.
        /// </summary>
        public String[] ImageFilenames { get { return manifest.Images.ToArray(); } }

        /// <summary>
        /// Gets the filenames of the available thumbnails in the current NAR archive.
        /// </summary>
        public String[] ThumbnailFilenames { get { return manifest.Thumbnails.ToArray(); } }
        
        /// <summary>
        /// Gets the filenames of the available viewfinder frames in the current NAR archive.
        /// </summary>
        public String[] ViewfinderFrameFilenames { get { return manifest.ViewfinderFrames.ToArray(); } }

        /// <summary>
        /// Gets the filenames of the available related data files in the current NAR archive.
        /// </summary>
        public String[] DataFileFilenames { get { return manifest.DataFiles.ToArray(); } }
        
        /// <summary>
        /// Opens the .nar file for reading.
        /// <see cref="Exception"/>If the file does not exist or it is not supported NAR archive.
        /// </summary>
        /// <param name="filename">The full path and filename of the .nar container file.</param>
        public void Open(String filename)
        {
            // A reader is created on every call without closing a previous one, so Close should
            // come before opening another archive with the same instance.
            reader = new DataContainerReader();
            reader.Init(filename);
            String[] narfiles;
            // The archive's own file list is read before the manifest so the manifest can be
            // checked against what is really stored.
            reader.GetFileList(out narfiles);

            byte[] content;
            reader.ExtractFile("content.xml", out content);
            // The manifest is parsed from the stored content.xml, so an archive without that entry
            // cannot be opened.
            manifest = new NarManifest(content);
            // After trimming, the manifest lists only names that exist in the archive, so the Load
            // methods extract only stored files.
            TrimManifest(narfiles);
        }

        /// <summary>
        /// Determines whether the current NAR archive contains an image with the specified filename.
        /// </summary>
        /// <param name="filename">The image filename.</param>
        /// <returns>True if the image was found; otherwise false.</returns>
        public bool ContainsImage(String filename)
        {
            return manifest.Images.Contains(filename);
        }

        /// <summary>
        /// Determines whether the current NAR archive contains a thumbnail with the specified filename.
        /// </summary>
        /// <param name="filename">The thumbnail filename.</param>
        /// <returns>True if the thumbnail was found; otherwise false.</returns>
        public bool ContainsThumbnail(String filename)
        {
            return manifest.Thumbnails.Contains(filename);
        }

        /// <summary>
        /// Determines whether the current NAR archive contains a viewfinder frame with the specified filename.
        /// </summary>
        /// <param name="filename">The viewfinder frame filename.</param>
        /// <returns>True if the viewfinder frame was found; otherwise false.</returns>
        public bool ContainsViewfinderFrame(String filename)
        {
            return manifest.ViewfinderFrames.Contains(filename);
        }

        /// <summary>
        /// Determines whether the current NAR archive contains a related data file with the specified filename.
        /// </summary>
        /// <param name="filename">The data filename.</param>
        /// <returns>True if the data file was found; otherwise false.</returns>
        public bool ContainsDataFile(String filename)
        {
            return manifest.DataFiles.Contains(filename);
        }

        /// <summary>
        /// Finds and extracts a specified file from the NAR archive.
        /// </summary>
        /// <param name="filename">The filename of the file to be extracted.</param>
        /// <returns>The contents of the file.</returns>
        public byte[] LoadFile(String filename)
        {
            byte[] data;
            // The name goes straight to the container, so any stored file, including content.xml,
            // can be read, not just manifest entries.
            reader.ExtractFile(filename, out data);
            return data;
        }

        /// <summary>
        /// Loads and extracts all the available image files from the current NAR archive.
        /// </summary>
        /// <returns>The list of images as byte arrays.</returns>
        public List<byte[]> LoadImages()
        {
            List<byte[]> images = new List<byte[]>();
            // This check only covers a null group; TrimManifest reads Count on all four groups
            // during Open, so a null group would already have failed there.
            if (manifest.Images != null)
            {
                byte[] data;
                // Entries are extracted in manifest order, and the list index matches
                // ImageFilenames after trimming.
                foreach (String filename in manifest.Images)
                {
                    reader.ExtractFile(filename, out data);
                    images.Add(data);
                }
            }
            return images;
        }
        
        /// <summary>
        /// Loads and extracts all the available thumbnails from the current NAR archive.
        /// </summary>
        /// <returns>The list of thumbnails as byte arrays.</returns>
        public List<byte[]> LoadThumbnails()
        {
            List<byte[]> thumbnails = new List<byte[]>();
            if (manifest.Thumbnails != null)
            {
                byte[] data;
                foreach (String filename in manifest.Thumbnails)
                {
                    reader.ExtractFile(filename, out data);
                    thumbnails.Add(data);
                }
            }
            return thumbnails;
        }

        /// <summary>
        /// Loads and extracts all the available viewfinder frames from the current NAR archive.
        /// </summary>
        /// <returns>The list of viewfinder frames as byte arrays.</returns>
        public List<byte[]> LoadViewfinderFrames()
        {
            List<byte[]> frames = new List<byte[]>();
            if (manifest.ViewfinderFrames != null)
            {
                byte[] data;
                foreach (String filename in manifest.ViewfinderFrames)
                {
                    reader.ExtractFile(filename, out data);
                    frames.Add(data);
                }
            }
            return frames;
        }

        /// <summary>
        /// Loads and extracts all the available data files from the current NAR archive.
        /// </summary>
        /// <returns>The list of data files as byte arrays.</returns>
        public List<byte[]> LoadDataFiles()
        {
            List<byte[]> datafiles = new List<byte[]>();
            if (manifest.DataFiles != null)
            {
                byte[] data;
                foreach (String filename in manifest.DataFiles)
                {
                    reader.ExtractFile(filename, out data);
                    datafiles.Add(data);
                }
            }
            return datafiles;
        }
        
        /// <summary>
        /// Closes the current .nar file and releases all resources allocated by NarReader.
        /// </summary>
        /// <exception cref="Exception">Throws if the archive is already closed</exception>
        public void Close()
        {
            // Close is not idempotent: a second call, or a call before Open, dereferences a null
            // reader and throws.
            reader.CloseArchive();
            reader.Dispose();
            reader = null;
            manifest = null;
        }
        
        public void Dispose()
        {
            // Closes an open archive; after an explicit Close, or without Open, there is nothing
            // left to release.
            if (reader != null)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Trims manifest to contain only the files that actually exist in the archive.
        /// </summary>
        /// <param name="narfiles">The list of files that reside in the .nar archive.</param>
        private void TrimManifest(String[] narfiles)
        {
            // Fast path: the archive holds the manifest entries plus content.xml, so equal counts
            // skip trimming. For example, 3 images and 3 thumbnails against 7 stored files skip
            // it. The check compares only counts, not names.
            int mcount = manifest.Images.Count + manifest.Thumbnails.Count + manifest.ViewfinderFrames.Count + manifest.DataFiles.Count;
            if (narfiles.Length-1 != mcount)
            {
                List<String> pool = new List<String>(narfiles);
                // content.xml is the manifest itself, not a payload, so it is removed before the
                // pool is matched against the groups.
                pool.Remove("content.xml");

                // Trim each group.
                Trim(manifest.Images, pool);
                // The groups share one pool and each match consumes its pool entry, so a name
                // listed in two groups, or twice, survives only as often as it is stored.
                Trim(manifest.Thumbnails, pool);
                Trim(manifest.ViewfinderFrames, pool);
                Trim(manifest.DataFiles, pool);
            }
        }
        
        /// <summary>
        /// Removes entries from 'group' if they don't exist in the pool.
        /// </summary>
        /// <param name="group">The group whose content to be trimmed.</param>
        /// <param name="pool">The pool that defines what is valid.</param>
        private void Trim(List<String> group, List<String> pool)
        {
            // The loop runs backwards so RemoveAt(i) does not shift the items still to be visited.
            for (int i = group.Count-1; i >= 0; i--)
            {
                int x = pool.IndexOf(group[i]);
                // Removing the matched entry lets each stored file satisfy only one manifest
                // entry.
                if (x >= 0)
                    pool.RemoveAt(x);
                else
                    group.RemoveAt(i); // not found -> remove
            }
        }
    }
}
