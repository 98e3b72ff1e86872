using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows;
using TorleMex.LoggingLV;

namespace TorleMex.Storage
{
    /// <summary>
    /// This logger class is used in the Storage Folder. It queues log messages and writes them to
    /// PersistentStorageSpace.  
    /// </summary>
    public class PersistentLog : Log 
    {
        /// <summary>
        /// The writer owns the stream, the queue and the worker thread, and it is created together
        /// with this log.
        /// </summary>
        protected PersistentLog.LogWriter logWriter;



        private bool displayedLogQueueIsFullMessage;

        public PersistentLog(int sessionId)
        {
            displayedLogQueueIsFullMessage = false;

            logWriter = new PersistentLog.LogWriter(this, sessionId);
        }

        public int CurrentSessionId
        {
            get { return logWriter.CurrentSessionId; }
        }

        internal void Shutdown()
        {
            logWriter.Shutdown();
        }

        public override void Save()
        {
            base.Save();

            logWriter.Save();
        }

        /// <summary>
        /// The LastMessage value is queued here, not the message argument, and only when it is
        /// non-empty and storage writing is on.
        /// </summary>
        public override void LogMessage(Logger.Severity level, string message)
        {
            base.LogMessage(level, message);

            if (!String.IsNullOrEmpty(LastMessage))
                if (Logger.Settings.WriteToStorage)
                    logWriter.EnqueueLogItem(new LogItem(LastMessage, level));

            // The flag is set once while the queue stays above its limit and is cleared as soon as
            // it drops back, so it marks each period of being full only once.
            if (logWriter.IsLogQueueFull())
            {
                if (!displayedLogQueueIsFullMessage)
                {
                    displayedLogQueueIsFullMessage = true;
                }
            }
            else
            {
                displayedLogQueueIsFullMessage = false;
            }
        }

        protected virtual void HasClosedLogSession()
        {

        }

        protected struct LogItem
        {
            public String str;
            public Logger.Severity severity;

            public LogItem(String str, Logger.Severity severity)
            {
                this.str = str;
                this.severity = severity;
            }
        }

        /// <summary>
        /// The queue is shared between callers and the worker thread, and every access to it is
        /// made under a lock on the queue itself. Stream creation, closing and rotation all run on
        /// the UI dispatcher.
        /// </summary>
        protected class LogWriter
        {
            private bool running;
            private Queue<LogItem> logQueue;
            private PersistentLog persistentLogger;

            private PersistentStream logPersistentStream;
            private StreamWriter logStreamWriter;
            private int sessionId;
            private int sessionLogSizeInBytes;

            private AutoResetEvent autoResetEvent;
            private AutoResetEvent shutdownEvent;

            public bool Paused { get; set; }
            public bool LogRotateInProgress { get; set; }

            public int CurrentSessionId
            {
                get { return sessionId; }
            }

            public int LogQueueSize
            {
                get
                {
                    lock (logQueue)
                        return logQueue.Count;
                }
            }

            public LogWriter(PersistentLog aPersistentLogger, int sessionId)
            {
                logQueue = new Queue<PersistentLog.LogItem>();
                persistentLogger = aPersistentLogger;
                sessionLogSizeInBytes = 0;

                this.sessionId = sessionId;

                autoResetEvent = new AutoResetEvent(false);
                shutdownEvent = new AutoResetEvent(false);

                LogRotateInProgress = false;
                Paused = false;

                // This is called with no stream open yet, so it takes the dispatcher path and the
                // writer stays blocked by LogRotateInProgress until the first stream exists.
                RotateToNextLogSesion();

                // Set before the thread starts, so a Shutdown that comes first is not undone.
                running = true;
                Thread loggerThread = new Thread(new ThreadStart(this.Run));
                loggerThread.Start();
            }

            public void EnqueueLogItem(LogItem aLogItem)
            {
                lock (logQueue)
                    logQueue.Enqueue(aLogItem);
                autoResetEvent.Set();
            }

            public bool IsLogQueueFull()
            {
                lock (logQueue)
                    return logQueue.Count > 1000;
            }

            private bool saveRequested;
            public void Save()
            {
                // A request made during a rotation or pause is dropped rather than deferred.
                // Rotating closes the current file anyway.
                if (!LogRotateInProgress &&
                    !Paused)
                {
                    saveRequested = true;
                    autoResetEvent.Set();
                }
            }

            public void Shutdown()
            {
                running = false;
                autoResetEvent.Set();
                // This blocks until the worker's final save completes. If no stream is open, or a
                // rotation is saving it, the worker sets the event at once.
                shutdownEvent.WaitOne();
            }

