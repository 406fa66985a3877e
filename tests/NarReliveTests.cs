/*
 * Covers the NAR container, the Relive sequence builder and its XML, the capture latency log and
 * the page orientation derived from the accelerometer. The NAR check writes an archive to a temp
 * file with NarWriter and reads each part back with NarReader. The Relive check builds a sequence
 * from three frames and round-trips its XML across two cultures. TimestampCollector is static, so
 * its logged events carry over between its calls.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Phone.Controls;
using Nokia.NAR;
using Nokia.PureViewUtils;
using Nokia.Relive;
using Nokia.Relive.Xml;
using Windows.Devices.Sensors;
using Xunit;

namespace Tests
{
    public class NarReliveTests
    {
        [Fact]
        public void NarWriteThenRead()
        {
            // A random file name keeps runs from clashing.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".nar");
            var writer = new NarWriter { Application = "Tests" };
            writer.Open(path);
            // Image index 0 is stored as 0.jpg and its thumbnail as 0_thumb.jpg, as the reads
            // below show.
            writer.AddImage(new byte[] { 1, 2, 3 }, 0);
            writer.AddThumbnail(new byte[] { 4 }, 0);
            writer.AddDataFile(new byte[] { 5, 6 }, "relive.xml");
            // Close finishes the archive before a reader opens the same file.
            writer.Close();

            using (var reader = new NarReader())
            {
                reader.Open(path);
                Assert.Equal("Tests", reader.Application);
                Assert.Equal(new[] { "0.jpg" }, reader.ImageFilenames);
                Assert.True(reader.ContainsThumbnail("0_thumb.jpg"));
                Assert.Equal(new byte[] { 5, 6 }, reader.LoadFile("relive.xml"));
                Assert.Equal(new byte[] { 1, 2, 3 }, reader.LoadImages().Single());
                // Closed before the end of the using block, or never opened: disposing is quiet.
                reader.Close();
            }
            // Disposing a reader that was never opened must not throw.
            new NarReader().Dispose();
            File.Delete(path);
        }

        [Fact]
        public void ReliveFromFramesReadsBack()
        {
            var frames = new[] { new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 } };
            Nokia.Relive.ReliveSequence relive = ReliveCreator.GenerateLinearRelive(frames);
            // Each frame becomes a data file named by its index.
            Assert.Equal(new[] { "0_rlv.jpg", "1_rlv.jpg", "2_rlv.jpg" }, relive.DataFiles.Keys);

            Nokia.Relive.Xml.ReliveSequence xml = ReliveXml.Read(relive.Xml);
            // Three frames give two scenes, each from one frame to the next: the second scene has
            // frame 1 as background and frame 2 as image.
            Assert.Equal(2, xml.m_scenes.Length);
            Scene second = xml.m_scenes[1];
            Assert.Equal(410u, second.m_duration);
            Assert.Equal("1_rlv.jpg", second.m_backgroundImage.m_id);
            Assert.Equal("2_rlv.jpg", second.m_image.m_id);

            // Written under a comma decimal culture and read under a point one, an opacity keeps
            // its value.
            second.m_image.m_transition.m_opacityTo = 0.75f;
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                byte[] written = ReliveXml.Write(xml);
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                // Compared exactly, so the float must parse back unchanged.
                Assert.Equal(0.75f, ReliveXml.Read(written).m_scenes[1].m_image.m_transition.m_opacityTo);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CaptureLatencyLog()
        {
            // Before Start there is no log at all.
            Assert.Null(TimestampCollector.GetLog());
            TimestampCollector.Start();
            TimestampCollector.LogEvent(TimestampCollector.CaptureEvent.UI_ShutterKeyPressed);
            TimestampCollector.LogEvent(TimestampCollector.CaptureEvent.UI_RequestCaptureFromDriver, 0x5FFFFFFF0);
            // A 32-bit driver stamp gets the upper word of the previous event, with the wrap-around.
            TimestampCollector.LogEvent(TimestampCollector.CaptureEvent.Driver_CaptureCommandReceived, 0x10);
            TimestampCollector.Stop();
            string log = TimestampCollector.GetLog();
            Assert.Contains("UI_ShutterKeyPressed", log);
            Assert.Contains("0000000600000010", log);
            // The log holds exactly one '{'.
            Assert.Single(log.Split('{').Skip(1));
            // A 24-hour clock: the startup event that was not logged shows midnight.
            Assert.Contains(System.DateTime.MinValue.ToString(" HH:mm:ss.fff "), log);
        }

        [Theory]
        [InlineData(1.0, 0.0, PageOrientation.LandscapeRight)]
        [InlineData(-1.0, 0.0, PageOrientation.LandscapeLeft)]
        [InlineData(0.0, -1.0, PageOrientation.PortraitUp)]
        public void OrientationFromReading(double x, double y, PageOrientation expected)
        {
            // The reading set on the default accelerometer is the one the provider reads.
            Accelerometer.GetDefault().SetCurrentReading(new AccelerometerReading(x, y, 0));
            Assert.Equal(expected, OrientationProvider.GetPageOrientationFromAccelerometer());
        }
    }
}
