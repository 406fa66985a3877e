/*
 * Holds one generated relive as its XML bytes plus the frame files it names, keyed by file name;
 * Empty is a shared instance marking that no relive exists.
 */
using Nokia.Relive.Xml;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Nokia.Relive
{
    public class ReliveSequence
    {
        public static readonly ReliveSequence Empty = new ReliveSequence();
        /// <summary>
        /// Empty is ready at once without touching its null fields; any other instance needs at
        /// least one frame and non-empty XML.
        /// </summary>
        public bool IsReady { get { return IsEmpty || (reliveDataFiles.Count > 0 &&  reliveXml.Length > 0); } }
        public bool IsEmpty { get; private set; }

        public const string ReliveFilename = "relive.xml";
        private Dictionary<string, byte[]> reliveDataFiles;
        private byte[] reliveXml;

        public ReliveSequence(byte[] reliveXml, Dictionary<string, byte[]> reliveFrames)
        {
            this.reliveXml = reliveXml;
            this.reliveDataFiles = reliveFrames;
        }

        private ReliveSequence()
        {
            IsEmpty = true;
            reliveXml = null;
            reliveDataFiles = null;
        }

        public Dictionary<string, byte[]> DataFiles { get { return reliveDataFiles; } }
        public byte[] Xml { get { return reliveXml; } }
    }

}
