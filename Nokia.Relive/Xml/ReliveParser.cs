/*
 * Defines an in-memory model of a relive document, a sequence of timed scenes each fading an image
 * over a background image, and converts it to and from XML. ReliveXml.Write turns the model into
 * indented XML bytes with a relive root, one timeline and a scene element per scene.
 * ReliveXml.Read walks such bytes forward with an XmlReader and rebuilds the model. The two are
 * not exact inverses: Write always emits version "0.2" and skips non-opacity transitions, while
 * Read keeps whatever version it finds and treats any timeline stage other than "swipe" as loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Nokia.Relive.Xml
{
    public class ReliveSequence
    {
        /// <summary>
        /// Filled by Read from the file; Write ignores it.
        /// </summary>
        public string m_version;
        public TimelineType m_timelineType;
        public Scene[] m_scenes;
    }

    public class Scene
    {
        /// <summary>
        /// Scene length as written to the duration attribute; ReliveCreator fills it in
        /// milliseconds.
        /// </summary>
        public uint m_duration;
        public BackgroundImage m_backgroundImage;
        public Image m_image;
    }

    public class BackgroundImage
    {
        public string m_id;
    }

    public class Image
    {
        public string m_id;
        public Transition m_transition;
    }

    public class Transition
    {
        public TransitionType m_type;
        public float m_opacityFrom;
        public float m_opacityTo;
    }

    public enum TimelineType
    {
        TimelineTypeSwipe,
        TimelineTypeLoop
    }

    public enum TransitionType
    {
        TransitionTypeOpacity,
        TransitionTypeRegionOfInterest
    }

    public class ReliveXml
    {
        #region Constants
        // Relive XML tag and attribute names
        private const string RELIVE_VERSION = "0.2";
        private const string XML_TAG_RELIVE = "relive";
        private const string XML_ATTRIBUTE_RELIVE_VERSION = "version";
        private const string XML_TAG_TIMELINE = "timeline";
        // Timeline "Stage" and "Type" are the same and refer to the stage 
        private const string XML_ATTRIBUTE_TIMELINE_STAGE = "stage";
        private const string TIMELINE_TYPE_SWIPE = "swipe";
        private const string TIMELINE_TYPE_LOOP = "loop";
        private const string XML_TAG_SCENE = "scene";
        private const string XML_ATTRIBUTE_SCENE_DURATION = "duration";
        private const string XML_TAG_BGIMAGE = "background-image";
        private const string XML_TAG_IMAGE = "image";
        private const string XML_ATTRIBUTE_IMAGE_NAME = "name";
        private const string XML_TAG_TRANSITION = "transition";
        private const string XML_ATTRIBUTE_TRANSITION_TYPE = "type";
        private const string XML_ATTRIBUTE_TRANSITION_FROM = "from";
        private const string XML_ATTRIBUTE_TRANSITION_TO = "to";
        private const string TRANSITION_TYPE_OPACITY = "opacity";
        #endregion


        public static ReliveSequence Read(byte[] xml)
        {
            ReliveSequence relive = new ReliveSequence();
            // The reader only moves forward, so the relive element, then the timeline, then the
            // scenes must appear in that order to be found.
            using (XmlReader reader = XmlReader.Create(new MemoryStream(xml)))
            {
                // Read Relive sequence
                reader.ReadToFollowing(XML_TAG_RELIVE);
                relive.m_version = reader.GetAttribute(XML_ATTRIBUTE_RELIVE_VERSION);
                // Read timeline
                reader.ReadToFollowing(XML_TAG_TIMELINE);
                string type = reader.GetAttribute(XML_ATTRIBUTE_TIMELINE_STAGE);
                if (type != null) {
                    // Case-sensitive: "swipe" maps to swipe, while "Swipe", "loop" or any other
                    // value maps to loop; a missing attribute falls back to swipe.
                    relive.m_timelineType = type.Equals(TIMELINE_TYPE_SWIPE) ? TimelineType.TimelineTypeSwipe
                        : TimelineType.TimelineTypeLoop;
                }
                else {
                    relive.m_timelineType = TimelineType.TimelineTypeSwipe;
                }
                List<Scene> scenes = new List<Scene>();
                // Read scenes
                while (reader.ReadToFollowing(XML_TAG_SCENE))
                {
                    Scene scene = new Scene();
                    // A missing, non-numeric or negative duration makes uint.Parse throw, and the
                    // whole read fails.
                    scene.m_duration = uint.Parse(reader.GetAttribute(XML_ATTRIBUTE_SCENE_DURATION));
                    {
                        // Read images from subtree
                        using (XmlReader subtree = reader.ReadSubtree())
                        {
                            // The subtree reader walks only this scene; closing it at the end of
                            // the using block leaves the outer reader at the scene's end tag, so
                            // the next ReadToFollowing finds the following scene rather than
                            // something nested in this one.
                            while (subtree.Read())
                            {
                                // Process background image
                                if (subtree.NodeType == XmlNodeType.Element && subtree.Name.Equals(XML_TAG_BGIMAGE))
                                {
                                    // Each matching element overwrites the previous one, so with
                                    // several background images the last one wins.
                                    BackgroundImage background = new BackgroundImage();
                                    background.m_id = subtree.GetAttribute(XML_ATTRIBUTE_IMAGE_NAME);
                                    scene.m_backgroundImage = background;
                                }

                                // Process image
                                if (subtree.NodeType == XmlNodeType.Element && subtree.Name.Equals(XML_TAG_IMAGE))
                                {
                                    Image image = new Image();
                                    image.m_id = subtree.GetAttribute(XML_ATTRIBUTE_IMAGE_NAME);
                                    // Searches forward through the rest of the scene, not only
                                    // inside the image, and moves the subtree reader there, so the
                                    // loop resumes after the transition.
                                    if (subtree.ReadToFollowing(XML_TAG_TRANSITION))
                                    {
                                        // Process transition
                                        Transition transition = new Transition();

                                        // Any type other than "opacity" becomes region of
                                        // interest; a missing type attribute throws because Equals
                                        // is called on null.
                                        transition.m_type = (subtree.GetAttribute(XML_ATTRIBUTE_TRANSITION_TYPE).Equals(TRANSITION_TYPE_OPACITY)) ? TransitionType.TransitionTypeOpacity
    : TransitionType.TransitionTypeRegionOfInterest;
                                        // Parsed in the invariant culture that Write uses; a
                                        // comma, as written under a comma decimal culture, reads
                                        // as the decimal point.
                                        transition.m_opacityFrom = float.Parse(subtree.GetAttribute(XML_ATTRIBUTE_TRANSITION_FROM).Replace(',', '.'), CultureInfo.InvariantCulture);
                                        transition.m_opacityTo = float.Parse(subtree.GetAttribute(XML_ATTRIBUTE_TRANSITION_TO).Replace(',', '.'), CultureInfo.InvariantCulture);
                                        image.m_transition = transition;
                                    }
                                    scene.m_image = image;
                                }
                            }
                            // Added once per scene element, even when it held no images, so
                            // m_image or m_backgroundImage may stay null.
                            scenes.Add(scene);
                        }
                    }
                }

                relive.m_scenes = scenes.ToArray();
            }
           
            return relive;
        }

        public static byte[] Write(ReliveSequence relive)
        {
            // Tab indentation only affects layout; Read skips the whitespace it produces.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            // The writer is disposed at the end of the using block, which flushes its output into
            // this stream before it is copied below.
            MemoryStream xml = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(xml, settings))
            {
                // Write Relive sequence
                writer.WriteStartDocument();
                writer.WriteStartElement(XML_TAG_RELIVE);
                // Always the constant version, whatever m_version holds.
                writer.WriteAttributeString(XML_ATTRIBUTE_RELIVE_VERSION, RELIVE_VERSION);
                // Write timeline
                writer.WriteStartElement(XML_TAG_TIMELINE);
                writer.WriteAttributeString(XML_ATTRIBUTE_TIMELINE_STAGE, (relive.m_timelineType == TimelineType.TimelineTypeSwipe
                    ? TIMELINE_TYPE_SWIPE : TIMELINE_TYPE_LOOP));
                // Write scenes
                foreach (var scene in relive.m_scenes)
                {
                    // An empty scene array still yields a valid document with an empty timeline.
                    writer.WriteStartElement(XML_TAG_SCENE);
                    writer.WriteAttributeString(XML_ATTRIBUTE_SCENE_DURATION, scene.m_duration.ToString());
                    // Write background image
                    if (scene.m_backgroundImage != null)
                    {
                        writer.WriteStartElement(XML_TAG_BGIMAGE);
                        writer.WriteAttributeString(XML_ATTRIBUTE_IMAGE_NAME, scene.m_backgroundImage.m_id);
                        writer.WriteEndElement();
                    }
                    // Write image
                    if (scene.m_image != null)
                    {
                        writer.WriteStartElement(XML_TAG_IMAGE);
                        writer.WriteAttributeString(XML_ATTRIBUTE_IMAGE_NAME, scene.m_image.m_id);
                        // Write image transition
                        if (scene.m_image.m_transition != null)
                        {
                            var transition = scene.m_image.m_transition;
                            // Only opacity transitions are written; a region-of-interest
                            // transition is left out, so reading the result back gives an image
                            // with no transition.
                            if (transition.m_type == TransitionType.TransitionTypeOpacity)
                            {
                                writer.WriteStartElement(XML_TAG_TRANSITION);
                                writer.WriteAttributeString(XML_ATTRIBUTE_TRANSITION_TYPE, TRANSITION_TYPE_OPACITY);
                                // Invariant culture gives a dot decimal point, for example 0.5 as
                                // "0.5", whatever the current locale.
                                writer.WriteAttributeString(XML_ATTRIBUTE_TRANSITION_FROM, transition.m_opacityFrom.ToString(CultureInfo.InvariantCulture));
                                writer.WriteAttributeString(XML_ATTRIBUTE_TRANSITION_TO, transition.m_opacityTo.ToString(CultureInfo.InvariantCulture));
                                writer.WriteEndElement();
                            }
                        }
                        writer.WriteEndElement();
                    }
                    else
                    {
                        // Every scene must have an image; this exception aborts the write and no
                        // bytes are returned.
                        throw new FormatException("Scene must have an image.");
                    }
                    writer.WriteEndElement();
                }

                // Finish document
                writer.WriteEndElement();
                // The call before this closes the timeline; this one closes the relive root.
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            // Copies the whole stream from the start; Seek is needed because writing left the
            // position at the end.
            byte[] memoryBuffer = new byte[xml.Length];
            xml.Seek(0, System.IO.SeekOrigin.Begin);
            xml.Read(memoryBuffer, 0, (int)xml.Length);

            return memoryBuffer;
        }
    }
}
