/*
 * Bridges Silverlight Media Framework log entries into the application's Logger. Load and Unload
 * set IsLoaded and raise PluginLoaded or PluginUnloaded. Each WriteLog call formats the entry as
 * one line, maps its LogLevel to a Logger severity and queues the write onto the UI dispatcher.
 * LogWriteSuccessful is raised as soon as the write is queued, before Logger has run.
 */
using TorleMex.LoggingLV;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Metadata;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using System;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;
using System.Windows;


namespace TorleMex.Common.MMPPPlugins
{
    [ExportLogWriter(PluginName = "TorleMexLogger", PluginDescription = "This is the log writer for the TorleMex.Utilities.Logger", PluginVersion = "1.0", LogWriterId = "TorleMexLogger")]
    public class LoggerPlugin : ILogWriter
    {
        /// <summary>
        /// Nullable so that a plugin that has not been loaded reads as not loaded: the getter turns
        /// null into false.
        /// </summary>
        bool? _isLoaded;

        public bool IsLoaded
        {
            get
            {
                return _isLoaded ?? false;
            }
            set
            {
                _isLoaded = value;
            }
        }

        public void Load()
        {
            IsLoaded = true;

            PluginLoaded.IfNotNull((s) => 
            {
                s(this);
            });
        }

        public void Unload()
        {
            IsLoaded = false;

            PluginUnloaded.IfNotNull((s) =>
            {
                s(this);
            });
        }

        public LoggerPlugin()
        {
            
        }
        
        public void WriteLog(LogEntry logEntry)
        {
            // Produces text shaped like "MMPP <long time> <sender> <type> <message>"; the time
            // part follows the current culture's long time format.
            string message = string.Format("MMPP {0}: {1} {2} {3}", logEntry.Timestamp.ToLongTimeString(), logEntry.SenderName, logEntry.Type, logEntry.Message);

            Logger.Severity severity = Logger.Severity.Information;

            switch (logEntry.Severity)
            {
                // FAIL and CRITICAL both map to Error, so Logger cannot tell them apart.
                case LogLevel.FAIL:
                    severity = Logger.Severity.Error;
                    break;

                case LogLevel.CRITICAL:
                    severity = Logger.Severity.Error;
                    break;

                // Debug and verbose entries share the Verbose severity.
                case LogLevel.DEBUG:
                case LogLevel.VERBOSE:
                    severity = Logger.Severity.Verbose;
                    break;

                case LogLevel.WARN:
                    severity = Logger.Severity.Warning;
                    break;

                // INFO, and any level not listed above, falls through to Information.
                case LogLevel.INFO:
                default:
                    severity = Logger.Severity.Information;
                    break;
            }

            try
            {
                // BeginInvoke only queues the call, so an exception thrown by Logger.LogMessage
                // surfaces later on the UI thread and is not caught by this try block.
                Deployment.Current.Dispatcher.BeginInvoke(() => {
                    Logger.LogMessage(null, severity, "{0}", message);
                });

                // Raised immediately after queuing, so subscribers are told of success even if the
                // queued Logger call later throws.
                LogWriteSuccessful.IfNotNull((lw) =>
                {
                    lw(this, logEntry);
                });
            }
            catch (System.Exception)
            {
                
            }
        }

        #region ILogWriter Members

        public event Action<ILogWriter, LogEntry> LogWriteSuccessful;
        public event Action<ILogWriter, LogEntry, Exception> LogWriteFailed;

        #endregion

        #region IPlugin Members

        public event Action<IPlugin, LogEntry> LogReady;
        public event Action<IPlugin, Exception> PluginLoadFailed;
        public event Action<IPlugin> PluginLoaded;
        public event Action<IPlugin, Exception> PluginUnloadFailed;
        public event Action<IPlugin> PluginUnloaded;

        #endregion
    }
}
