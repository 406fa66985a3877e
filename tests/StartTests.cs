/*
 * Runs the built program as a separate dotnet process, one process per command, over a pictures
 * folder and a local data folder, and checks what it prints. Run passes the two folders and the
 * command words as arguments and fails the test on a non-zero exit. Line picks the single output
 * line that matches a pattern, and Id takes the story or item id from it. The test chains commands
 * whose effects are kept in the local folder (captions, favourites, split, merge, delete) and
 * checks each effect on the next plain listing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program as its users run it: a process on a pictures folder and a local folder, with
    /// the geocoder stand-in reached through http_proxy.
    /// </summary>
    public class StartTests
    {
        private static string Run(string pictures, string local, params string[] action)
        {
            // Both streams are redirected so the listing can be returned and the error text can
            // explain a failed exit code.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            start.ArgumentList.Add(pictures);
            start.ArgumentList.Add(local);
            foreach (var word in action)
                start.ArgumentList.Add(word);
            // Reading TestServers.Url starts the test server if it is not running yet, and
            // http_proxy sends the child process's geocoding requests to it.
            start.Environment["http_proxy"] = TestServers.Url;
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, errors);
                return output;
            }
        }

        private static string Line(string output, string pattern)
        {
            var lines = output.Split('\n').Where(l => Regex.IsMatch(l, pattern)).ToList();
            // Zero matches and several matches both fail, with the whole output in the message, so
            // each pattern must pick out exactly one line.
            Assert.True(lines.Count == 1, pattern + " in:\n" + output);
            return lines[0];
        }

        private static string Id(string line)
        {
            // The first group is the word after a leading "story" or "item" and before the colon.
            // For example, "  story 12: Trip" gives 12; a line that does not match gives an empty
            // string.
            return Regex.Match(line, @"^\s*(?:story|item) (\w+):").Groups[1].Value;
        }

        [Fact]
        public void TimelineOfTwoTripsAndThePageActions()
        {
            // A folder and a file named with capitals, as the phone's file system found them whatever the case.
            string pictures = Path.Combine(TestMedia.TempFolder(), "Pictures");
            // Hours 0 to 2 at one place and 48 to 50 at another make the two groups that the
            // listing is expected to show as Helsinki and Tampere, with three items each.
            Directory.Move(TestApp.Pictures("hel1.jpg", 0, 60.17, 24.94, "hel2.jpg", 1, 60.17, 24.94, "Hel3_Cinemagraph.jpg", 2, 60.17, 24.94,
                "tre1.jpg", 48, 61.50, 23.76, "tre2.jpg", 49, 61.50, 23.76, "tre3.jpg", 50, 61.50, 23.76), pictures);
            // The .mp4.thm file beside Hel3_Cinemagraph.jpg is its companion video, which later
            // makes the item list as a cinemagraph with video/mp4 content.
            File.WriteAllBytes(Path.Combine(pictures, "Hel3_Cinemagraph.mp4.thm"), TestMedia.Mp4(TestApp.Day.ToUniversalTime()));
            File.WriteAllBytes(Path.Combine(pictures, "clip.mp4"), TestMedia.Mp4(TestApp.Day.AddDays(10).ToUniversalTime()));
            string local = Path.Combine(TestMedia.TempFolder(), "local");

            string output = Run(pictures, local);
            string helsinki = Id(Line(output, "place: Helsinki, 3 items"));
            string tampere = Id(Line(output, "place: Tampere, 3 items"));
            string clip = Id(Line(output, "clip.mp4"));

            // Caption words arrive as separate arguments and are joined with one space, as the
            // "Harbour boats" check below shows.
            Run(pictures, local, "caption", clip, "Harbour", "boats");
            Run(pictures, local, "favorite", tampere);
            output = Run(pictures, local);
            Assert.Contains("\"Harbour boats\"", Line(output, "clip.mp4"));
            Assert.EndsWith("favourite", Line(output, "place: Tampere").Trim());
            Assert.Contains("  story " + tampere + " Tampere", output);

            // The story's GUID is read straight from the program's database so that tour.mp4 can
            // name that story in its SVID box; the SVNM box carries the video's title.
            string database = Directory.GetFiles(local, Start.App.DatabaseFile, SearchOption.AllDirectories).Single();
            using (var db = new SQLite.SQLiteConnection(database))
            {
                var guid = Guid.Parse(db.ExecuteScalar<string>("SELECT StoryGuid FROM Story WHERE StoryId = ?", helsinki));
                File.WriteAllBytes(Path.Combine(pictures, "tour.mp4"), TestMedia.Mp4(TestApp.Day.ToUniversalTime(), null,
                    TestMedia.Box("SVID", guid.ToByteArray()), TestMedia.Box("SVNM", System.Text.Encoding.UTF8.GetBytes("Old town tour"))));
            }
            output = Run(pictures, local, "story", helsinki);
            string hel1 = Id(Line(output, "item .* hel1.jpg"));
            Line(output, @"content \d: Hel3_Cinemagraph.jpg \[cinemagraph\] video/mp4");
            Line(output, "story video: tour.mp4 \"Old town tour\"");
            Run(pictures, local, "caption", helsinki, "Old", "town");
            // Splitting at hel1 keeps hel1's item id and leaves the captioned story with two
            // items, as the next listing checks.
            Run(pictures, local, "split", helsinki, hel1);
            output = Run(pictures, local);
            Assert.Equal(hel1, Id(Line(output, "hel1.jpg")));
            Line(output, "\"Old town\" place: Helsinki, 2 items");

            Run(pictures, local, "merge", tampere, helsinki);
            output = Run(pictures, local);
            // The three Tampere items plus the two left in the Helsinki story make five, and Line
            // also requires exactly one line that starts with "story".
            Assert.Contains("5 items", Line(output, "^story"));

            // The delete command removes the file from the pictures folder itself, not only from
            // the listing.
            Run(pictures, local, "delete", clip);
            Assert.False(File.Exists(Path.Combine(pictures, "clip.mp4")));
            Assert.DoesNotContain("clip.mp4", Run(pictures, local));
        }
    }
}
