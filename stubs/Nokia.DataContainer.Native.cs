// Stand-in for the native Nokia.DataContainer.Native component: the NAR container read and written as a ZIP archive
// through System.IO.Compression.ZipArchive.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Windows.Storage;

namespace Nokia.DataContainer.Native
{
    /// <summary>Reads the entries of a container file.</summary>
    public sealed class DataContainerReader : IDisposable
    {
        private ZipArchive archive;

        /// <summary>
        /// Opens the container, found whatever the case of its path as on the phone; throws when the
        /// file is missing or not a container.
        /// </summary>
        public void Init(string filename)
        {
            archive = ZipFile.OpenRead(StorageFile.GetFileFromPathAsync(filename).AsTask().GetAwaiter().GetResult().Path);
        }

        public void GetFileList(out string[] files)
        {
            files = archive.Entries.Select(e => e.FullName).ToArray();
        }

        public void ExtractFile(string filename, out byte[] data)
        {
            ZipArchiveEntry entry = archive.GetEntry(filename);
            if (entry == null)
            {
                throw new FileNotFoundException("No such entry in the container", filename);
            }

            using (Stream stream = entry.Open())
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                data = memory.ToArray();
            }
        }

        public void CloseArchive()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
        }

        public void Dispose()
        {
            CloseArchive();
        }
    }

    /// <summary>Writes entries into a new container file.</summary>
    public sealed class DataContainerWriter : IDisposable
    {
        private ZipArchive archive;

        /// <summary>Creates the container; the size is the native writer's upper bound and is not needed here.</summary>
        public void Init(string path, long maxArchiveSize)
        {
            archive = ZipFile.Open(path, ZipArchiveMode.Create);
        }

        public void Add(byte[] data, string filename)
        {
            ZipArchiveEntry entry = archive.CreateEntry(filename, CompressionLevel.NoCompression);
            using (Stream stream = entry.Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        public void CloseArchive()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
        }

        public void Dispose()
        {
            CloseArchive();
        }
    }
}
