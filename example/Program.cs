/*
 * Runs three demonstrations in order on the console: the log-writer plug-in, the presence
 * analytics monitor, and then storage. Where a part waits on a host or player, this code plays
 * that role. Much of the parts' work is queued on the shared dispatcher, so Settle is called
 * wherever a later step reads what an earlier one queued. The storage demonstration also blocks on
 * completion events and on the persistent log's session id before it reads anything back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.Xbox.Services;
using TorleMex.Common;
using TorleMex.Common.MMPPPlugins;
using TorleMex.LoggingLV;
using TorleMex.Storage;

namespace TorleMex.Example
{
    /// <summary>
    /// Shows each part once, doing the host's part where a part waits for it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ShowPlugin();
            ShowMonitor();
            ShowStorage();

            // The host ends the app, and with it the persistent log's writer thread.
            Environment.Exit(0);
        }

        /// <summary>
        /// Does the player's part: loads the log writer and hands it three entries.
        /// </summary>
        private static void ShowPlugin()
        {
            Console.WriteLine("== Log-writer plug-in");
            Logger.Settings.Level = Logger.Severity.Verbose;
            // Sends the log lines to the console, so the three entries below show up there.
            Logger.Settings.WriteToConsole = true;
            var plugin = new LoggerPlugin();
            // Attached before Load, because Load raises PluginLoaded (the logging test observes it
            // during Load).
            plugin.PluginLoaded += p => Console.WriteLine("plug-in loaded");
            plugin.Load();
            // The braces in "{sample}" are not a format placeholder: the logging test shows a
            // player message such as "at {0} {x}" coming through unchanged.
            plugin.WriteLog(new LogEntry { Timestamp = DateTime.Now, SenderName = "Player", Type = "Media", Message = "opened {sample}", Severity = LogLevel.INFO });
            plugin.WriteLog(new LogEntry { Timestamp = DateTime.Now, SenderName = "Player", Type = "Buffering", Message = "took 5 s", Severity = LogLevel.WARN });
            plugin.WriteLog(new LogEntry { Timestamp = DateTime.Now, SenderName = "Player", Type = "Media", Message = "failed to decode", Severity = LogLevel.FAIL });
            // The plug-in logs on the dispatcher, so without this its lines could print after the
            // next section's header.
            Settle();
        }

        /// <summary>
        /// Does the host's part: sets the content size and navigates the frame.
        /// </summary>
        private static void ShowMonitor()
        {
            Console.WriteLine("== Presence analytics monitor");
            // The host's size is set before Startup, which records it as the summary's VideoSize.
            Application.Current.Host.Content.ActualWidth = 1920;
            Application.Current.Host.Content.ActualHeight = 1080;
            PresenceAnalyticsMonitor.Startup("Example", "1.0", new Dictionary<string, string> { { "source", "example" } });

            var frame = new NavigationService();
            // The frame needs a current source before RecordNavigation. Its query string is
            // appended to that source, giving "/Home.xaml?tab=new".
            frame.Navigate(new Uri("/Home.xaml", UriKind.Relative));
            var page = new Page { NavigationService = frame, NavigationContext = new NavigationContext() };
            page.NavigationContext.QueryString["tab"] = "new";
            PresenceAnalyticsMonitor.RecordNavigation(page);
            // Recorded as well, because RecordNavigation hooked this frame: the monitor test sees
            // a Navigated event for the later page too.
            frame.Navigate(new Uri("/Details.xaml", UriKind.Relative));

            PresenceAnalyticsMonitor.UserSignedOn(new Dictionary<string, string> { { "tier", "gold" } });
            PresenceAnalyticsMonitor.MediaEvent("movie-1", UsageEventType.Started);
            // The summary is XML text, with a Summary element for the app and host and an Events
            // list, newest event first.
            Console.WriteLine(PresenceAnalyticsMonitor.GetSummary());
            Console.WriteLine("back stack:");
            // Each back-stack entry ends with a newline, oldest first, so Write rather than
            // WriteLine avoids a blank line.
            Console.Write(PresenceAnalyticsMonitor.GetBackStack());
        }

        /// <summary>
        /// Saves a dictionary, a sharing-notice flag and a persistent log, and reads each back.
        /// </summary>
        private static void ShowStorage()
        {
            Console.WriteLine("== Storage");
            var saved = new PersistentDictionary("example");
            saved["greeting"] = "hello {world}";
            saved["bytes"] = new byte[] { 1, 2, 3 };
            // One AutoResetEvent serves both the save and the restore, because it resets itself
            // after each WaitOne.
            var done = new AutoResetEvent(false);
            saved.SaveCompleted += (s, e) => done.Set();
            saved.Save();
            done.WaitOne();
            // Lets the saved file's stream close before a new instance opens the same id; opening
            // a path that is still open is refused.
            Settle();

            // A new instance with the same id reads the file that was just saved.
            var restored = new PersistentDictionary("example");
            restored.RestoreCompleted += (s, e) => done.Set();
            restored.Restore();
            done.WaitOne();
            foreach (var entry in restored)
            {
                var bytes = entry.Value as byte[];
                // A byte array prints as hex, so { 1, 2, 3 } shows as "01-02-03"; other values
                // print as they are.
                Console.WriteLine("restored {0} = {1}", entry.Key, bytes != null ? BitConverter.ToString(bytes) : entry.Value);
            }

            var notification = new SharingNotification { GamerTag = "Example Gamer" };
            // Setting GamerTag starts a read on the dispatcher; settling lets it finish before the
            // flag is set.
            Settle();
            notification.SharingNotificationShown = true;
            Settle();
            // A fresh instance for the same tag reads the flag back, so it prints True once the
            // earlier save has gone through.
            var readBack = new SharingNotification { GamerTag = "Example Gamer" };
            Settle();
            Console.WriteLine("sharing notice shown for {0}: {1}", readBack.GamerTag, readBack.SharingNotificationShown);

            Logger.Settings.WriteToStorage = true;
            Logger.Settings.MaxSizeOfLog = 100000;
            Logger.Settings.MaxNumOfLogsToKeep = 3;
            // The log reports session 0 until its first session opens as 1.
            var log = new PersistentLog(0);
            Logger.Instance = log;
            WaitForSession(log, 1);
            Logger.LogInformation("stored line {0}", 1);
            Logger.LogWarning("stored line {0}", 2);
            // Save closes session 1 and moves on to session 2, since ids wrap at
            // MaxNumOfLogsToKeep (3).
            log.Save();
            WaitForSession(log, 2);

            // Session 1's file holds the two lines logged before the Save.
            var logFile = new PersistentStream("log1");
            logFile.Restore();
            Console.WriteLine("saved session file log1:");
            Console.Write(new StreamReader(logFile).ReadToEnd());
        }

        private static void WaitForSession(PersistentLog log, int sessionId)
        {
            // There is no timeout, so this spins forever if the session never reaches that id.
            SpinWait.SpinUntil(() => log.CurrentSessionId == sessionId);
            Settle();
        }

        /// <summary>
        /// Waits until the dispatcher has run what is queued now, and what that queues in turn.
        /// </summary>
        private static void Settle()
        {
            // Each round waits for a marker queued behind everything queued so far. Work that
            // queued actions add in turn runs in a later round, so chains up to ten actions deep
            // finish.
            for (int i = 0; i < 10; i++)
            {
                var done = new ManualResetEventSlim();
                // The dispatcher runs its actions in order on one thread, so the marker runs only
                // after the actions queued before it.
                Deployment.Current.Dispatcher.BeginInvoke(done.Set);
                done.Wait();
            }
        }
    }
}