            /// <summary>
            /// RotateToNextLogSesion triggers a "Close" event that closes the active log, the log is closed on the UI thread. Causing
            /// some issues due to many locations starts to shutdown at the same time, so it might lead to some threading problems. 
            /// 
            /// When the log has been closed it turns to the LogHasBeenClosed() and the PersistentLog:HasClosedLogSession() functions 
            /// and then the open logs session is given a new ID and a new log is opened. 
            /// </summary>
            public void RotateToNextLogSesion()
            {
                LogRotateInProgress = true;

                // With a stream open, closing happens first, and its CloseCompleted handler calls
                // this method again. By then the stream is null, so the second pass opens the next
                // file.
                if (logPersistentStream != null)
                    SaveLog(logPersistentStream,true);
                else
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        sessionId = NextSessionId();
                        Logger.Settings.SessionId = sessionId;
                        sessionLogSizeInBytes = 0;

                        logPersistentStream = NextLogSession(sessionId);
                        logStreamWriter = new StreamWriter(logPersistentStream);
                        // Every line reaches the stream as it is written, so a save holds it.
                        logStreamWriter.AutoFlush = true;

                        // Both flags are cleared only after the new writer exists, and then the
                        // worker is woken to drain what queued up meanwhile.
                        LogRotateInProgress = false;
                        Paused = false;

                        autoResetEvent.Set();
                    });
            }

            public void CloseOpenLog()
            {
                Paused = true;
                SaveLog(logPersistentStream, false);
            }

            public void Run()
            {
                LogItem logItem;

                while (running)
                {
                    // One signal may stand for several enqueues, so the inner loop drains until
                    // the queue is empty or writing is blocked.
                    autoResetEvent.WaitOne();

                    while ((LogRotateInProgress == false) && (Paused == false))
                    {
                        lock (logQueue)
                        {
                            // The item is taken inside the lock, but the write happens outside it,
                            // so producers are never held up by file I/O.
                            if (logQueue.Count > 0)
                                logItem = logQueue.Dequeue();
                            else
                                break;
                        }

                        logStreamWriter.WriteLine(logItem.str);
                        // The byte count covers the text only. Line terminators are not counted,
                        // so a file can grow slightly beyond MaxSizeOfLog.
                        sessionLogSizeInBytes += Encoding.UTF8.GetByteCount(logItem.str);
                    }

                    // A save and a size overflow both end in the same full rotation to the next
                    // file.
                    if (saveRequested || (sessionLogSizeInBytes >= Logger.Settings.MaxSizeOfLog))
                        if ((LogRotateInProgress == false) && 
                            (Paused == false))
                        {
                            RotateToNextLogSesion();
                            // The flag is cleared only when a rotation actually starts. Otherwise
                            // it stays set for the next wake-up.
                            saveRequested = false;
                        }
                }

                if (logPersistentStream != null && !LogRotateInProgress)
                {
                    logPersistentStream.SaveCompleted += (s, e) =>
                    {
                        shutdownEvent.Set();
                    };
                    logPersistentStream.Flush();
                    logPersistentStream.Save();
                }
                else
                    shutdownEvent.Set();
            }

            /// <summary>
            /// Drops the stream of the log that has been closed.
            /// </summary>
            private void LogHasBeenClosed()
            {
                logPersistentStream = null;
            }

            /// <summary>
            /// Opens an empty persistent stream for the given session id.
            /// </summary>
            /// <param name="sessionId"></param>
            /// <returns>A Stream to Persistent Storage where logs can be stored. </returns>
            protected PersistentStream NextLogSession(int sessionId)
            {
                PersistentStream logPersistentStream = new PersistentStream("log" + sessionId);

                // Truncating here discards whatever an earlier pass of the rotation left in this
                // numbered file.
                logPersistentStream.SetLength(0);
                logPersistentStream.Position = 0;

                return logPersistentStream;
            }

            protected virtual void SaveLog(
                PersistentStream logPersistentStream, 
                bool rotateToNextLogSession)
            {
                // The steps chain as flush, then Save, then SaveCompleted, then Close on the
                // dispatcher, then CloseCompleted, then clearing and rotating on the dispatcher.
                // A failed save closes the stream itself, and the rotation goes on from there.
                logPersistentStream.CloseCompleted += (s, e) =>
                {
                        //Post this call to UI Main thread so it gets free of broken links. 
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        { 
                            LogHasBeenClosed();

                            persistentLogger.HasClosedLogSession();

                            if (rotateToNextLogSession)
                                RotateToNextLogSesion(); 
                        });
                };

                logPersistentStream.SaveCompleted += (s, e) =>
                {
                    if (e.Error == null)
                        //Post this call to UI Main thread so it gets free of broken links. 
                        Deployment.Current.Dispatcher.BeginInvoke(() => logPersistentStream.Close());
                };

                logPersistentStream.Flush();
                logPersistentStream.Save();
            }

            private int NextSessionId()
            {
                // Ids wrap within 0 to MaxNumOfLogsToKeep - 1. With a limit of 5, for example, the
                // files go log0 through log4 and then reuse log0, which NextLogSession truncates.
                if (sessionId >= Logger.Settings.MaxNumOfLogsToKeep - 1)
                    return 0;
                else
                    return sessionId + 1;
            }
        }
    }
}
