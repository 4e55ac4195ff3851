/*
 * Parses the command-line options, takes the last argument as the server host name, and connects
 * ClipManager to it. It then checks that MediaRoot is reachable and runs the filesystem check, the
 * database check, or both in that order. Each checker chooses scan or deletion mode from its own
 * report file. The return value is 0 after a completed run and 1 after a usage error, failed
 * connection, unreachable media root or any exception.
 */
using System;
using System.IO;

namespace CheckOSAN
{
    class Program
    {
        static int Main(string[] args)
        {            

            // At least one option plus the host name are required.
            if (args.Length < 2)
            {
                ShowUsage();
                return 1;
            }

            bool fsCheck = false;
            bool dbCheck = false;
            bool nonInteractive = false;
            bool reportValidMovies = false;
            bool verbose = false;
            bool encryptedCred = false;

            string username = String.Empty;
            string password = String.Empty;
            string domain = String.Empty;

            // The loop stops before the last argument, which is kept as the host name.
            for (int i = 0; i < args.Length - 1; i++)
            {
                // Options are lowercased before comparison, so "-F" and "-f" are the same.
                if (args[i].ToLower() == "-f")
                {
                    fsCheck = true;
                }
                else if (args[i].ToLower() == "-d")
                {
                    dbCheck = true;
                }
                else if (args[i].ToLower() == "-n")
                {
                    Console.WriteLine("Non-interactive mode is enabled.");
                    nonInteractive = true;
                }
                else if (args[i].ToLower() == "-r")
                {
                    Console.WriteLine("Reporting of valid movies to FSValidFiles.log is enabled.");
                    reportValidMovies = true;
                }
                else if (args[i].ToLower() == "-v")
                {
                    Console.WriteLine("Verbose output enabled.");
                    verbose = true;
                }
                else if (args[i].ToLower() == "-l")
                {
                    // An option's value is the next argument, and it may not be the last argument,
                    // which is the host. For example, "-l out.log srv" works, while "-l srv"
                    // fails.
                    i++;
                    if (i == args.Length - 1)
                    {
                        Console.WriteLine("Must specify log filename with -l argument.");
                        return 1;
                    }
                    string logFileName = args[i];
                    Console.WriteLine($"Logging output to file '{logFileName}'");
                    // The writer is passed to Logger and closed through Logger.Instance.Shutdown
                    // on every exit path below.
                    Logger.Instance.OutputLogFile = File.CreateText(logFileName);
                }
                else if (args[i].ToLower() == "-u")
                {
                    i++;
                    if (i == args.Length - 1)
                    {
                        Console.WriteLine("Must specify username.");
                        return 1;
                    }
                    // Credentials not given on the command line stay as empty strings and are
                    // passed to CreateApiConnection as they are.
                    username = args[i];
                }
                else if (args[i].ToLower() == "-p")
                {
                    i++;
                    if (i == args.Length - 1)
                    {
                        Console.WriteLine("Must specify password.");
                        return 1;
                    }
                    password = args[i];
                }
                else if (args[i].ToLower() == "-dom")
                {
                    i++;
                    if (i == args.Length - 1)
                    {
                        Console.WriteLine("Must specify domain.");
                        return 1;
                    }
                    domain = args[i];
                }
                else if (args[i].ToLower() == "-e")
                {
                    // Passed to CreateApiConnection so that it treats the supplied credentials as
                    // encrypted.
                    encryptedCred = true;
                }
                else
                {
                    // An unrecognised argument is reported but does not stop the run.
                    Console.WriteLine("*** Unrecognized argument '{0}'", args[i]);
                }
            }


            if (!fsCheck && !dbCheck)
            {
                Console.WriteLine("*** Must specify -f or -d option.");
                return 1;
            }

            // The loop above never reads this last argument, so it is always taken as the host.
            string dMachineName = args[args.Length - 1];

            

            // Connect to the MediaMgr database
            try
            {
                // A false return ends the run with code 1 without printing anything here.
                if (ClipManager.Instance.CreateApiConnection(dMachineName, username, password, domain, encryptedCred))
                {
                    // Verify that the media directory is accessible
                    if (!System.IO.Directory.Exists(ClipManager.MediaRoot))
                    {
                        // Both checkers build every media path from MediaRoot, so the run stops if
                        // it cannot be reached.
                        Console.WriteLine("*** Unable to access directory {0}", ClipManager.MediaRoot);
                        Logger.Instance.Shutdown();
                        return 1;
                    }

                    // Perform the check

                    if (fsCheck)
                    {
                        // When both checks are requested, a filesystem deletion pass sets Modified
                        // first, so the database scan re-initialises the clip lists.
                        var checker = new FilesystemChecker(verbose);
                        checker.Run(nonInteractive, reportValidMovies);
                    }
                    if (dbCheck)
                    {
                        var checker = new DatabaseChecker(verbose);
                        checker.Run(nonInteractive);
                    }

                    // Reached only when every requested check finished without throwing.
                    ClipManager.Instance.ShutDown();
                }
                else
                {
                    Logger.Instance.Shutdown();
                    return 1; 
                }
            }
            catch (Exception ex)
            {
                // Exceptions from a checker were already logged by its Run; here the full text is
                // written to the console.
                Console.WriteLine(ex.ToString());
                Logger.Instance.Shutdown();
                return 1;
            }
            Logger.Instance.Shutdown();
            return 0;
        }

