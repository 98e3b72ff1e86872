// Stand-in for the media player framework: the plug-in and log-writer contracts that the player
// calls a log writer through, the log entry it hands on, and the IfNotNull extension.
using System;

namespace Microsoft.SilverlightMediaFramework.Plugins
{
    public interface IPlugin
    {
        bool IsLoaded { get; }

        void Load();

        void Unload();

        event Action<IPlugin, Primitives.LogEntry> LogReady;

        event Action<IPlugin, Exception> PluginLoadFailed;

        event Action<IPlugin> PluginLoaded;

        event Action<IPlugin, Exception> PluginUnloadFailed;

        event Action<IPlugin> PluginUnloaded;
    }

    public interface ILogWriter : IPlugin
    {
        void WriteLog(Primitives.LogEntry logEntry);

        event Action<ILogWriter, Primitives.LogEntry> LogWriteSuccessful;

        event Action<ILogWriter, Primitives.LogEntry, Exception> LogWriteFailed;
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.Primitives
{
    public enum LogLevel
    {
        VERBOSE,
        DEBUG,
        INFO,
        WARN,
        FAIL,
        CRITICAL
    }

    public class LogEntry
    {
        public DateTime Timestamp { get; set; }

        public string SenderName { get; set; }

        public string Type { get; set; }

        public string Message { get; set; }

        public LogLevel Severity { get; set; }
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.Metadata
{
    /// <summary>
    /// Marks a class as a log writer that the player can select by LogWriterId.
    /// </summary>
    public class ExportLogWriterAttribute : Attribute
    {
        public string PluginName { get; set; }

        public string PluginDescription { get; set; }

        public string PluginVersion { get; set; }

        public string LogWriterId { get; set; }
    }
}

namespace Microsoft.SilverlightMediaFramework.Utilities.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Runs the action on the object only when the object is not null.
        /// </summary>
        public static void IfNotNull<T>(this T obj, Action<T> action) where T : class
        {
            if (obj != null)
            {
                action(obj);
            }
        }
    }
}
