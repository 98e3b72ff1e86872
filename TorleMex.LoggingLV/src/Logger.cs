namespace TorleMex.LoggingLV {
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Diagnostics;
    using System.Threading;

    #region class LogSettings
    /// <summary>
    /// Class derived from <see cref="Object" /> that implements <see cref="INotifyPropertyChanged" /> to host and persist logging settings
    /// </summary>
    public class LogSettings : INotifyPropertyChanged {
        /// <summary>
        /// Constructor
        /// </summary>
        public LogSettings() {
            // Both collections are created and hooked up before Restore runs, so any items
            // restored into them also raise CollectionChanged and call Save.
            nameSpaces = new System.Collections.ObjectModel.ObservableCollection<string>();
            nameSpaces.CollectionChanged += OnCollectionChanged;
            types = new System.Collections.ObjectModel.ObservableCollection<string>();
            types.CollectionChanged += OnCollectionChanged;
            // Restore, Save and NotifyPropertyChanged are conditional on LOGGING_ENABLED; without
            // that symbol the calls are removed, so setters only store the value and nothing is
            // persisted or notified.
            Restore();
        }

        /// <summary>
        /// Gets and sets the log severity level
        /// </summary>
        public Logger.Severity Level {
            get {
                return (level);
            }

            set {
                // Setting the same value again does nothing, so bindings that write back an
                // unchanged value do not trigger another Save.
                if (level != value) {
                    level = value;
                    NotifyPropertyChanged("Level");
                    Save();
                }
            }
        }

        /// <summary>
        /// Gets and sets the maximum reverse chronological log rollovers to keep per severity
        /// </summary>
        public int MaxNumOfLogsToKeep {
            get {
                return (maxNumOfLogsToKeep);
            }

            set {
                if (maxNumOfLogsToKeep != value) {
                    maxNumOfLogsToKeep = value;
                    NotifyPropertyChanged("MaxNumOfLogsToKeep");
                    Save();
                }
            }
        }

        /// <summary>
        /// Gets and sets the maximum log file size before rollover
        /// </summary>
        public int MaxSizeOfLog {
            get {
                return (maxSizeOfLog);
            }

            set {
                if (maxSizeOfLog != value) {
                    maxSizeOfLog = value;
                    NotifyPropertyChanged("MaxSizeOfLog");
                    Save();
                }
            }
        }

        /// <summary>
        /// Gets and sets the maximum memory log size before rollover
        /// </summary>
        public int MaxSizeOfMemoryStreamLog {
            get {
                return (maxSizeOfMemoryStreamLog);
            }

            set {
                if (maxSizeOfMemoryStreamLog != value) {
                    maxSizeOfMemoryStreamLog = value;
                    NotifyPropertyChanged("MaxSizeOfMemoryStreamLog");
                    Save();
                }
            }
        }

        /// <summary>
        /// Gets the session ID associated with this settings.
        /// </summary>
        public int SessionId {
            get {
                return (sessionId);
            }
            set {
                // Unlike the other settings, a changed session id is only announced and never
                // saved.
                if (sessionId != value) {
                    sessionId = value;
                    NotifyPropertyChanged("SessionId");
                }
            }
        }

        /// <summary>
        /// Gets the collection of selected namespaces to log
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> NameSpaces {
            get {
                return (nameSpaces);
            }
        }

        /// <summary>
        /// Gets the collection of selected type full names to log
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> Types {
            get {
                return (types);
            }
        }

        /// <summary>
        /// Gets and sets whether messages with selected types and severity level should be logged to console 
        /// </summary>
        public bool WriteToConsole {
            get {
                return (writeToConsole);
            }

            set {
                if (writeToConsole != value) {
                    writeToConsole = value;
                    NotifyPropertyChanged("WriteToConsole");
                    Save();
                }
            }
        }

        /// <summary>
        /// Gets and sets whether messages with selected types and severity level should be logged to storage in file logs and memory logs based on sesion id
        /// </summary>
        public bool WriteToStorage {
            get {
                return (writeToStorage);
            }

            set {
                if (writeToStorage != value) {
                    writeToStorage = value;
                    NotifyPropertyChanged("WriteToStorage");
                    Save();
                }
            }
        }

        /// <summary>
        /// Event handler method for the <see cref="NotifyCollectionChangedEventHandler" />.
        /// This method is attached to the <see cref="NameSpaces" /> and <see cref="Types" /> observable collections <see cref="ObservableCollection" /> instances.
        /// It saves the settings when an item is added or deleted, without regard as to whether there was an actual underlying change.
        /// </summary>
        /// <param name="sender">The sender is the object that signaled the event</param>
        /// <param name="e"><see cref="NotifyCollectionChangedEventArgs" /> to see how the collection has changed</param>
        void OnCollectionChanged(Object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            // Every collection change saves, including a Clear or a re-add of an existing string;
            // duplicates are not prevented.
            Save();
        }

        /// <summary>
        /// Restores application settings from persistent storage
        /// </summary>
        [Conditional("LOGGING_ENABLED")]
        void Restore() {
            // A value that is not stored reads as its type's default, which is also the setting's
            // default. The fields are read into directly, so nothing is saved meanwhile.
            var store = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
            string[] storedNameSpaces, storedTypes;
            store.TryGetValue("Level", out level);
            store.TryGetValue("MaxNumOfLogsToKeep", out maxNumOfLogsToKeep);
            store.TryGetValue("MaxSizeOfLog", out maxSizeOfLog);
            store.TryGetValue("MaxSizeOfMemoryStreamLog", out maxSizeOfMemoryStreamLog);
            store.TryGetValue("WriteToConsole", out writeToConsole);
            store.TryGetValue("WriteToStorage", out writeToStorage);
            store.TryGetValue("NameSpaces", out storedNameSpaces);
            store.TryGetValue("Types", out storedTypes);
            // Each added item calls Save, which writes every setting back, so the collections are
            // filled only once every stored value has been read.
            foreach (var nameSpace in storedNameSpaces ?? new string[0]) {
                nameSpaces.Add(nameSpace);
            }
            foreach (var type in storedTypes ?? new string[0]) {
                types.Add(type);
            }
        }

        /// <summary>
        /// Saves application settings in persistent storage
        /// </summary>
        [Conditional("LOGGING_ENABLED")]
        void Save() {
            var store = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
            store["Level"] = level;
            store["MaxNumOfLogsToKeep"] = maxNumOfLogsToKeep;
            store["MaxSizeOfLog"] = maxSizeOfLog;
            store["MaxSizeOfMemoryStreamLog"] = maxSizeOfMemoryStreamLog;
            store["WriteToConsole"] = writeToConsole;
            store["WriteToStorage"] = writeToStorage;
            store["NameSpaces"] = System.Linq.Enumerable.ToArray(nameSpaces);
            store["Types"] = System.Linq.Enumerable.ToArray(types);
            store.Save();
        }

        /// <summary> 
        /// NotifyPropertyChanged signals data bindings that a propety has changed. 
        /// </summary>
        /// <param name="name">The name of the property that changed</param>
        [Conditional("LOGGING_ENABLED")]
        protected void NotifyPropertyChanged(string name) {
            // The handler is copied to a local first so that a subscriber removed on another
            // thread between the null test and the call cannot cause a null reference.
            var ev = PropertyChanged;
            if (ev != null) {
                ev(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Event <see cref="PropertyChangedEventHandler" /> that is signaled by NotifyPropertyChanged when a property is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // attributes
        int maxSizeOfLog;
        int maxSizeOfMemoryStreamLog;
        int maxNumOfLogsToKeep;
        int sessionId;
        Logger.Severity level;
        bool writeToConsole;
        bool writeToStorage;
        readonly System.Collections.ObjectModel.ObservableCollection<string> nameSpaces, types;
    }
    #endregion
    #region class Logger
    /// <summary>
    /// Static class use to control logging from a user interface for debugging applications
    /// </summary>
    public static class Logger {
        /// <summary>
        /// Static constructor
        /// </summary>
        static Logger() {
            // Settings exists before any logging method can run, because the static constructor
            // runs before the first member access.
            Settings = new LogSettings();
        }

        /// <summary>
        /// Supported message severity levels
        /// </summary>
        public enum Severity {
            Verbose,
            Information,
            Warning,
            Error
        }

        /// <summary>
        /// Gets and sets the <see cref="Log" /> instance for this Logger
        /// </summary>
        public static Log Instance {
            get {
                // Concurrent first calls from several threads may each create a Log, but only the
                // first one stored is kept and returned to all of them.
                if (instance == null) {
                    Interlocked.CompareExchange(ref instance, new Log(), null);
                }
                return (instance);
            }

            set {
                // Assigning null makes the next read create a fresh default Log.
                instance = value;
            }
        }

        /// <summary>
        /// The <see cref="LogSettings" /> for this logger
        /// </summary>
        public static LogSettings Settings {
            get;

            set;
        }

        /// <summary>
        /// Logs an error message with <see param="Severity" /> <see cref="Severity.Error" />
        /// </summary>
        /// <param name="ex">An <see cref="Exception" /> instance, itself possibly containing an inner exception that is also logged, or null</param>
        /// <param name="format">A format string used to format output message that contains zero or more item format specifications in braces ('{' and '}'). The syntax follows that used by <see cref="String.Format" />
        /// <param name="parameters">Parameters to format the message string by</param>
        [Conditional("LOGGING_ENABLED")]
        public static void LogError(Exception ex, string format, params object[] parameters) {
            try {
                // Every public logging method swallows all exceptions, including format errors
                // from a mismatched format string and exceptions thrown by a replaced Log
                // instance, so logging never propagates a failure to the caller.
                if (IsMessageLogging(null, Severity.Error)) {
                    // Formatting uses the invariant culture so numbers and dates in log lines do
                    // not change with the user's locale.
                    var message = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, parameters);
                    if (ex != null) {
                        // Only one level of inner exception is appended; deeper nested exceptions
                        // are not included.
                        message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}\nException: {1}\n{2}\n{3}", message, ex.Message, ex.StackTrace, ex.GetType());
                        if (ex.InnerException != null) {
                            message += string.Format(System.Globalization.CultureInfo.InvariantCulture, "\nInnerException: {0}\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace);
                        }
                    }
                    // The message is formatted before the Instance getter runs, so a Log is
                    // created lazily only when something actually passes the filter.
                    Instance.LogMessage(Severity.Error, message);
                }
            } catch (Exception) {
            }
        }


        /// <summary>
        /// Logs an information message with <see param="Severity" /> <see cref="Severity.Information" />
        /// </summary>
        /// <param name="format">A format string used to format output message that contains zero or more item format specifications in braces ('{' and '}'). The syntax follows that used by <see cref="String.Format" />
        /// <param name="parameters">Parameters to format the message string by</param>
        [Conditional("LOGGING_ENABLED")]
        public static void LogInformation(string format, params object[] parameters) {
            try {
                if (IsMessageLogging(null, Severity.Information)) {
                    Instance.LogMessage(Severity.Information, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, parameters));
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Logs a message at severity level and from calling class specified in parameter list. This version of LogMessage allows invocation from a helper function but identifies
        ///                 the calling class correctly for statistics
        /// </summary>
        /// <param name="stackFrame">The stack frame of the log message to check for filtering</param>
        /// <param name="level">The severity level of the message, between <see cref="Severity.Verbose" /> and <see cref="Severity.Information" /></param>
        /// <param name="format">A format string used to format output message that contains zero or more item format specifications in braces ('{' and '}'). The syntax follows that used by <see cref="String.Format" />
        /// <param name="parameters">Parameters to format the message string by</param>
        [Conditional("LOGGING_ENABLED")]
        public static void LogMessage(StackFrame stackFrame, Severity level, string format, params object[] parameters) {
            try {
                if (IsMessageLogging(stackFrame, level)) {
                    Instance.LogMessage(level, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, parameters));
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Convenience function for logging at <see param="Severity" /> <see cref="Severity.Verbose" />
        /// </summary>
        /// <param name="format">A format string used to format output message that contains zero or more item format specifications in braces ('{' and '}'). The syntax follows that used by <see cref="String.Format" />
        /// <param name="parameters">Parameters to format the message string by</param>
        [Conditional("LOGGING_ENABLED")]
        public static void LogVerbose(string format, params object[] parameters) {
            try {
                if (IsMessageLogging(null, Severity.Verbose)) {
                    Instance.LogMessage(Severity.Verbose, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, parameters));
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Convenience function for logging at <see param="Severity" /> <see cref="Severity.Warning" />
        /// </summary>
        /// <param name="format">A format string used to format output message that contains zero or more item format specifications in braces ('{' and '}'). The syntax follows that used by <see cref="String.Format" />
        /// <param name="parameters">Parameters to format the message string by</param>
        [Conditional("LOGGING_ENABLED")]
        public static void LogWarning(string format, params object[] parameters) {
            try {
                if (IsMessageLogging(null, Severity.Warning)) {
                    Instance.LogMessage(Severity.Warning, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, parameters));
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Determines whether a message is to be logged
        /// </summary>
        /// <param name="stackFrame">The stack frame of the log message to check for filtering, or null</param>
        /// <param name="level">The severity level of the message</param>
        private static bool IsMessageLogging(StackFrame stackFrame, Severity level) {
            if (level < Settings.Level) {
                return (false);
            }
            // Without a frame, or with nothing selected, every type passes.
            if (stackFrame == null || (Settings.NameSpaces.Count == 0 && Settings.Types.Count == 0)) {
                return (true);
            }
            var type = stackFrame.GetMethod().DeclaringType;
            return (Settings.Types.Contains(type.FullName) || Settings.NameSpaces.Contains(type.Namespace));
        }

        // attributes
        static Log instance;
    }
    #endregion
    #region class Log
    /// <summary>
    /// Class derived from <see cref="Object" /> that implements <see cref="INotifyPropertyChanged" /> to host log
    /// </summary>
    public class Log : INotifyPropertyChanged {
        #region public
        /// <summary>
        /// Event <see cref="PropertyChangedEventHandler" /> that is signaled by NotifyPropertyChanged when a property is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the last message
        /// </summary>
        public string LastMessage {
            get;
            private set;
        }

        /// <summary>
        /// Log a message at severity level
        /// </summary>
        /// <param name="level">The severity level of the message, between <see cref="Severity.Information" /> and <see cref="Severity.Error" /></param>
        /// <param name="message">The message to log</param>
        [Conditional("LOGGING_ENABLED")]
        public virtual void LogMessage(Logger.Severity level, string message) {
            // The full header (date, UTC offset, thread id) is written for any thread other than
            // managed thread 1, or when the calendar day has changed since the previous message.
            // Consecutive messages from thread 1 on the same day get the short time-only form, so
            // a reader must look back to the last full line to recover the date and thread.
            if (Thread.CurrentThread.ManagedThreadId != 1 || lastMessageTime.Date != DateTime.Now.Date) {
                // Example: a message at level Warning from thread 5 yields "03/14/2024
                // 09:05:07.123 UTC01:00:00 T00000005:S2: text". The offset is the one in force
                // now, daylight saving included, and the thread id is printed as eight hex digits.
                LastMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:MM/dd/yyyy HH:mm:ss.fff} UTC{1} T{2:X8}:S{3}: {4}", DateTime.Now, TimeZoneInfo.Local.GetUtcOffset(DateTime.Now), Thread.CurrentThread.ManagedThreadId, (int)level, message);
            } else {
                // The short form keeps only time, numeric severity and message, for example
                // "09:05:07.123:S0: text" for Verbose.
                LastMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff}:S{1}: {2}", DateTime.Now, (int)level, message);
            }
            NotifyPropertyChanged("LastMessage");

            // The time is stored after formatting so the date comparison above always looks at the
            // previous message, not this one. Because DateTime.Now is read again here, a message
            // written across midnight can record the new day while its own line shows the old one.
            lastMessageTime = DateTime.Now;
            // Console output depends on the shared Logger.Settings, so every Log instance,
            // including replacements assigned to Logger.Instance, follows the same switch.
            if (Logger.Settings.WriteToConsole) {
                DumpDebugString(LastMessage);
            }
        }

        /// <summary>
        /// Convenience function for debug output of log messages
        /// </summary>
        /// <param name="message">Debug output message string</param>
        [Conditional("LOGGING_ENABLED")]
        public static void DumpDebugString(string message) {
            // The message is written in pieces of at most 256 characters; a 600-character message
            // goes out as 256, 256 and 88. An empty message writes no pieces but still ends the
            // line. A null message throws here.
            for (int i = 0; i < message.Length; ) {
                int n = Math.Min(256, message.Length - i);
                Console.Out.Write(message.Substring(i, n));
                i += n;
            }
            // The newline is written separately so the pieces above join into one line.
            Console.Out.WriteLine(string.Empty);
        }

        /// <summary>
        /// Instance specific method to force writing instance field log buffer values to non-volatile storage
        /// </summary>
        public virtual void Save() {
        }

        /// <summary>
        /// Time of last message
        /// </summary>
        DateTime lastMessageTime = DateTime.MinValue;
        #endregion
        #region protected
        /// <summary> 
        /// NotifyPropertyChanged signals data bindings that a propety has changed. 
        /// </summary>
        /// <param name="name">The name of the property that changed</param>
        [Conditional("LOGGING_ENABLED")]
        protected void NotifyPropertyChanged(string name) {
            // The handler is copied to a local first for the same reason as in LogSettings, so
            // unsubscribing on another thread cannot cause a null reference between check and
            // call.
            var ev = PropertyChanged;
            if (ev != null) {
                ev(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
    #endregion
}
