using System;
using System.Collections.Generic;
using Nokia.DataContainer.Native;

namespace Nokia.NAR
{
    /// <summary>
    /// Provides a method of saving contents into a NAR archive.
    /// </summary>
    public class NarWriter
    {
        /// <summary>
        /// These sizes feed only the worst-case size estimate in Close: a fixed header plus the
        /// largest possible variable-length fields.
        /// </summary>
        private const int LOCAL_FILE_HEADER_SIZE = 30; // bytes
        private const int LOCAL_FILE_HEADER_FILE_NAME_MAX_SIZE = 65535; // bytes
        private const int LOCAL_FILE_HEADER_EXTRA_FIELD_MAX_SIZE = 65535; // bytes
        private const int CENTRAL_DIR_HEADER_SIZE = 46; // bytes
        private const int CENTRAL_DIR_HEADER_FILE_NAME_MAX_SIZE = 65535; // bytes
        private const int CENTRAL_DIR_HEADER_EXTRA_FIELD_MAX_SIZE = 65535; // bytes
        private const int CENTRAL_DIR_HEADER_FILE_COMMENT_MAX_SIZE = 65535; // bytes
        private const int END_OF_CENTRAL_DIR_RECORD_SIZE = 22; // bytes
        private const int END_OF_CENTRAL_DIR_RECORD_COMMENT_MAX_SIZE = 65535; // bytes

        private String path;
        private List<NarItem> items;
        private NarManifest manifest;

        /// <summary>
        /// Gets or sets the name of the application used for writing the archive.
        /// </summary>
        public String Application { get; set; }
        
        public NarWriter()
        {
            // Application defaults to an empty string, not null, and is copied into the manifest
            // when Open is called; later changes do not reach the current archive.
            this.Application = "";
        }

        /// <summary>
        /// Initializes this NarWriter instance for writing.
        /// </summary>
        /// <param name="path">The filename to be created as the archive.</param>
        public void Open(String path)
        {
            this.path = path;
            this.items = new List<NarItem>();
            this.manifest = new NarManifest();
            this.manifest.Application = this.Application;
        }

        /// <summary>
        /// Adds the captured image into the archive.
        /// </summary>
        /// <param name="image">The image file data.</param>
        /// <param name="index">The index of the current image (normally starts from 0).</param>
        public void AddImage(byte[] image, int index)
        {
            // Names come from the index alone, so adding two images with the same index gives
            // duplicate names in both the manifest and the archive.
            String filename = index + ".jpg";
            manifest.Images.Add(filename);
            AddItem(image, filename);
        }

        /// <summary>
        /// Adds the thumbnail of the captured image into the archive.
        /// </summary>
        /// <param name="image">The thumbnail file data.</param>
        /// <param name="index">The index of the thumbnail (normally starts from 0).</param>
        public void AddThumbnail(byte[] image, int index)
        {
            String filename = index + "_thumb.jpg";
            manifest.Thumbnails.Add(filename);
            AddItem(image, filename);
        }

        /// <summary>
        /// Adds the viewfinder frame of the captured image into the archive.
        /// </summary>
        /// <param name="image">The viewfinder frame file data.</param>
        /// <param name="index">The index of the image associated with this viewfinder frame (normally starts from 0).</param>
        public void AddViewfinderFrame(byte[] image, int index)
        {
            String filename = index + "_vff.jpg";
            manifest.ViewfinderFrames.Add(filename);
            AddItem(image, filename);
        }

        /// <summary>
        /// Adds a related data file into the archive.
        /// </summary>
        /// <param name="data">The data file data.</param>
        /// <param name="filename">The filename of the data.</param>
        public void AddDataFile(byte[] data, String filename)
        {
            // The caller-supplied name is not checked; a name such as "0.jpg" or the manifest's
            // own name would collide with generated entries.
            manifest.DataFiles.Add(filename);
            AddItem(data, filename);
        }

        /// <summary>
        /// Closes the underlying archive file and flushes data into it.
        /// </summary>
        public void Close()
        {
            // calculate archive file size
            long archiveSize = 0;
            // Each entry is charged 30 + 65535 + 65535 = 131100 bytes of local header margin.
            int localFileHeaderSizeMaxMargin = LOCAL_FILE_HEADER_SIZE + LOCAL_FILE_HEADER_FILE_NAME_MAX_SIZE + LOCAL_FILE_HEADER_EXTRA_FIELD_MAX_SIZE;
            // Plus 46 + 3 * 65535 = 196651 bytes of central directory margin, so each entry adds
            // its data length plus 327751 bytes.
            int cdirHeaderSizeMaxMargin = CENTRAL_DIR_HEADER_SIZE + CENTRAL_DIR_HEADER_FILE_NAME_MAX_SIZE + CENTRAL_DIR_HEADER_EXTRA_FIELD_MAX_SIZE + CENTRAL_DIR_HEADER_FILE_COMMENT_MAX_SIZE;
            // all the stuff added combined
            for (int i=0; i < items.Count; i++)
                archiveSize += items[i].data.Length + localFileHeaderSizeMaxMargin + cdirHeaderSizeMaxMargin;
            // the content.xml
            byte[] manifestXml = manifest.ToXml();
            // The manifest is serialized once here, and the same bytes are written below, so the
            // estimate and the written data agree.
            archiveSize += manifestXml.Length + localFileHeaderSizeMaxMargin + cdirHeaderSizeMaxMargin;
            // end of central directory
            int eofcdirSizeMaxMargin = END_OF_CENTRAL_DIR_RECORD_SIZE + END_OF_CENTRAL_DIR_RECORD_COMMENT_MAX_SIZE;
            // The total is an upper bound passed to writer.Init, which needs the size before
            // anything is written. With one 1000-byte item it is 1000 + manifest length + 2 *
            // 327751 + 65557.
            archiveSize += eofcdirSizeMaxMargin;

            // open writer
            DataContainerWriter writer = new DataContainerWriter();
            // Writing starts only here; the Add methods just buffer the byte arrays, so all data
            // stays in memory until Close.
            writer.Init(this.path, archiveSize);
            // write all files
            for (int i=0; i < items.Count; i++)
            {
                writer.Add(items[i].data, items[i].filename);
            }
            // The manifest is written after all the payload files.
            writer.Add(manifestXml, manifest.Filename); // manifest must be the last file
            writer.CloseArchive();
            writer.Dispose();
            writer = null;
            // After Close the writer must be opened again before adding more; Add methods would
            // otherwise dereference null lists.
            items.Clear();
            items = null;
            manifest = null;
            path = null;
        }


        private void AddItem(byte[] data, String filename)
        {
            NarItem item = new NarItem();
            item.data = data;
            item.filename = filename;
            items.Add(item);
        }

        private class NarItem
        {
            public byte[] data;
            public String filename;
        }
    }
}
