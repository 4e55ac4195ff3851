/*
 * Each test gets a fresh scratch root from the constructor, fills the asset database with AddEntry
 * and the volume's media folder with AddFolder or AddClip, and then calls Run. It checks the exit
 * code, the console text, the reports in the logs folder and the rewritten database file. Cleanup
 * tests run the program twice. The first scan writes FsErrorReport.log or DbErrorReport.log, and
 * the second run acts on that report. Dispose deletes the whole root, so no test sees another's
 * files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CheckOSAN.Tests
{
    /// <summary>
    /// Runs CheckOSAN.exe under mono as a user does, against an asset database and a volume built
    /// in a scratch folder, with the AppService stand-in and the report folder pointed at them.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The expected first line of DbErrorReport.log; tests compare the whole report text, so
        /// the header must match exactly.
        /// </summary>
        private const string DbReportHeader = "MovieName\tMovieId\n";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. xUnit builds a new instance for each
        /// test, so each test gets its own folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "CheckOSAN-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The media folder sits inside root/volume, the folder that the database's first line
        /// names.
        /// </summary>
        private string Media => Path.Combine(_root, "volume", "media");
        private string Logs => Path.Combine(_root, "logs");
        private string Db => Path.Combine(_root, "assets.db");

        public JobTests()
        {
            Directory.CreateDirectory(Media);
            Directory.CreateDirectory(Logs);
            // The relative first line "volume" resolves against the database file's own folder,
            // which gives root/volume as the DatasetName.
            File.WriteAllText(Db, "volume\n");
        }

        public void Dispose()
        {
            // A recursive delete also removes the reports, FSValidFiles.log and any log file a
            // test wrote.
            Directory.Delete(_root, true);
        }

        #region Jobs

        [Fact]
        public void UsageAndArgumentErrors()
        {
            // A host name with no -f or -d prints the usage text and exits with 1.
            var usage = Run("", "localhost");
            Assert.Equal(1, usage.exit);
            Assert.Contains("[options...] serverHostName", usage.output);

            var noCheck = Run("", "-n", "localhost");
            Assert.Equal(1, noCheck.exit);
            Assert.Contains("*** Must specify -f or -d option.", noCheck.output);

            var missingValues = new[]
            {
                ("-l", "Must specify log filename with -l argument."), ("-u", "Must specify username."),
                ("-p", "Must specify password."), ("-dom", "Must specify domain.")
            };
            foreach (var (option, message) in missingValues)
            {
                // Each value-taking option sits just before the host name, so it gets no value of
                // its own. The output must hold both the -x complaint and the missing-value
                // message, so both errors are reported in one run.
                var missing = Run("", "-f", "-x", option, "localhost");
                Assert.Equal(1, missing.exit);
                Assert.Contains("*** Unrecognized argument '-x'", missing.output);
                Assert.Contains(message, missing.output);
            }
        }

        [Fact]
        public void ConnectsToHostAndFindsVolume()
        {
            string log = Path.Combine(_root, "out.log");
            // Connect refuses any name that is not localhost, this machine's name or a loopback
            // address. The message goes to the -l log file, not the console.
            var unreachable = Run("", "-f", "-l", log, "no-such-host.invalid");
            Assert.Equal(1, unreachable.exit);
            Assert.Contains("*** Unable to connect to host no-such-host.invalid", File.ReadAllText(log));

            var withCredentials = Run("", "-f", "-u", "operator", "-p", "secret", "-dom", "studio", "-e", "127.0.0.1");
            Assert.Equal(0, withCredentials.exit);

            // The database and volume folder still exist, so connecting succeeds and only the
            // media scan fails.
            Directory.Delete(Media, true);
            var noMedia = Run("", "-f", "localhost");
            Assert.Equal(1, noMedia.exit);
            Assert.Contains("*** Unable to access directory", noMedia.output);
        }

        [Fact]
        public void FilesystemScanReportsUnreferencedFolders()
        {
            AddClip("News", "Kept", "1");
            string orphan = AddFolder("News", "Orphan", null);
            // 1536 bytes is 1.50 KB, which the report's last column shows (period or comma by
            // culture). In MB it is about 0.0015, so the summary rounds to 0.00.
            File.WriteAllBytes(Path.Combine(orphan, "a.mxf"), new byte[1536]);

            var run = Run("", "-f", "-r", "localhost");
            Assert.Equal(0, run.exit);
            Assert.Contains("1 orphaned media directories found", run.output);
            Assert.Contains("Estimated disk usage of orphaned media: 0.00 MB", run.output);
            string report = Report("FsErrorReport.log");
            Assert.Matches(@"\\News\\Orphan\.cmf\t[^\t]+\t[^\t]+\t1[.,]50\n$", report);
            Assert.DoesNotContain("Kept", report);
            // FSValidFiles.log lands in the working directory that Run sets, not in the logs
            // folder.
            Assert.Contains("\\News\\Kept.cmf\t", File.ReadAllText(Path.Combine(_root, "FSValidFiles.log")));
        }

        [Fact]
        public void FilesystemCleanupDeletesListedFolders()
        {
            string orphan = AddFolder("News", "Orphan", null);
            string gone = AddFolder("News", "Gone", null);
            // This scan lists both Orphan and Gone. Removing Gone afterwards means the cleanup
            // finds one of its two listed folders.
            Run("", "-f", "localhost");
            Directory.Delete(gone);

            var run = Run("", "-f", "-n", "localhost");
            Assert.False(Directory.Exists(orphan));
            Assert.Contains("Directory not found", run.output);
            Assert.Contains("deleted 1 files out of 2", run.output);
        }

        [Fact]
        public void DatabaseScanReportsEntriesWithoutMedia()
        {
            AddClip("News", "Kept", "1");
            AddEntry("News", "NoFolder", "2");
            AddEntry("News", "NoXml", "3");
            // NoXml has a folder but no XML, NoFolder has no folder, and Kept is complete, so two
            // entries are expected.
            AddFolder("News", "NoXml", null);
            // More movie XMLs than Run's limit of open files: each must be closed after reading.
            foreach (int i in Enumerable.Range(0, 100))
                AddClip("Many", $"Clip{i}", $"m{i}");

            var run = Run("", "-d", "localhost");
            Assert.Equal(0, run.exit);
            Assert.Contains("2 orphaned database entries found", run.output);
            Assert.Equal(DbReportHeader + "News/NoFolder\t2\nNews/NoXml\t3\n", Report("DbErrorReport.log"));
        }

        [Fact]
        public void DatabaseCleanupDeletesEntryThenFolder()
        {
            AddClip("News", "Kept", "1");
            AddEntry("News", "NoXml", "2");
            string noXml = AddFolder("News", "NoXml", null);
            Run("", "-d", "localhost");
            // Adds a report line for a clip the database lacks; the cleanup is expected to say so
            // and count it as not deleted.
            File.AppendAllText(Path.Combine(Logs, "DbErrorReport.log"), "News/Ghost\t9\n");

            var run = Run("", "-d", "-n", "localhost");
            Assert.False(Directory.Exists(noXml));
            // DeleteAsset rewrites the file as the volume line plus the remaining rows, each
            // followed by a newline.
            Assert.Equal("volume\nKept\t1\tNews\t0\n", File.ReadAllText(Db));
            Assert.Contains("Clip 'edl/cmf//local/" + Path.Combine(_root, "volume") + "/News/Ghost' does not exist in database", run.output);
            Assert.Contains("deleted 1 movies out of 2", run.output);
        }

        [Fact]
        public void OutputGoesToLogFileAndVerboseAddsDetail()
        {
            AddClip("News", "Kept", "1");
            string log = Path.Combine(_root, "out.log");

            // The test expects the clip line on the console and the per-file detail in the -l log
            // file.
            var verbose = Run("", "-f", "-d", "-v", "-l", log, "localhost");
            Assert.Contains("Checking for clip 'Kept' in bin 'News'", verbose.output);
            Assert.Contains(" - Verifying presence of 'Kept.mxf'", File.ReadAllText(log));

            // The tests expect a -d run with an existing report to start cleanup (see the
            // interactive test), so the report is removed to get a plain scan.
            File.Delete(Path.Combine(Logs, "DbErrorReport.log"));
            var quiet = Run("", "-d", "localhost");
            Assert.Contains("Database check completed", quiet.output);
            Assert.DoesNotContain("Verifying presence", quiet.output);
        }

        #endregion

        #region Rules

        [Fact]
        public void DatabaseScanChecksEveryFileTheXmlNames()
        {
            AddClip("Source", "Master", "10");
            AddEntry("News", "Version7", "11");
            // Version 7 XML names files in segments; "10/Master.mxf" points into movie 10's
            // folder. The index name is the file name with '.' made '_' plus ".idx".
            AddFolder("News", "Version7", Version7Xml("Version7.mxf", "10/Master.mxf"), "Version7.mxf", "Version7_mxf.idx");
            AddEntry("News", "OtherMovie", "12");
            // The MasterId makes the file resolve in movie 10's folder; this entry is expected to
            // pass.
            AddFolder("News", "OtherMovie", Version8Xml("Master.mxf", "10"));
            AddEntry("News", "NoEssence", "13");
            AddFolder("News", "NoEssence", Version8Xml("x.mxf"), "x_mxf.idx");
            AddEntry("News", "NoIndex", "14");
            AddFolder("News", "NoIndex", Version7Xml("x.mxf"), "x.mxf");
            AddEntry("News", "NoMovie", "15");
            // Movie 99 has no database row, so this entry is reported with a warning.
            AddFolder("News", "NoMovie", Version7Xml("99/x.mxf"));
            AddEntry("News", "BadXml", "16");
            AddFolder("News", "BadXml", "<Asset>");
            AddEntry("News", "NoFileName", "17");
            AddFolder("News", "NoFileName", "<Asset><HiResFormat><MediaFile/></HiResFormat></Asset>");

            var run = Run("", "-d", "localhost");
            Assert.Contains("*** Movie '99' referenced by movie", run.output);
            Assert.Contains("*** Invalid XML file", run.output);
            Assert.Equal(DbReportHeader + "News/NoEssence\t13\nNews/NoIndex\t14\nNews/NoMovie\t15\nNews/BadXml\t16\nNews/NoFileName\t17\n",
                Report("DbErrorReport.log"));
        }

        [Fact]
        public void DatabaseRowsComeInPages()
        {
            // Two hundred rows with no folders, so all are orphaned. Clip199 reaches the report
            // only if every row is fetched.
            File.AppendAllText(Db, string.Concat(Enumerable.Range(0, 200).Select(i => $"Clip{i}\t{i}\tNews\t0\n")));

            var run = Run("", "-d", "localhost");
            Assert.Contains("200 clips in database", run.output);
            Assert.Contains("News/Clip199\t199\n", Report("DbErrorReport.log"));
        }

        [Fact]
        public void FilesystemScanIgnoresCaseAndWalksNestedBins()
        {
            // Database bin "News/Today" and clip "Clip" must match folder news/TODAY/CLIP.cmf
            // despite case, while Deep, three bins down, is orphaned.
            AddEntry("News/Today", "Clip", "1");
            AddFolder("news/TODAY", "CLIP", null);
            AddFolder("A/B/C", "Deep", null);

            var run = Run("", "-f", "localhost");
            Assert.Contains("1 orphaned media directories found", run.output);
            Assert.Contains("\\A\\B\\C\\Deep.cmf\t", Report("FsErrorReport.log"));
        }

        [Fact]
        public void DatabaseScanAfterFilesystemCleanupRebuildsClipLists()
        {
            AddEntry("News", "NoFolder", "1");
            AddFolder("News", "Orphan", null);
            Run("", "-f", "localhost");

            // -n deletes Orphan without asking, then the database scan must rebuild its clip list
            // and report only NoFolder.
            var run = Run("", "-f", "-d", "-n", "localhost");
            Assert.Equal(0, run.exit);
            Assert.Contains("Building list of clips from database", run.output);
            Assert.Equal(DbReportHeader + "News/NoFolder\t1\n", Report("DbErrorReport.log"));
        }

        [Fact]
        public void InteractiveCleanupNotAnsweredYesDeletesNothing()
        {
            AddEntry("News", "NoFolder", "1");
            string orphan = AddFolder("News", "Orphan", null);
            Run("", "-f", "-d", "localhost");

            // "nn" answers No to each prompt, so neither the folder nor the database row goes.
            var run = Run("nn", "-f", "-d", "localhost");
            Assert.Contains("Proceed with deletion of News/NoFolder (1) (Y/N)?", run.output);
            Assert.True(Directory.Exists(orphan));
            Assert.Contains("NoFolder", File.ReadAllText(Db));
        }

        #endregion

        #region Helpers

        private void AddEntry(string bin, string name, string id)
        {
            // Columns follow AssetColumns: Name, MovieId, Bin, BinId; BinId is always 0 here.
            File.AppendAllText(Db, $"{name}\t{id}\t{bin}\t0\n");
        }

        /// <summary>
        /// Makes bin/name.cmf with the movie XML, when given, and the named files.
        /// </summary>
        private string AddFolder(string bin, string name, string xml, params string[] files)
        {
            // A bin with '/' makes nested folders, and the folder is the clip name plus ".cmf".
            string dir = Path.Combine(Media, bin, name + ".cmf");
            Directory.CreateDirectory(dir);
            if (xml != null)
                File.WriteAllText(Path.Combine(dir, name + ".xml"), xml);
            foreach (string file in files)
                File.WriteAllText(Path.Combine(dir, file), "data");
            return dir;
        }

        /// <summary>
        /// A database entry with its folder, version 8 XML, essence and index file.
        /// </summary>
        private void AddClip(string bin, string name, string id)
        {
            AddEntry(bin, name, id);
            // The index name follows the clip name plus "_mxf.idx".
            AddFolder(bin, name, Version8Xml(name + ".mxf"), name + ".mxf", name + "_mxf.idx");
        }

        private static string Version8Xml(string fileName, string masterId = null)
        {
            // The MasterId attribute is written only when an id is given.
            string master = masterId == null ? "" : $" MasterId=\"{masterId}\"";
            return $"<Asset><HiResFormat><MediaFile FileName=\"{fileName}\"{master}/></HiResFormat></Asset>";
        }

        private static string Version7Xml(params string[] fileNames)
        {
            return "<Movie xmlns=\"PdrDB__1.0\">" + string.Concat(fileNames.Select(f => $"<MediaSegment FileName=\"{f}\"/>")) + "</Movie>";
        }

        private string Report(string name)
        {
            return File.ReadAllText(Path.Combine(Logs, name));
        }

        private (int exit, string output) Run(string input, params string[] args)
        {
            // The program is expected beside the test assembly.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CheckOSAN.exe");
            // prlimit lowers the soft limit of open files, as on a machine with a low default.
            var start = new ProcessStartInfo("prlimit", $"--nofile=64: mono \"{exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                // Shell execute must be off to redirect streams and set environment variables.
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = _root
            };
            // Mono's IOMAP "all" setting makes path lookups ignore case and accept backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The AppService classes read this path; the program's reports go to
            // CHECKOSAN_LOG_FOLDER.
            start.EnvironmentVariables["APPSERVICE_DB"] = Db;
            start.EnvironmentVariables["CHECKOSAN_LOG_FOLDER"] = Logs;
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing stdin gives the program end of input after the given answers.
                process.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full pipe from blocking the child.
                // Standard error is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        #endregion
    }
}