        static void ShowUsage()
        {
            // The usage line shows the running process's own name.
            Console.WriteLine($"Usage: {System.Diagnostics.Process.GetCurrentProcess().ProcessName} [options...] serverHostName");
            Console.WriteLine();
            Console.WriteLine("-f");
            Console.WriteLine("Filesystem check (find media directories in the filesystem which are not ");
            Console.WriteLine("referenced by the database)");
            Console.WriteLine("    A) If FSErrorReport.log does not exist, perform a new scan and save results");
            Console.WriteLine("       to file (non-destructive)");
            Console.WriteLine("    B) If FSErrorReport.log exists, read list of orphaned media directories");
            Console.WriteLine("       from file, and delete them (destructive).");
            Console.WriteLine();
            Console.WriteLine("-d");
            Console.WriteLine("Database check (find database entries without matching media directory,");
            Console.WriteLine("and movie XML file entries with missing essence/index files).");
            Console.WriteLine("    A) If DbErrorReport.log does not exist, perform a new scan and save results");
            Console.WriteLine("       to file (non-destructive)");
            Console.WriteLine("    B) If DbErrorReport.log exists, read list of orphaned database entries");
            Console.WriteLine("       from file, and delete them (destructive).");
            Console.WriteLine();
            Console.WriteLine("-n");
            Console.WriteLine("Non-interactive mode, where the user is not prompted before each action.");
            Console.WriteLine("By default, interactive mode is ON.");
            Console.WriteLine();
            Console.WriteLine("-l <file name>");
            Console.WriteLine("Log output into the specified filename.");
            Console.WriteLine();
            Console.WriteLine("-v");
            Console.WriteLine("Verbose output to console or logfile.");
            Console.WriteLine();
            Console.WriteLine("-r");
            Console.WriteLine("If the other options are such that a new filesystem scan is performed, ");
            Console.WriteLine("then this flag will cause this tool to print information about valid");
            Console.WriteLine("(i.e. referenced) media files into 'FSValidFiles.log' file.");
            Console.WriteLine();
            Console.WriteLine("-u <username>");
            Console.WriteLine("Optional username for AppService API connection (default: 'administrator')");
            Console.WriteLine();
            Console.WriteLine("-p <password>");
            Console.WriteLine("Optional password for AppService API connection (default: '<PASSWORD>')");
            Console.WriteLine();
            Console.WriteLine("-dom <domain>");
            Console.WriteLine("Optional domain name for AppService API connection (default: blank)");
            Console.WriteLine();
            Console.WriteLine("-e");
            Console.WriteLine("Credentials provided are in encrypted format");
            Console.WriteLine();
        }
        
    }
}
