/*
 * Picks a job from the first command-line argument and runs it with the arguments that follow.
 * Numbers are parsed with the invariant culture, and results go to the console. A missing or
 * unknown command prints the usage to standard error and returns 2; every job that completes
 * returns 0.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Lumia.Location;
using Lumia.Location.Here;
using Lumia.Location.Phone.Here;
using MediaMetadata;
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
    ///   metadata FILE                  print a JPEG's, MP4's or PNG's type, times and GPS position
    ///   set-gps FILE LAT LON [ALT]     set a JPEG's, MP4's or PNG's GPS position
    ///   places TEXT LAT LON            places whose names match the text, and suggestions near the point
    ///   story-files FILE...            whether each file can go into a story, and which file plays for it
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments, the empty string matches no case and ends in the usage message.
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
                    // The reading is stored first (X and Y from the arguments, Z as 0) because the
                    // orientation call reads the current reading of the default accelerometer.
                    Accelerometer.GetDefault().SetCurrentReading(new AccelerometerReading(Number(args[1]), Number(args[2]), 0));
                    Console.WriteLine(OrientationProvider.GetPageOrientationFromAccelerometer());
                    break;
                case "metadata":
                    PrintMetadata(args[1]);
                    break;
                case "set-gps":
                    // The altitude is optional and defaults to 0 when only latitude and longitude
                    // are given.
                    SetGps(args[1], Number(args[2]), Number(args[3]), args.Length > 4 ? Number(args[4]) : 0);
                    break;
                case "places":
                    Places(args[1], Number(args[2]), Number(args[3]));
                    break;
                case "story-files":
                    foreach (string file in args.Skip(1))
                    {
                        // Each file gets two separate checks; a null playback file is printed as
                        // "nothing".
                        Console.WriteLine(file + ": " + (StoryRendererController.StoryRendererInterface.IsFileSupported(file) ? "can go into a story" : "not for a story")
                            + ", plays " + (StoryRendererController.FileDetection.DecidePlaybackFile(file) ?? "nothing"));
                    }
                    break;
                default:
                    Console.Error.WriteLine("usage: nar-pack OUT.nar FILE... | nar-list FILE.nar | relive OUT.nar FRAME.jpg... | latency | orientation X Y | metadata FILE | set-gps FILE LAT LON [ALT] | places TEXT LAT LON | story-files FILE...");
                    return 2;
            }
            return 0;
        }

        private static double Number(string text)
        {
            // Uses the invariant culture, so "48.85" means 48.85 in any locale and "48,85" fails
            // to parse.
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static void Places(string text, double latitude, double longitude)
        {
            var configuration = new Configuration(CultureInfo.CurrentCulture);
            var endpoint = new Endpoint();
            SearchResponse search;
            // The text search is sent on its own, with no location. Result blocks until the reply
            // arrives, and nothing is printed when the reply cannot be parsed.
            using (Stream stream = endpoint.Send(new SearchRequest(configuration, text)).Result)
            {
                if (SearchResponse.TryParse(stream, out search))
                {
                    // The i-th location is printed with the i-th place.
                    for (int i = 0; i < search.Count; i++)
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "place: {0} ({1}) at {2:0.####} {3:0.####}",
                            search[i].Name, search[i].ToString(Granularity.Country), search.Locations[i].Latitude, search.Locations[i].Longitude));
                }
            }
            SearchSuggestionsResponse suggestions;
            // The suggestions request carries the point as well as the text; a reply that cannot
            // be parsed is skipped without a message.
            using (Stream stream = endpoint.Send(new SearchSuggestionsRequest(configuration, new Location(latitude, longitude), text)).Result)
            {
                if (SearchSuggestionsResponse.TryParse(stream, out suggestions))
                    Console.WriteLine("suggestions: " + string.Join(", ", suggestions));
            }
        }

        private static BaseMedia OpenMedia(string path)
        {
            // The extension is lower-cased, so ".PNG" and ".MOV" are recognised; any other
            // extension, or none, opens the file as a JPEG.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".png")
                return new PngImage(path);
            if (extension == ".mp4" || extension == ".mov" || extension == ".3gp")
                return new Mp4Video(path);
            return new JpegImage(path, true);
        }

        private static void PrintMetadata(string path)
        {
            using (BaseMedia media = OpenMedia(path))
            {
                Console.WriteLine("type: " + media.Filetype);
                foreach (var stamp in media.GetTimeStamps())
                    Console.WriteLine(stamp.Key + ": " + stamp.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                var location = media.GetGPSLocation();
                // A position counts as absent when there is none or its latitude is NaN; otherwise
                // latitude and longitude are printed with up to six decimals.
                Console.WriteLine(location == null || double.IsNaN(location.Latitude)
                    ? "gps: none"
                    : string.Format(CultureInfo.InvariantCulture, "gps: {0:0.######} {1:0.######} {2:0.##}", location.Latitude, location.Longitude, location.Altitude));
                var jpeg = media as JpegImage;
                if (jpeg != null)
                    Console.Write(jpeg.GetMetadata());
                var png = media as PngImage;
                if (png != null)
                    Console.WriteLine("size: " + png.GetDimensions().Width + "x" + png.GetDimensions().Height);
            }
        }

        private static void SetGps(string path, double latitude, double longitude, double altitude)
        {
            using (BaseMedia media = OpenMedia(path))
            {
                media.SetGPSLocation(new System.Device.Location.GeoCoordinate(latitude, longitude, altitude));
                // The media is written back to the same path it was read from; the output reports
                // whether WriteStream returned true.
                Console.WriteLine(media.WriteStream(path) ? "written" : "not written");
            }
        }

        private static void NarPack(string output, string[] files)
        {
            var writer = new NarWriter { Application = "example" };
            writer.Open(output);
            // The index goes up only for JPEGs. For example, a.jpg b.txt c.jpg gives images 0 and
            // 1, and b.txt is stored as data file "b.txt".
            int image = 0;
            foreach (string file in files)
            {
                // The match ignores case, so ".JPG" counts as an image, but ".jpeg" files go in as
                // data files.
                if (file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                {
                    writer.AddImage(File.ReadAllBytes(file), image++);
                }
                else
                {
                    writer.AddDataFile(File.ReadAllBytes(file), Path.GetFileName(file));
                }
            }
            // Close comes after every file has been added; the output path is printed only once
            // Close has returned.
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
            // All frames are read into memory before the sequence is built; its frame data files
            // are written first, then its XML under ReliveFilename.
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
            // Logging happens between Start and Stop, and the log is read only after Stop.
            TimestampCollector.Start();
            TimestampCollector.LogEvent(TimestampCollector.StartupEvent.UI_ViewfinderVisible);
            // Logs every capture event, taken in the order of their numeric values, after the
            // viewfinder startup event.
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
