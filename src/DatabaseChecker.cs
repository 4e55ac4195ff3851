/*
 * Finds database clip records whose media folder under ClipManager.MediaRoot is missing, or whose
 * movie XML points at absent essence or index files, and on a later run deletes those records and
 * folders. Run picks the mode from whether the report file already exists in the log folder. A
 * scan writes a tab-separated report, and the next run reads that report back as its list of
 * deletions. The line format PerformNewScan writes must therefore match the regex PerformDeletion
 * parses. Both modes use ClipManager.Instance's clip lists, and a deletion pass sets Modified so
 * that the next scan re-initialises the manager.
 */
using GrassValley.Mseries.MediaMgr;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace CheckOSAN
{
    /// <summary>
    /// Class which can verify database records and filesystem entries.
    /// </summary>
    internal class DatabaseChecker
    {
        private static string DbCheckLogName = "DbErrorReport.log";
        /// <summary>
        /// Read once, when the class is first used. If CHECKOSAN_LOG_FOLDER is unset, reports go to
        /// C:\logs.
        /// </summary>
        private static string logFolderPath = Environment.GetEnvironmentVariable("CHECKOSAN_LOG_FOLDER") ?? @"C:\logs";
        private bool _verbose;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DatabaseChecker(bool verbose)
        {
            _verbose = verbose;
        }

        /// <summary>
        /// Returns the path of the log file which is written by this tool.
        /// </summary>
        public string LogFilePath
        {
            // With the variable unset this gives C:\logs\DbErrorReport.log, which is the same path
            // Run tests for.
            get { return $"{logFolderPath}\\{DbCheckLogName}"; }
        }

        /// <summary>
        /// Starts the check.
        /// </summary>
        /// <param name="nonInteractiveMode">
        /// If true, no responses from user are required.
        /// </param>
        public void Run(bool nonInteractiveMode)
        {
            try
            {
                Print("");
                Print("Beginning database check at {0}.", DateTime.Now);

                // The report's presence decides between a destructive and a non-destructive run. A
                // deletion pass reads the report but leaves it in place, so later runs keep
                // entering deletion mode until the file is removed.
                if (File.Exists($"{logFolderPath}\\{DbCheckLogName}"))
                {
                    PerformDeletion(nonInteractiveMode);
                }
                else
                {
                    PerformNewScan();
                }

                Print("Database check completed at {0}.", DateTime.Now);
            }
            catch (Exception ex)
            {
                // The exception is logged here and then rethrown, so the caller's handler also
                // sees it and can end the program with a failure code.
                Print("*** An exception occured during the database check: {0}", ex.Message);
                Print("*** Stack trace: {0}", ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Performs a new database check and logs results to file.
        /// </summary>
        public void PerformNewScan()
        {
            Print("{0} not found, beginning new scan.", DbCheckLogName);

            // A deletion pass in either checker sets Modified, so the manager is re-initialised
            // and the clip list no longer shows clips that have already been removed.
            if (ClipManager.Instance.Modified)
            {
                ClipManager.Instance.Init();
            }

            Stopwatch s = new Stopwatch();
            s.Start();

            List<Clip> missingMediaFolders = new List<Clip>();

            // Search through all movies in db, check that media files
            // exist and are valid.
            foreach (Clip clip in ClipManager.Instance.ClipListFromDatabase)
            {
                // Bin separators become backslashes. For example, bin "News/Today" and clip "Fire"
                // give MediaRoot\News\Today\Fire.cmf.
                string mediaFolderPath = $"{ClipManager.MediaRoot}\\{clip.BinName.Replace('/', '\\')}\\{clip.ClipName}.cmf";
                if (!Directory.Exists(mediaFolderPath))
                {
                    Print("*** Missing media directory: {0}", mediaFolderPath);
                    missingMediaFolders.Add(clip);
                    // A clip whose folder is missing is recorded once, and its XML is not checked.
                    continue;
                }
                // The XML is expected inside the clip folder and named after the clip, for example
                // ...\Fire.cmf\Fire.xml.
                bool isValid = CheckXmlFile($"{mediaFolderPath}\\{clip.ClipName}.xml");
                if (!isValid)
                {
                    missingMediaFolders.Add(clip);
                }
            }

            s.Stop();
            // The count covers clips with missing folders and clips with failed XML checks.
            Print("{0} orphaned database entries found [elapsed time {1}ms].", missingMediaFolders.Count, s.ElapsedMilliseconds);

            // Run reaches this only when the report does not exist, so a new file is created. Its
            // header line is skipped by PerformDeletion.
            var errorReport = File.CreateText(LogFilePath);
            errorReport.WriteLine("MovieName\tMovieId");
            foreach (Clip clip in missingMediaFolders)
            {
                // For example, "News/Today/Fire\t123". The greedy first group of the deletion
                // regex splits at the last '/', which gives bin "News/Today" and clip "Fire".
                errorReport.WriteLine($"{clip.BinName}/{clip.ClipName}\t{clip.Id}");
            }
            // An empty list still leaves a file holding only the header, so the next run enters
            // deletion mode and finds no entries.
            errorReport.Close();

            Print("Results saved to {0}", LogFilePath);
        }

        /// <summary>
        /// Reads an XML file at the specified path, and checks
        /// that the essence/XML/index files referenced by the
        /// XML actually exist and can be opened.
        /// </summary>
        private bool CheckXmlFile(string xmlFileName)
        {
            // Returns false early for a missing or unparseable XML file. Otherwise it checks every
            // media reference and keeps going after a failure, so each problem is logged, and
            // returns false if any check failed.
            if (_verbose) Print("Checking movie XML: {0}", xmlFileName);

            // Media references without a movie ID are resolved against this folder.
            string movieDirPath = Path.GetDirectoryName(xmlFileName);

            // Missing xml file
            if (!File.Exists(xmlFileName))
            {
                Print("*** Missing XML file for movie '{0}'", movieDirPath);
                return false;
            }

            bool isValid = true;

            string fileText;
            // FileShare.ReadWrite lets the file be read even while another process has it open for
            // writing.
            using (var fileStream = File.Open(xmlFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fileStream))
            {
                fileText = reader.ReadToEnd();
            }

            XmlDocument doc = new XmlDocument();
            // Invalid xml file
            try
            {
                // Any exception from parsing counts as invalid XML.
                doc.LoadXml(fileText);
            }
            catch
            {
                Print("*** Invalid XML file for movie '{0}'", movieDirPath);
                return false;
            }

            var namespaceMgr = new XmlNamespaceManager(doc.NameTable);
            // Version 7 documents put their elements in this namespace, so XPath can match them
            // only through a bound prefix.
            namespaceMgr.AddNamespace("x", "PdrDB__1.0");

            // XML v7.0 style prefixes namespace as shown above
            bool xmlIsNewStyle = doc.SelectNodes("/Asset").Count > 0;
            // A root Asset element with no namespace marks the version 8 layout; any other
            // document is treated as version 7.
            if (_verbose) Print(" - Movie XML is version {0}", xmlIsNewStyle ? "8" : "7");

            XmlNodeList mediaFiles;
            if (xmlIsNewStyle)
            {
                mediaFiles = doc.SelectNodes("//HiResFormat/MediaFile");
            }
            else
            {
                // Version 8 lists files as MediaFile elements under HiResFormat. Version 7 lists
                // them as namespaced MediaSegment elements.
                mediaFiles = doc.SelectNodes("//x:MediaSegment", namespaceMgr);
            }

            // Iterate over all MediaFile elements in this XML
            foreach (XmlNode node in mediaFiles)
            {
                string fileName = null;
                string movieId = null;
                // A MediaFile or MediaSegment with no FileName attribute makes only this movie
                // invalid.
                if (node.Attributes["FileName"] == null)
                {
                    Print("*** Invalid XML file for movie '{0}'", movieDirPath);
                    isValid = false;
                    // Only this node is skipped; the remaining references are still checked.
                    continue;
                }
                if (xmlIsNewStyle)
                {
                    fileName = node.Attributes["FileName"].Value;
                    // MasterId is optional. When it is present, the file lives in another movie's
                    // folder.
                    movieId = (node.Attributes["MasterId"] != null ? node.Attributes["MasterId"].Value : null);
                }
                else
                {
                    fileName = node.Attributes["FileName"].Value;
                    // Version 7 puts the referenced movie inside FileName. For example,
                    // "42/video.mxf" gives movie ID "42" and file "video.mxf".
                    if (fileName.Contains('/'))
                    {
                        string[] p = fileName.Split('/');
                        movieId = p[0];
                        fileName = p[1];
                    }
                }
                if (_verbose) Print(" - MediaFile: filename={0}, masterId={1}", fileName, movieId);

                // Reference to a different movie
                if (movieId != null)
                {
                    string otherMovieDir;
                    // An ID not found in the database clip list marks this movie invalid, and none
                    // of its files are checked.
                    if (!LookupMoviePath(movieId, out otherMovieDir))
                    {
                        Print("*** Movie '{0}' referenced by movie '{1}' is missing.", movieId, movieDirPath);
                        isValid = false;
                        continue;
                    }
                    string essenceFile = $"{otherMovieDir}\\{fileName}";
                    if (_verbose) Print("  - Verifying presence of '{0}'", essenceFile);
                    if (!File.Exists(essenceFile))
                    {
                        Print("*** File '{0}' (in movie {1}) referenced by movie '{2}' is missing.", essenceFile, movieId, movieDirPath);
                        isValid = false;
                    }
                    // Every dot in the file name becomes an underscore and ".idx" is appended, so
                    // "video.mxf" becomes "video_mxf.idx".
                    string indexFile = $"{otherMovieDir}\\{fileName.Replace('.', '_')}.idx";
                    if (!File.Exists(indexFile))
                    {
                        Print("*** Index file '{0}' (in movie {1}) referenced by movie '{2}' is missing.", indexFile, movieId, movieDirPath);
                        isValid = false;
                    }
                    // A file from another movie is not also looked for in this movie's folder.
                    continue;
                }

                // Reference to a file in this movie
                if (_verbose) Print(" - Verifying presence of '{0}'", fileName);
                if (!File.Exists($"{movieDirPath}\\{fileName}"))
                {
                    Print("*** File '{0}' referenced by movie '{1}' is missing.", fileName, movieDirPath);
                    isValid = false;
                }
                // The index file name is built with the same rule used for referenced movies.
                if (!File.Exists($"{movieDirPath}\\{fileName.Replace('.', '_')}.idx"))
                {
                    Print("*** Index file for '{0}' referenced by movie '{1}' is missing.", fileName, movieDirPath);
                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Scans the database clip list for the first clip whose Id equals movieId, using
        /// case-sensitive ordinal ==. It builds that clip's folder path the same way PerformNewScan
        /// does. When there is no match it returns false and the path is null.
        /// </summary>
        private bool LookupMoviePath(string movieId, out string moviePath)
        {
            moviePath = null;
            bool found = false;
            foreach (Clip c in ClipManager.Instance.ClipListFromDatabase)
            {
                if (c.Id == movieId)
                {
                    moviePath = $"{ClipManager.MediaRoot}\\{c.BinName.Replace("/", "\\")}\\{c.ClipName}.cmf";
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Reads the DbErrorReport.log file and deletes the missing media directories
        /// as well as their associated database records.
        /// </summary>
        /// <param name="nonInteractiveMode">
        /// If true, does not prompt for confirmation before deleting any directory.
        /// </param>
        private void PerformDeletion(bool nonInteractiveMode)
        {
            // For each report line, asks for confirmation unless non-interactive, deletes the
            // database record, and removes the media folder only if the database deletion
            // succeeded.
            Print("Reading list of orphaned movies from {0}.", DbCheckLogName);

            var fileWithDirectoriesToDelete = File.OpenText(LogFilePath);

            // Skip the header line (forward to second line)
            string s = fileWithDirectoriesToDelete.ReadLine();

            int found = 0;
            int deleted = 0;

            do
            {
                // The last pass reads null and ends the loop. The null check below keeps that pass
                // from doing anything.
                s = fileWithDirectoriesToDelete.ReadLine();

                if (null != s)
                {
                    // Greedy groups split at the last '/' and the last tab. A line that doesn't
                    // match leaves all groups empty, so the qualified name becomes "/".
                    Match m = Regex.Match(s, @"(.*)/(.*)\t(.*)");
                    string bin = m.Groups[1].Value;
                    string clip = m.Groups[2].Value;
                    string id = m.Groups[3].Value;
                    string qualifiedClipName = $"{bin}/{clip}";

                    found++;

                    bool proceedWithDeletion = false;

                    if (!nonInteractiveMode)
                    {
                        Console.Write("Proceed with deletion of {0} ({1}) (Y/N)? ", qualifiedClipName, id);
                        // Any key other than Y, in either case, skips this entry.
                        ConsoleKeyInfo keyInfo = Console.ReadKey();
                        Console.WriteLine();

                        if (keyInfo.Key == ConsoleKey.Y)
                        {
                            proceedWithDeletion = true;
                        }
                    }

                    if (nonInteractiveMode || proceedWithDeletion)
                    {
                        // Delete corresponding entry from database
                        Print("   Deleting ID {0} from database", id);
                        // The record is deleted by its bin/clip name; the ID is only printed. The
                        // deleted count goes up on database success even if removing the folder
                        // later fails.
                        if (ClipManager.Instance.DeleteClipFromDatabase(qualifiedClipName))
                        {
                            deleted++;

                            // Delete media folder from filesystem
                            string mediaDir = $"{ClipManager.MediaRoot}\\{qualifiedClipName.Replace('/', '\\')}.cmf";
                            if (Directory.Exists(mediaDir))
                            {
                                Print("   Deleting '{0}' from filesystem", mediaDir);
                                try
                                {
                                    // Deletes recursively. A failure is logged and processing
                                    // continues with the next line.
                                    Directory.Delete(mediaDir, true);
                                }
                                catch (Exception ex)
                                {
                                    Print("*** Unable to delete '{0}': {1}", mediaDir, ex.Message);
                                }
                            }
                        }
                    }
                }
            } while (s != null);

            fileWithDirectoriesToDelete.Close();
            // Makes the next scan in this process re-initialise the clip lists.
            ClipManager.Instance.Modified = true;

            Print("Finished processing {0}, deleted {1} movies out of {2}.", DbCheckLogName, deleted, found);
        }

        /// <summary>
        /// Prints the given text to stdout AND to the logfile.
        /// </summary>
        private void Print(string text, params object[] args)
        {
            // Every message from this class goes through the shared Logger instance.
            Logger.Instance.Print(text, args);
        }
    }
}
