/*
 * Builds a linear relive from an ordered set of JPEG frames. Each frame is stored under a
 * generated name, and consecutive frames are paired into cross-fade scenes. The scenes are
 * serialized with ReliveXml.Write, and the result bundles the XML bytes with the name-to-bytes
 * map. When no duration is given, the time per scene is looked up from the frame count, so fewer
 * frames get longer transitions.
 */
using Nokia.Relive.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Nokia.Relive
{
    public static class ReliveCreator
    {
        /// <summary>
        /// Suffix shared by generated frame names and by IsReliveImageFile; the match there ignores
        /// case, so "3_RLV.JPG" counts.
        /// </summary>
        private const string ReliveFilenameType = "_rlv.jpg";

        private const int ReliveDefaultTransitionTimeMs = 250;
        private const int ReliveFrameWidth = 1280;
        private const int ReliveFrameHeight = 720;

        public static readonly Size ReliveSize = new Size(ReliveFrameWidth, ReliveFrameHeight);
        /// <summary>
        /// Indexed by frame count and capped at the last entry: 2 frames give 500 ms, 4 give 320
        /// ms, 6 or more give 150 ms, and 0 or 1 give the default 250 ms.
        /// </summary>
        private static readonly int[] ReliveTransitionTimeByFrameCount =
            { ReliveDefaultTransitionTimeMs, ReliveDefaultTransitionTimeMs, 500, 410, 320, 230, 150 };

        public static ReliveSequence GenerateLinearRelive(IEnumerable<byte[]> jpegFrames)
        {
            // The frame sequence is enumerated here to count it and again in CreateReliveFileList,
            // so it must yield the same frames both times.
            return GenerateLinearRelive(jpegFrames, CalculateFrameDurationFromNumberOfFrames(jpegFrames.ToList().Count));
        }

        public static ReliveSequence GenerateLinearRelive(IEnumerable<byte[]> jpegFrames, int transitionDuration)
        {
            Dictionary<string, byte[]> reliveFrames = CreateReliveFileList(jpegFrames);
            return GenerateFromFrames(reliveFrames, transitionDuration);
        }

        public static bool IsReliveImageFile(string filename)
        {
            return filename.EndsWith(ReliveFilenameType, StringComparison.OrdinalIgnoreCase);
        }

        private static ReliveSequence GenerateFromFrames(Dictionary<string, byte[]> reliveFrames, int sceneDuration)
        {
            List<Scene> scenes = new List<Scene>();
            // n frames give n-1 scenes, each fading from frame i-1 to frame i; with 0 or 1 frame
            // the loop never runs and the XML holds a timeline with no scenes.
            var frameNames = new List<string>(reliveFrames.Keys);

            // Make transitions between two subsequent frames
            for (int frameIndex = 1; frameIndex < frameNames.Count; frameIndex++)
            {
                scenes.Add(MakeScene(frameNames.ElementAt(frameIndex-1), frameNames.ElementAt(frameIndex), sceneDuration));
            }

            // Always a swipe timeline; no version is set here because Write emits its own.
            Nokia.Relive.Xml.ReliveSequence relive = new Nokia.Relive.Xml.ReliveSequence { m_timelineType = TimelineType.TimelineTypeSwipe, m_scenes = scenes.ToArray() };
            byte[] reliveXml = ReliveXml.Write(relive);
            return new Nokia.Relive.ReliveSequence(reliveXml, reliveFrames);
        }

        /// <summary>
        /// Creates transitions between each pair of subsequent frames
        /// </summary>
        private static List<Scene> CreateScenesForAllFrames(List<string> frameFilenames, int duration)
        {
            List<Scene> scenes = new List<Scene>();

            if (frameFilenames.Count >= 2)
            {
                String fromFilename = frameFilenames.ElementAt(0);
                // Make transitions between two subsequent frames
                foreach (String toFilename in frameFilenames.GetRange(1, frameFilenames.Count - 1))
                {
                    scenes.Add(MakeScene(fromFilename, toFilename, duration));
                    fromFilename = toFilename;
                }
            }

            return scenes;
        }

        private static Dictionary<string, byte[]> CreateReliveFileList(IEnumerable<byte[]> reliveFrames)
        {
            var reliveDataFiles = new Dictionary<string, byte[]>();

            int frameIndex = 0;
            string reliveJpegFilename;
            foreach (byte[] reliveFrame in reliveFrames)
            {
                // Names follow position: the first frame is "0_rlv.jpg" and the next "1_rlv.jpg",
                // so keys never collide and Add cannot throw for duplicates.
                reliveJpegFilename = (frameIndex + ReliveFilenameType);
                reliveDataFiles.Add(reliveJpegFilename, reliveFrame);
                ++frameIndex;
            }

            return reliveDataFiles;
        }

        /// <summary>
        /// Calculates the relive time transition duration based on how many frames there are.
        /// The smaller the number of frames, the bigger the transition time.
        /// The range of transition time will be the indices of ReliveTransitionTimeByFrameCount
        /// </summary>
        private static int CalculateFrameDurationFromNumberOfFrames(int numberOfFrames)
        {
            return ReliveTransitionTimeByFrameCount[Math.Min(numberOfFrames, ReliveTransitionTimeByFrameCount.Count()-1)];
        }

        private static Scene MakeScene(string fromFilename, string toFilename, int duration)
        {
            Scene scene = new Scene();
            BackgroundImage background = new BackgroundImage { m_id = fromFilename };

            // The new frame fades in from fully transparent (0) to opaque (1) over the previous
            // frame, which is shown as background.
            Transition transition = new Transition { m_type = TransitionType.TransitionTypeOpacity, m_opacityFrom = 0, m_opacityTo = 1 };

            Image image = new Image { m_id = toFilename, m_transition = transition };
            scene.m_backgroundImage = background;
            scene.m_image = image;
            // In the default unchecked context a negative duration wraps to a large unsigned
            // value.
            scene.m_duration = (uint)duration;

            return scene;
        }
    }
}
