using System;
using System.IO;
using System.Linq;
using Nokia.NAR;
using Nokia.PureViewUtils;
using Nokia.Relive;
using Windows.Devices.Sensors;

namespace Example
{
    /// <summary>
    /// Runs the library jobs that the program itself does not reach. Usage:
    ///   nar-pack OUT.nar FILE...       pack files into a NAR (JPEGs as images, others as data files)
    ///   nar-list FILE.nar              list a NAR's manifest and contents
    ///   relive OUT.nar FRAME.jpg...    make a relive sequence from JPEG frames and store it in a NAR
    ///   latency                        print a capture latency log for one capture sequence
    ///   orientation X Y                the page orientation for an accelerometer reading
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "nar-pack":
                    NarPack(args[1], args.Skip(2).ToArray());
                    break;
                case "nar-list":
                    NarList(args[1]);
                    break;
                case "relive":
                    Relive(args[1], args.Skip(2).ToArray());
                    break;
                case "latency":
                    Latency();
                    break;
                case "orientation":
                    Accelerometer.GetDefault().SetCurrentReading(new AccelerometerReading(double.Parse(args[1]), double.Parse(args[2]), 0));
                    Console.WriteLine(OrientationProvider.GetPageOrientationFromAccelerometer());
                    break;
                default:
                    Console.Error.WriteLine("usage: nar-pack OUT.nar FILE... | nar-list FILE.nar | relive OUT.nar FRAME.jpg... | latency | orientation X Y");
                    return 2;
            }
            return 0;
        }

        private static void NarPack(string output, string[] files)
        {
            var writer = new NarWriter { Application = "example" };
            writer.Open(output);
            int image = 0;
            foreach (string file in files)
            {
                if (file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                {
                    writer.AddImage(File.ReadAllBytes(file), image++);
                }
                else
                {
                    writer.AddDataFile(File.ReadAllBytes(file), Path.GetFileName(file));
                }
            }
            writer.Close();
            Console.WriteLine("wrote " + output);
        }

        private static void NarList(string path)
        {
            using (var reader = new NarReader())
            {
                reader.Open(path);
                Console.WriteLine("application: " + reader.Application);
                foreach (string name in reader.ImageFilenames)
                    Console.WriteLine("image      " + name + " (" + reader.LoadFile(name).Length + " bytes)");
                foreach (string name in reader.ThumbnailFilenames)
                    Console.WriteLine("thumbnail  " + name + " (" + reader.LoadFile(name).Length + " bytes)");
                foreach (string name in reader.ViewfinderFrameFilenames)
                    Console.WriteLine("viewfinder " + name + " (" + reader.LoadFile(name).Length + " bytes)");
                foreach (string name in reader.DataFileFilenames)
                    Console.WriteLine("datafile   " + name + " (" + reader.LoadFile(name).Length + " bytes)");
            }
        }

        private static void Relive(string output, string[] frames)
        {
            ReliveSequence relive = ReliveCreator.GenerateLinearRelive(frames.Select(File.ReadAllBytes).ToList());
            var writer = new NarWriter { Application = "example" };
            writer.Open(output);
            foreach (var frame in relive.DataFiles)
            {
                writer.AddDataFile(frame.Value, frame.Key);
            }
            writer.AddDataFile(relive.Xml, ReliveSequence.ReliveFilename);
            writer.Close();
            Console.WriteLine("wrote " + output + " with " + relive.DataFiles.Count + " frames");
        }

        private static void Latency()
        {
            TimestampCollector.Start();
            TimestampCollector.LogEvent(TimestampCollector.StartupEvent.UI_ViewfinderVisible);
            foreach (TimestampCollector.CaptureEvent e in Enum.GetValues(typeof(TimestampCollector.CaptureEvent)))
            {
                if (e == TimestampCollector.CaptureEvent.Driver_CaptureCommandReceived || e == TimestampCollector.CaptureEvent.Driver_ExposureStart)
                {
                    // The driver reports the lower 32 bits of the timer.
                    TimestampCollector.LogEvent(e, System.Diagnostics.Stopwatch.GetTimestamp() & 0xffffffff);
                }
                else
                {
                    TimestampCollector.LogEvent(e);
                }
            }
            TimestampCollector.Stop();
            Console.Write(TimestampCollector.GetLog());
        }
    }
}
