using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using GrassValley.Mseries.MediaMgr;

namespace CheckOSAN
{
    /// <summary>
    /// Class which can verify database records and filesystem entries.
    /// </summary>
    internal class FilesystemChecker
    {
        /// <summary>
        /// The same report folder (CHECKOSAN_LOG_FOLDER, else C:\logs) is used for both checkers.
        /// Only the file name separates the filesystem report from the database report.
        /// </summary>
        private static string fsCheckLogName = "FsErrorReport.log";
        private static string logFolderPath = Environment.GetEnvironmentVariable("CHECKOSAN_LOG_FOLDER") ?? @"C:\logs";
        private bool _verbose;

        /// <summary>
        /// Constructor.
        /// </summary>
        public FilesystemChecker(bool verbose)
        {
            _verbose = verbose;
        }

        /// <summary>
        /// Returns the path of the log file which is written by this tool.
        /// </summary>
        public string LogFilePath
        {
            get { return $"{logFolderPath}\\{fsCheckLogName}"; }
        }

        /// <summary>
        /// Determines which action to take, based on presence/absence of an error report log.
        /// </summary>
        /// <param name="nonInteractiveMode">
        /// If true, does not prompt for confirmation before deleting any directory.
        /// </param>
        /// <param name="reportValidMovies">
        /// If the check is accomplished via filesystem scan, will record valid movies in FSValidFiles.log.
        /// </param>
        public void Run(bool nonInteractiveMode, bool reportValidMovies)
        {
            try
            {
                Print("Beginning filesystem check at {0}.", DateTime.Now);

                if (File.Exists($"{logFolderPath}\\{fsCheckLogName}"))
                {
                    PerformDeletion(nonInteractiveMode);
                }
                else
                {
                    PerformNewScan(reportValidMovies);
                }

                Print("Filesystem check completed at {0}.", DateTime.Now);
            }
            catch (Exception ex)
            {
                Print("*** An exception occured during the file system check: {0}", ex.Message);
                Print("*** Stack trace: {0}", ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Performs a new filesystem scan and logs results to file.
        /// </summary>
        private void PerformNewScan(bool reportValidMovies)
        {
            Print("{0} not found, performing new scan.", fsCheckLogName);

            var manager = ClipManager.Instance;
            if (manager.Modified)
            {
                manager.Init();
            }

            TextWriter validMoviesReport = null;
            if (reportValidMovies)
            {
                // The relative path puts FSValidFiles.log in the current working directory, not in
                // C:\logs.
                validMoviesReport = File.CreateText("FSValidFiles.log");
                validMoviesReport.WriteLine("FileName\tCreationDate\tLastWriteDate\tSizeInKBytes");
            }

            Stopwatch s = new Stopwatch();
            s.Start();

            List<Clip> missingEntryForClips = new List<Clip>();

            // The using block closes the valid-movies report, when there is one, even if the scan
            // fails.
            using (validMoviesReport)
            {
                // Fetch all clips from the filesystem, match the ones without a corresponding
                // database entry.
                foreach (Clip clip in manager.ClipListFromFilesystem)
                {
                    if (_verbose) Print("Checking for clip '{0}' in bin '{1}'", clip.ClipName, clip.BinName);

                    // The match ignores case on both bin and clip name. IsClipInList rescans the
                    // whole database list for each clip, so the cost grows with files × entries.
                    if (!IsClipInList(clip.ClipName, clip.BinName, manager.ClipListFromDatabase))
                    {
                        missingEntryForClips.Add(clip);
                        Print("*** DB entry not found for {0}/{1}", clip.BinName, clip.ClipName);
                    }
                    else if (reportValidMovies)
                    {
                        string path = $"{ClipManager.MediaRoot}\\{clip.BinName.Replace('/', '\\')}\\{clip.ClipName}.cmf";
                        // Dividing by 1024 gives KB, and the value is printed with two decimals,
                        // for example 1536 bytes becomes 1.50.
                        float diskUsageKB = (float)CalculateDiskUsage(path) / 1024;
                        validMoviesReport.WriteLine($"{path}\t{Directory.GetCreationTime(path)}\t{Directory.GetLastWriteTime(path)}\t{diskUsageKB:f2}");
                    }
                }
            }

            s.Stop();
            Print("{0} orphaned media directories found [elapsed time {1}ms]", missingEntryForClips.Count(), s.ElapsedMilliseconds);

            long orphanedMediaDiskUsageBytes = 0;

            using (var errorReport = File.CreateText(LogFilePath))
            {
                // The header matches FSValidFiles.log. PerformDeletion skips this line and reads
                // only the first column of the rest.
                errorReport.WriteLine("FileName\tCreationDate\tLastWriteDate\tSizeInKBytes");

                foreach (Clip clip in missingEntryForClips)
                {
                    string path = $"{ClipManager.MediaRoot}\\{clip.BinName.Replace('/', '\\')}\\{clip.ClipName}.cmf";
                    long diskUsageBytes = CalculateDiskUsage(path);
                    orphanedMediaDiskUsageBytes += diskUsageBytes;
                    float diskUsageKB = (float)diskUsageBytes / 1024;
                    errorReport.WriteLine($"{path}\t{Directory.GetCreationTime(path)}\t{Directory.GetLastWriteTime(path)}\t{diskUsageKB:f2}");
                }
            }

            Print("Results saved to {0}", LogFilePath);
            // 1048576 is 1024², so bytes become MB. For example, 3145728 bytes is 3.00 MB.
            float orphanedMediaDiskUsageMB = (float)orphanedMediaDiskUsageBytes / 1048576.0f;
            Print("Estimated disk usage of orphaned media: {0:f2} MB", orphanedMediaDiskUsageMB);
        }

        /// <summary>
        /// Calculates the disk usage of the content of a movie directory.
        /// </summary>
        /// <param name="dirPath">Path of the movie directory.</param>
        /// <returns>Disk usage of the content, in bytes.</returns>
        private long CalculateDiskUsage(string dirPath)
        {
            long totalSize = 0;
            var files = Directory.GetFiles(dirPath);
            foreach (String file in files)
            {
                var fi = new FileInfo(file);
                totalSize += fi.Length;
            }

            return totalSize;
        }

        /// <summary>
        /// Checks whether the given clip/bin combination is in the given list of clips.
        /// </summary>
        /// <param name="clipName">Clip name to check.</param>
        /// <param name="binName">Bin name to check.</param>
        /// <param name="clipList">Clip list to check in.</param>
        private bool IsClipInList(string clipName, string binName, List<Clip> clipList)
        {
            bool found = false;
            foreach(Clip c in clipList)
            {
                if (String.Equals(c.BinName, binName, StringComparison.InvariantCultureIgnoreCase) && String.Equals(c.ClipName, clipName, StringComparison.InvariantCultureIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Reads the FsErrorReport.log file and deletes the orphaned media directories
        /// listed in it.
        /// </summary>
        /// <param name="nonInteractiveMode">
        /// If true, does not prompt for confirmation before deleting any directory.
        /// </param>
        private void PerformDeletion(bool nonInteractiveMode)
        {
            Print("Reading list of orphaned directories from {0}", fsCheckLogName);

            StreamReader fileWithDirectoriesToDelete = File.OpenText(LogFilePath);

            // Skip the header
            string s = fileWithDirectoriesToDelete.ReadLine();

            int found = 0;
            int deleted = 0;

            do
            {
                s = fileWithDirectoriesToDelete.ReadLine();

                if (null != s)
                {
                    // The greedy first group takes everything up to the third-last tab, so the
                    // path column may contain tabs but must be followed by exactly three more
                    // fields.
                    Match m = Regex.Match(s, @"(.*)\t.*\t.*\t.*");
                    string dir = m.Groups[1].Value;

                    bool proceedWithDeletion = false;

                    found++;

                    if (!nonInteractiveMode)
                    {
                        Console.Write("Proceed with deletion of {0} (Y/N)? ", dir);
                        ConsoleKeyInfo keyInfo = Console.ReadKey();
                        Console.WriteLine();

                        if (keyInfo.Key == ConsoleKey.Y)
                        {
                            proceedWithDeletion = true;
                        }
                    }

                    if (nonInteractiveMode || proceedWithDeletion)
                    {
                        // Deleting a whole folder is allowed for any path read from the report.
                        // The report must be edited with care before the second run.
                        if (Directory.Exists(dir))
                        {
                            Print("  Deleting '{0}'", dir);
                            try
                            {
                                Directory.Delete(dir, true);
                                deleted++;
                            }
                            catch (Exception ex)
                            {
                                Print("*** Unable to delete '{0}': {1}", dir, ex.Message);
                            }
                        }
                        else
                        {
                            Print("  Directory not found: '{0}'", dir);
                        }
                    }
                }
            } while (s != null);

            fileWithDirectoriesToDelete.Close();
            ClipManager.Instance.Modified = true;

            Print("Finished processing {0}, deleted {1} files out of {2}.", fsCheckLogName, deleted, found);
        }

        /// <summary>
        /// Prints the given text to stdout AND to the logfile.
        /// </summary>
        private void Print(string text, params object[] args)
        {
            Logger.Instance.Print(text, args);
        }
    }
}
