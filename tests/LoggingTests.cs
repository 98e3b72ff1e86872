/*
 * Tests the Logger front end, the log-writer plug-in, the saving of log settings and the console
 * line format. LoggerTests routes Logger to a fresh Log through TestSetup.UseLog and checks its
 * LastMessage. In that message, the number after ":S" grows with severity: 1 for information, 2
 * for warning or WARN, and 3 for error. LogTests runs this assembly in a separate process so that
 * its Main logs from managed thread 1.
 */
using System;
using System.Diagnostics;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using TorleMex.Common.MMPPPlugins;
using TorleMex.LoggingLV;
using Xunit;

namespace TorleMex.Tests
{
    public class LoggerTests
    {
        private readonly Log log = new Log();

        public LoggerTests()
        {
            TestSetup.UseLog(log);
        }

        [Fact]
        public void FilterDropsLevelsBelowSettingAndFramesOfUnselectedTypes()
        {
            // At Warning level, an information line is dropped and LastMessage stays null.
            Logger.Settings.Level = Logger.Severity.Warning;
            Logger.LogInformation("below");
            Assert.Null(log.LastMessage);
            Logger.LogWarning("at {0}", "level");
            Assert.EndsWith(":S2: at level", log.LastMessage);

            // Once Types lists another type, a frame from this class is dropped. After this
            // namespace is added to NameSpaces, the same frame is accepted, so a namespace match
            // is enough.
            Logger.Settings.Types.Add("Other.Type");
            Logger.LogMessage(new StackFrame(), Logger.Severity.Error, "unselected");
            Assert.EndsWith(":S2: at level", log.LastMessage);
            Logger.Settings.NameSpaces.Add(typeof(LoggerTests).Namespace);
            Logger.LogMessage(new StackFrame(), Logger.Severity.Error, "selected");
            Assert.EndsWith(":S3: selected", log.LastMessage);
        }

        [Fact]
        public void PluginLogsPlayerEntriesThroughLogger()
        {
            var plugin = new LoggerPlugin();
            IPlugin loaded = null;
            plugin.PluginLoaded += p => loaded = p;
            plugin.Load();
            Assert.Same(plugin, loaded);

            LogEntry written = null;
            plugin.LogWriteSuccessful += (w, e) => written = e;
            // The braces stay in the message as written: the plug-in passes player text on without
            // formatting it.
            var entry = new LogEntry { Timestamp = DateTime.Now, SenderName = "Player", Type = "Buffering", Message = "at {0} {x}", Severity = LogLevel.WARN };
            plugin.WriteLog(entry);
            // LogWriteSuccessful is raised with the same entry before WriteLog returns, even
            // though the logging itself happens later.
            Assert.Same(entry, written);

            // The plug-in logs on the dispatcher.
            TestSetup.Settle();
            Assert.Contains(":S2: MMPP ", log.LastMessage);
            // The line ends with the sender, the type and the raw message, separated by spaces.
            Assert.EndsWith(": Player Buffering at {0} {x}", log.LastMessage);
        }
    }

    /// <summary>
    /// A new LogSettings reads what the earlier instance saved, so every setting and both lists
    /// must round-trip.
    /// </summary>
    public class LogSettingsTests
    {
        [Fact]
        public void SettingsSavedAreRestoredByNewInstance()
        {
            var saved = new LogSettings();
            saved.Level = Logger.Severity.Error;
            saved.MaxNumOfLogsToKeep = 4;
            saved.MaxSizeOfLog = 5000;
            saved.MaxSizeOfMemoryStreamLog = 600;
            saved.WriteToConsole = true;
            saved.WriteToStorage = true;
            saved.NameSpaces.Add("Saved.Space");
            saved.Types.Add("Saved.Space.Type");

            var restored = new LogSettings();

            Assert.Equal(Logger.Severity.Error, restored.Level);
            Assert.Equal(4, restored.MaxNumOfLogsToKeep);
            Assert.Equal(5000, restored.MaxSizeOfLog);
            Assert.Equal(600, restored.MaxSizeOfMemoryStreamLog);
            Assert.True(restored.WriteToConsole);
            Assert.True(restored.WriteToStorage);
            Assert.Equal(new[] { "Saved.Space" }, restored.NameSpaces);
            Assert.Equal(new[] { "Saved.Space.Type" }, restored.Types);
        }
    }

    public class LogTests
    {
        [Fact]
        public void FirstLineHasFullHeaderAndNextLineOnThreadOneTheShortForm()
        {
            // Environment.ProcessPath is the host running these tests, and the test assembly's
            // path as its argument makes it run this assembly's Program.Main.
            var start = new ProcessStartInfo(Environment.ProcessPath, "\"" + typeof(Program).Assembly.Location + "\"") { RedirectStandardOutput = true };
            using (var program = Process.Start(start))
            {
                var lines = program.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                program.WaitForExit();

                Assert.Equal(2, lines.Length);
                // The first line carries the full header: the date, the time with milliseconds,
                // the UTC offset and the thread as T00000001. The second line keeps only the time.
                Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\.\d{3} UTC-?\d\d:\d\d:\d\d T00000001:S2: first$", lines[0]);
                Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}:S1: second$", lines[1]);
            }
        }
    }
}
