/*
 * A process-wide static logger that writes lines tagged with a level and a timestamp to one text
 * file. Init opens the file and sets the threshold, WriteLine and WriteException append under a
 * shared lock, and Close releases the writer. Nothing is written before Init or after Close. Any
 * exception while opening or writing sets verbosity to none, which silences all later output until
 * Verbosity is set again.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DDSUtil
{
    public class LogFile
    {
        public const int VERBOSITY_NONE = 0;
        public const int VERBOSITY_ERROR = 1;
        public const int VERBOSITY_WARNING = 2;
        public const int VERBOSITY_INFO = 3;
        public const int VERBOSITY_DEBUG = 4;
        public const int VERBOSITY_MAX = VERBOSITY_DEBUG;

        static private object _theMutex = new object();
        /// <summary>
        /// This is the threshold: a message whose level is greater than this value is dropped, and
        /// zero turns logging off.
        /// </summary>
        static private int _theVerbosity = 0;
        static private TextWriter _theTextWriter = null;

        static public int Verbosity {
            get {
                return _theVerbosity;
            }
            set {
                _theVerbosity = value;
            }
        }

        static public bool Started {
            get {
                return _theTextWriter != null;
            }
        }

        static public string VerbosityToString(int verbosity)
        {
            switch (verbosity) {
            case VERBOSITY_NONE:   return "-----";
            case VERBOSITY_ERROR:  return "ERR  ";
            case VERBOSITY_WARNING: return "WARN ";
            case VERBOSITY_INFO:   return "INFO ";
            case VERBOSITY_DEBUG:  return "DEBUG";
            default: return "UNKNW";
            }
        }

        static public void Init(string fullPath, int verbosity, bool overwrite)
        {
            _theVerbosity = verbosity;
            try {
                // The second StreamWriter argument is append, so overwrite true truncates the file
                // and false appends to it.
                _theTextWriter = new StreamWriter(fullPath, !overwrite);
            }
            catch (Exception) {
                // If the file can't be opened, logging is left off instead of the exception
                // reaching the caller.
                _theTextWriter = null;
                _theVerbosity = 0;
            }
        }

        static public void WriteLine(string txt, int msgVerbosity)
        {
            String header;
            try {
                if (msgVerbosity <= _theVerbosity && _theTextWriter != null) {
                    lock (_theMutex) {
                        header = VerbosityToString(msgVerbosity) +
                            " [" + DateTime.Now + "] ";
                        // At debug verbosity the header also names the caller: frame 1 is the
                        // method that called WriteLine and frame 2 is its caller, giving for
                        // example "Worker.Run -> Worker.Step".
                        if (_theVerbosity == VERBOSITY_DEBUG) {
                            StackTrace st = new StackTrace();
                            string from;
                            from =
                                st.GetFrame(1).GetMethod().ReflectedType.Name + "." +
                                st.GetFrame(1).GetMethod().Name;
                            try {
                                from =
                                    st.GetFrame(2).GetMethod().ReflectedType.Name + "." +
                                    st.GetFrame(2).GetMethod().Name + " -> " + from;
                            }
                            catch (Exception) {
                                // When frame 2 can't be read, only the direct caller is shown
                                // after the arrow.
                                from = " -> " + from;
                            }
                            header += "(" + cut(from, 45) + ") " ;
                        }
                        _theTextWriter.WriteLine(header + txt);
                        // Flushing each line keeps the file current even if the process ends
                        // without calling Close.
                        _theTextWriter.Flush();
                    }
                }
            }
            catch (Exception) {
                _theVerbosity = 0;
            }
        }

        /// <summary>
        /// Written at error level whenever logging is on at all, under the lock and without a
        /// flush.
        /// </summary>
        static public void WriteException(string txt, Exception ex)
        {
            try {
                if (_theVerbosity > VERBOSITY_NONE && _theTextWriter != null) {
                    lock (_theMutex) {
                        string header;
                        header = VerbosityToString(VERBOSITY_ERROR) +
                            " [" + DateTime.Now + "] ";
                        _theTextWriter.WriteLine(header + txt);
                        _theTextWriter.WriteLine(ex.StackTrace);
                    }
                }
            }
            catch (Exception) {
                _theVerbosity = 0;
            }
        }

        static public void Close()
        {
            if (_theTextWriter != null) {
                _theTextWriter.Close();
                // Clearing the writer makes Started false and turns later writes into no-ops.
                _theTextWriter = null;
            }
        }

        /// <summary>
        /// Fits s to size characters. Below warning verbosity s is returned unchanged. A longer
        /// string keeps its last size characters, except at debug, where it stays whole. A shorter
        /// one is padded on the right with spaces, so "A.B" with size 5 becomes "A.B  ".
        /// </summary>
        static public string cut(string s, int size)
        {
            if (_theVerbosity < VERBOSITY_WARNING) {
                return s;
            }
            if (s.Length > size && _theVerbosity < VERBOSITY_DEBUG) {
                return s.Substring(s.Length - size, size);
            }
            else if (s.Length < size) {
                return s + new String(' ', size - s.Length);
            }
            else {
                return s;
            }
        }
    };
}
