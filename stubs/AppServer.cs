// Stand-in for the media server's AppService client SDK (connection side). It serves the asset
// database kept in the tab-separated file named by the environment variable APPSERVICE_DB, and
// only to a host name that is this machine. It holds only the members that CheckOSAN calls.
using System;
using System.Net;
using GrassValley.Mseries.MediaMgr;

namespace GrassValley.Mseries.AppServer
{
    public interface IAppServer
    {
        IMediaMgr CreateMediaMgr(string appName);
        void CloseConnection();
    }

    public class AppServerMgrProxy
    {
        private string _hostName;
        private LocalMediaMgr _mediaMgr;

        public void SetHost(string hostName)
        {
            _hostName = hostName;
        }

        /// <summary>
        /// Credentials are taken as given: the sign-in is not rebuilt.
        /// </summary>
        public void SetUserCredentials(string userName, string password, string domain, bool encrypted)
        {
        }

        /// <summary>
        /// Succeeds only for this machine, and only when the database file can be read.
        /// </summary>
        public bool Connect()
        {
            IPAddress address;
            bool isLocal = string.Equals(_hostName, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_hostName, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(_hostName, out address) && IPAddress.IsLoopback(address));
            if (!isLocal)
                return false;

            try
            {
                _mediaMgr = new LocalMediaMgr(Environment.GetEnvironmentVariable("APPSERVICE_DB"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public IAppServer CreateAppServer(string appId, string appName, out bool fNewAppServer)
        {
            fNewAppServer = true;
            return new LocalAppServer(_mediaMgr);
        }
    }

    internal class LocalAppServer : IAppServer
    {
        private readonly IMediaMgr _mediaMgr;

        public LocalAppServer(IMediaMgr mediaMgr)
        {
            _mediaMgr = mediaMgr;
        }

        public IMediaMgr CreateMediaMgr(string appName)
        {
            return _mediaMgr;
        }

        public void CloseConnection()
        {
        }
    }
}
