using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Nokia.NAR;

namespace Nokia.NAR
{
    /// <summary>
    /// Xml based manifest parser used in NAR files.
    /// </summary>
    public class NarManifest
    {
        /// <summary>
        /// Xml tags as constants.
        /// </summary>
        const string XmlTagVersion = "version";
        const string XmlTagContent = "content";
        const string XmlTagApplication = "application";
        const string XmlTagViewfinderFrame = "viewfinderframe";
        const string XmlTagThumbnail = "thumbnail";
        const string XmlTagImage = "image";
        const string XmlTagDataFile = "datafile";

        /// <summary>
        /// Filnames if the manifest file. Always "content.xml".
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// Application name that was used to create the NAR file.
        /// This information can be used to determine
        /// how to open the NAR file. Limited to display names wich are allowed
        /// to be used as file name and folder name.
        /// </summary>
        public string Application { get; set; }

        /// <summary>
        /// Version number of the NAR file.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// List of images that are contained in the NAR file.
        /// </summary>
        public List<string> Images { get; set; }

        /// <summary>
        /// List of thumbnails that are contained in the NAR file.
        /// </summary>
        public List<string> Thumbnails { get; set; }

        /// <summary>
        /// List of viewfinder frames that are contained in the NAR file.
        /// </summary>
        public List<string> ViewfinderFrames { get; set; }

        /// <summary>
        /// List of AR datafiles that are contained in the NAR file.
        /// Can be any number that fits to the device. Usually multiple
        /// for devices with other screen resolution.
        /// </summary>
        public List<string> DataFiles { get; set; }

        /// <summary>
        /// Initialize manifest.
        /// </summary>
        public NarManifest()
        {
            Init();
        }

        /// <summary>
        /// Parse given xml data to extract manifest information.
        /// </summary>
        /// <param name="xml">Manifest XML as byte array.</param>
        public NarManifest(byte[] xml)
        {
            // Init must run first so the lists exist before Add and untagged fields keep their
            // defaults.
            Init();

            // Malformed XML makes Read throw an XmlException, and a null array fails when the
            // MemoryStream is created.
            using (XmlReader reader = XmlReader.Create(new MemoryStream(xml)))
            {
                // Skips everything before the first content element. If there is none, the reader
                // ends at end of input, the loop below does nothing and the defaults from Init
                // remain.
                reader.ReadToFollowing(XmlTagContent);

                // Tags are matched by name at any depth and in any order. A repeated version or
                // application tag overwrites the earlier value, and repeated list tags append.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case XmlTagVersion:
                                Version = ReadNextTextValue(reader);
                                break;
                            case XmlTagApplication:
                                Application = ReadNextTextValue(reader);
                                break;
                            case XmlTagImage:
                                Images.Add(ReadNextTextValue(reader));
                                break;
                            case XmlTagThumbnail:
                                Thumbnails.Add(ReadNextTextValue(reader));
                                break;
                            case XmlTagViewfinderFrame:
                                ViewfinderFrames.Add(ReadNextTextValue(reader));
                                break;
                            case XmlTagDataFile:
                                DataFiles.Add(ReadNextTextValue(reader));
                                break;
                        }
                    }
                }
            }                            
        }

        /// <summary>
        /// Create an Xml version of the manifest in a byte array.
        /// Can be used to write the manifest to a NAR file.
        /// </summary>
        public byte[] ToXml()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";

            MemoryStream stream = new MemoryStream();

            // Disposing the writer flushes everything into the stream before its length is read
            // below.
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(XmlTagContent);

                // A null Version or Application is written as an empty element, which parses back
                // to null.
                writer.WriteElementString(XmlTagVersion, Version);
                writer.WriteElementString(XmlTagApplication, Application);
                
                // The lists are publicly settable, so each may have been set to null. An empty or
                // null list writes no elements.
                if (Images != null)
                {
                    foreach (string image in Images)
                    {
                        writer.WriteElementString(XmlTagImage, image);
                    }
                }

                if (Thumbnails != null)
                {
                    foreach (string thumb in Thumbnails)
                    {
                        writer.WriteElementString(XmlTagThumbnail, thumb);
                    }
                }

                if (ViewfinderFrames != null)
                {
                    foreach (string viewfinderFrame in ViewfinderFrames)
                    {
                        writer.WriteElementString(XmlTagViewfinderFrame, viewfinderFrame);
                    }
                }

                if (DataFiles != null)
                {
                    foreach (string data in DataFiles)
                    {
                        writer.WriteElementString(XmlTagDataFile, data);
                    }
                }
                
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
            }

            // return byte array
            byte[] result = new byte[stream.Length];
            // The writer leaves the position at the end, so it must be rewound before copying.
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(result, 0, (int)stream.Length);

            return result;
        }

        /// <summary>
        /// Find next node with text.
        /// </summary>
        private string ReadNextTextValue(XmlReader reader)
        {
            // Only a Text node directly after the start tag counts. An empty element, CDATA or a
            // nested element gives null, which can replace a default such as Version "1.1". An
            // empty element is not read past, so the next element's start is left to the caller.
            if (reader.IsEmptyElement)
            {
                return null;
            }
            reader.Read();
            if (reader.NodeType == XmlNodeType.Text)
            {
                return reader.Value;
            }

            return null;
        }

        /// <summary>
        /// Initialize manifest with default values.
        /// </summary>
        private void Init()
        {
            // Filename is never read from the XML and is always set here.
            this.Filename = "content.xml";
            this.Application = "";
            this.Version = "1.1";
            this.Images = new List<string>();
            this.Thumbnails = new List<string>();
            this.ViewfinderFrames = new List<string>();
            this.DataFiles = new List<string>();
        }
    }
}
