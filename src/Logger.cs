/*
 * Singleton logger that writes each message to the console and, once OutputLogFile is set, also to
 * that writer, which Shutdown flushes and closes.
 */
using System;
using System.IO;

namespace CheckOSAN
{
    class Logger
    {
        #region Singleton

        static Logger() { }
        private static Logger _instance;

        #endregion

        #region Public properties

        public static Logger Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new Logger();

                return _instance;
            }
        }

        public TextWriter OutputLogFile { set { _outputLogFile = value; } }

        #endregion

        #region Public methods

        public void Shutdown()
        {
            if (_outputLogFile != null)
            {
                _outputLogFile.Flush();
                _outputLogFile.Close();
            }
        }

        /// <summary>
        /// text is a composite format string applied to args, so any braces it contains are read as
        /// placeholders.
        /// </summary>
        public void Print(string text, params object[] args)
        {
            Console.WriteLine(text, args);
            if (_outputLogFile != null)
            { 
                _outputLogFile.WriteLine(text, args);
            }
        }

        #endregion

        #region Privates

        private TextWriter _outputLogFile;

        #endregion

    }
}
