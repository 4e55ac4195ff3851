namespace CheckOSAN
{
    /// <summary>
    /// Stores data about a medial clip (aka movie).
    /// </summary>
    public class Clip
    {
        /// <summary>
        /// Fields are set once in the constructor and never changed, so a Clip is immutable after
        /// construction.
        /// </summary>
        private string _binName;
        private string _binId;
        private string _clipName;
        private string _id;

        /// <summary>
        /// The name of the bin (aka directory) containing the clip.
        /// </summary>
        public string BinName
        {
            get { return _binName; }
        }

        /// <summary>
        /// The ID of the bin containing the clip.
        /// </summary>
        public string BinId
        {
            get { return _binId; }
        }

        /// <summary>
        /// The name of the clip.
        /// </summary>
        public string ClipName
        {
            get { return _clipName; }
        }

        /// <summary>
        /// The clip's unique ID.
        /// </summary>
        public string Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public Clip(string clipName, string binName, string id, string binId)
        {
            // No argument is checked for null. The checkers later call BinName.Replace, so a null
            // bin name fails there rather than here.
            _clipName = clipName;
            _binName = binName;
            _id = id;
            _binId = binId;
        }
    }
}
