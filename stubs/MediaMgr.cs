// Stand-in for the media server's AppService client SDK (asset database side). The database is a
// tab-separated file: its first line is the volume folder (the DatasetName, relative to the file's
// folder unless absolute), then one line an asset: Name, MovieId, Bin, BinId. It holds only the
// members that CheckOSAN calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GrassValley.Mseries.MediaMgr
{
    public interface IMediaMgr
    {
        int EnumerateVolumes(ref int resultCount);
        int SelectAssets(string filter, ref int resultCount);
        void GetResultProperty(int results, string properties, int startIndex, int count, out int numFetched, out object result);
        void CloseResults(int results);
        bool AssetExists(string uri);
        void DeleteAsset(string uri);
    }

    public class LocalMediaMgr : IMediaMgr, IDisposable
    {
        private static readonly string[] AssetColumns = { "Name", "MovieId", "Bin", "BinId" };

        private readonly string _dbPath;
        private readonly string _volumeLine;
        private readonly string _volume;
        private readonly List<string[]> _assets;
        private readonly Dictionary<int, List<Dictionary<string, string>>> _results = new Dictionary<int, List<Dictionary<string, string>>>();
        private int _lastResults;

        public LocalMediaMgr(string dbPath)
        {
            _dbPath = Path.GetFullPath(dbPath);
            var lines = File.ReadAllLines(_dbPath).Where(line => line.Length > 0).ToList();
            _volumeLine = lines[0];
            _volume = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_dbPath), _volumeLine));
            _assets = lines.Skip(1).Select(line => line.Split('\t')).ToList();
        }

        public int EnumerateVolumes(ref int resultCount)
        {
            var volume = new Dictionary<string, string> { { "DatasetName", _volume } };
            return OpenResults(new List<Dictionary<string, string>> { volume }, ref resultCount);
        }

        /// <summary>
        /// Takes a filter of the form "name LIKE 'pattern'", where % matches any run of characters.
        /// </summary>
        public int SelectAssets(string filter, ref int resultCount)
        {
            Match m = Regex.Match(filter, @"^name LIKE '(.*)'$");
            if (!m.Success)
                throw new ArgumentException($"Unsupported filter: {filter}");
            var namePattern = new Regex("^" + Regex.Escape(m.Groups[1].Value).Replace("%", ".*") + "$");

            var rows = _assets.Where(asset => namePattern.IsMatch(asset[0]))
                .Select(asset => AssetColumns.Zip(asset, (column, value) => new { column, value }).ToDictionary(p => p.column, p => p.value))
                .ToList();
            return OpenResults(rows, ref resultCount);
        }

        /// <summary>
        /// Answers an array of up to count rows from startIndex. A row is the bare value when one
        /// property is asked, else an array of the '+'-separated properties in the order asked.
        /// </summary>
        public void GetResultProperty(int results, string properties, int startIndex, int count, out int numFetched, out object result)
        {
            string[] names = properties.Split('+');
            object[] rows = _results[results].Skip(startIndex).Take(count)
                .Select(row => names.Length == 1 ? (object)row[names[0]] : names.Select(name => (object)row[name]).ToArray())
                .ToArray();
            numFetched = rows.Length;
            result = rows;
        }

        public void CloseResults(int results)
        {
            _results.Remove(results);
        }

        public bool AssetExists(string uri)
        {
            return FindAsset(uri) != null;
        }

        /// <summary>
        /// Removes the asset and writes the database file back.
        /// </summary>
        public void DeleteAsset(string uri)
        {
            _assets.Remove(FindAsset(uri));
            File.WriteAllLines(_dbPath, new[] { _volumeLine }.Concat(_assets.Select(asset => string.Join("\t", asset))));
        }

        public void Dispose()
        {
            _results.Clear();
        }

        private int OpenResults(List<Dictionary<string, string>> rows, ref int resultCount)
        {
            _results[++_lastResults] = rows;
            resultCount = rows.Count;
            return _lastResults;
        }

        /// <summary>
        /// The URI is "edl/cmf//local/{volume}/{bin path}/{clip name}".
        /// </summary>
        private string[] FindAsset(string uri)
        {
            string prefix = $"edl/cmf//local/{_volume}/";
            if (!uri.StartsWith(prefix))
                return null;
            string binAndClip = uri.Substring(prefix.Length);
            int split = binAndClip.LastIndexOf('/');
            string bin = binAndClip.Substring(0, Math.Max(split, 0));
            string clip = binAndClip.Substring(split + 1);
            return _assets.FirstOrDefault(asset => asset[2] == bin && asset[0] == clip);
        }
    }
}
