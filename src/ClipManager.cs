/*
 * Connects to a media server, collects the clips its asset database knows about, and collects the
 * clip folders found under the volume's media directory, so the two lists can be compared and
 * stale database entries removed. CreateApiConnection must run first, because it sets up the media
 * manager and Volume, which Init, the list builders and DeleteClipFromDatabase all rely on. Init
 * fills both lists and clears Modified. ShutDown releases the media manager and then the server
 * connection. Progress and errors go through the shared Logger.
 */
using System;
using System.Collections.Generic;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.MediaMgr;
using System.Diagnostics;
using System.Net;

namespace CheckOSAN
{
    public class ClipManager
    {
        #region Singleton

        private static ClipManager _instance;

        #endregion

        #region Public properties

        public static string Volume { get; set; }

        /// <summary>
        /// Built from Volume on every read, so it is only meaningful after a successful connection;
        /// for example, Volume "X" gives "X\media".
        /// </summary>
        public static string MediaRoot
        {
            get { return Volume + "\\media"; }
        }

        /// <summary>
        /// The single instance is created on first access and reused after that.
        /// </summary>
        public static ClipManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ClipManager();

                return _instance;
            }
        }

        #endregion

        #region Public methods

        public bool CreateApiConnection(string hostName, string userName, string password, string domain, bool encrypted)
        {
            try
            {
                Print("Connecting to host {0}...", hostName);

                _appServerMgrProxy = new AppServerMgrProxy();
                _appServerMgrProxy.SetHost(hostName);

                // Credentials are sent only if at least one of the three is given; any missing
                // part is then filled in with a default.
                if (!string.IsNullOrEmpty(userName) || !string.IsNullOrEmpty(password) || !string.IsNullOrEmpty(domain))
                {
                    if (string.IsNullOrEmpty(userName)) userName = "administrator";
                    if (string.IsNullOrEmpty(password)) password = "<DEFAULT_PASSWORD>";
                    if (string.IsNullOrEmpty(domain)) domain = "";
                    _appServerMgrProxy.SetUserCredentials(userName, password, domain, encrypted);
                }

                if (!_appServerMgrProxy.Connect())
                {
                    Print("*** Unable to connect to host {0}. Please make sure AppService is running.", hostName);
                    return false;
                }

                // The application id includes the local host name, so runs from different machines
                // register under different ids.
                string appId = Dns.GetHostName() + "_CheckOSAN";
                string appName = "CheckOSAN";
                bool fNewAppServer;

                _iAppServer = _appServerMgrProxy.CreateAppServer(appId, appName, out fNewAppServer);
                _mediaMgr = _iAppServer.CreateMediaMgr(appName);
                
                // Volume must be set here, before Init, because MediaRoot and the delete URI are
                // built from it.
                Volume = GetVolume();

                return true;
            }
            catch (Exception e)
            {
                Print("*** Error connecting to host: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the "DatasetName" of the first enumerated volume, fetching one entry from index
        /// 0 and closing the result set afterwards.
        /// </summary>
        private string GetVolume()
        {
            int resultCount = 0;
            int primaryResults = _mediaMgr.EnumerateVolumes(ref resultCount);
            object result;
            _mediaMgr.GetResultProperty(primaryResults, "DatasetName", 0, 1, out resultCount, out result);
            _mediaMgr.CloseResults(primaryResults);

            // The result property may come back as a single object or as an array, so it is
            // normalised to an array before the first element is taken.
            var path = (result as object[] ?? new[] {result})[0];

            return (string) path;
        }

        /// <summary>
        /// Starts as true and is cleared only by Init.
        /// </summary>
        public bool Modified { get { return _modified; } set { _modified = value; } }

        public List<Clip> ClipListFromDatabase { get { return _clipListFromDatabase; } }

        public List<Clip> ClipListFromFilesystem { get { return _clipListFromFileSystem; } }

        public void Init()
        {
            // Fail logs the message and throws, so Init stops here when the media directory is
            // missing.
            if (!System.IO.Directory.Exists(MediaRoot))
            {
                Fail("Error, directory '{0}' does not exist.", MediaRoot);
            }

            Print("Building list of clips from database...");
            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();
            _clipListFromDatabase = BuildClipListFromDatabase();
            Print("{0} clips in database  [elapsed time: {1}ms]", _clipListFromDatabase.Count, sw.ElapsedMilliseconds);

            Print("Building list of clips from file system...");
            sw.Reset();
            sw.Start();
            _clipListFromFileSystem = BuildClipListFromFileSystem(MediaRoot);
            Print("{0} clips in filesystem [elapsed time: {1}ms]", _clipListFromFileSystem.Count, sw.ElapsedMilliseconds);

            Modified = false;
        }

        /// <summary>
        /// The media manager is disposed before the server connection is closed, and each is nulled
        /// so a second call does nothing.
        /// </summary>
        public void ShutDown()
        {
            if (_mediaMgr != null)
            {
                ((IDisposable)_mediaMgr).Dispose();
                _mediaMgr = null;
            }

            if (_iAppServer != null)
            {
                _iAppServer.CloseConnection();
                _iAppServer = null;
            }
        }

        #endregion

        #region Private methods

        private bool _modified = true;

        private List<Clip> _clipListFromDatabase;
        private List<Clip> _clipListFromFileSystem;

        private AppServerMgrProxy _appServerMgrProxy;
        private IAppServer _iAppServer;
        private IMediaMgr _mediaMgr;

        /// <summary>
        /// Selects every asset and reads its name, movie id, bin and bin id in pages of 100 from
        /// the result set, which is always closed at the end.
        /// </summary>
        private List<Clip> BuildClipListFromDatabase()
        {
            int primaryResults = 0;
            int resultCount = 0;
            primaryResults = _mediaMgr.SelectAssets("name LIKE '%'", ref resultCount);

            var result = new List<Clip>();

            int startIndex = 0;
            int getSize = 100;
            int numFetched = 0;

            if (resultCount > 0)
            {
                // Paging stops at the first short page; for example, 250 assets are read as 100,
                // 100 and then 50.
                do
                {
                    object items;
                    _mediaMgr.GetResultProperty(primaryResults, "Name+MovieId+Bin+BinId", startIndex, getSize, out numFetched, out items);
                    startIndex += getSize;

                    // A page holding one row may not be wrapped in an array, so it is wrapped
                    // here; each row is itself an array of four strings.
                    var data = (items as object[] ?? new[] {items});

                    foreach (var item in data)
                    {
                        var subItems = item as object[];
                        var name = (string) subItems[0];
                        var id = (string) subItems[1];
                        var binName = (string) subItems[2];
                        var binId = (string) subItems[3];

                        result.Add(new Clip(name, binName, id, binId));
                    }

                } while (numFetched == getSize);
            }

            _mediaMgr.CloseResults(primaryResults);

            return result;

        }

        /// <summary>
        /// Walks the folders recursively and treats every folder ending in ".cmf" below the root as
        /// a clip, without descending into it.
        /// </summary>
        private List<Clip> BuildClipListFromFileSystem(string rootPath)
        {
            var result = new List<Clip>();

            var folders = System.IO.Directory.GetDirectories(rootPath);

            foreach (string directory in folders)
            {
                // Top-level ".cmf" folders are not counted as clips; they are recursed into like
                // any other folder.
                if (directory.EndsWith(".cmf") && rootPath != MediaRoot)
                {
                    string name = System.IO.Path.GetFileName(directory);
                    name = name.Substring(0, name.LastIndexOf('.'));
                    string path = System.IO.Path.GetDirectoryName(directory);
                    // Turns the parent folder into a bin path relative to MediaRoot with forward
                    // slashes; for example, "X\media\news\a.cmf" gives name "a" and bin "news".
                    path = path.Substring(MediaRoot.Length + 1);
                    path = path.Replace('\\', '/');
                    result.Add(new Clip(name, path, null, null));
                }
                else
                {
                    var childFolders = BuildClipListFromFileSystem(directory);
                    result.AddRange(childFolders);
                }
            }

            return result;

        }

        private void Print(string text, params object[] args)
        {
            Logger.Instance.Print(text, args);
        }

        /// <summary>
        /// Logs the formatted message, then throws it, so callers see the same text in the log and
        /// in the exception.
        /// </summary>
        private void Fail(string text, params object[] args)
        {
            var failMsg = string.Format(text, args);
            Print("*** {0}", failMsg);
            throw new Exception(failMsg);
        }

        /// <summary>
        /// Returns false both when the asset is not in the database and when the delete throws, and
        /// true only after a delete that did not throw.
        /// </summary>
        public bool DeleteClipFromDatabase(string clipPath)
        {
            // clipPath is appended after the volume to form the asset URI passed to AssetExists
            // and DeleteAsset.
            string msUri = String.Format("edl/cmf//local/{0}/{1}", Volume, clipPath);
            
            try 
            {
                if (_mediaMgr.AssetExists(msUri))
                {
                _mediaMgr.DeleteAsset(msUri);
                }
                else
                {
                    Print("   - Clip '{0}' does not exist in database", msUri);
                    return false;
                }
                Print("   - Successfully deleted {0}", msUri);
                return true;
            }
            catch(Exception e)
            {
                Print("*** Exception deleting {0}: {1}", msUri,e.Message);
                return false;
            }
        }

        #endregion
    }
}
