using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using TorleMex.LoggingLV;
using Xunit;

// The parts keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleMex.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Points the storage setting at a fresh folder, so that no test reads an earlier run's files.
        /// </summary>
        [ModuleInitializer]
        internal static void UseFreshStorageFolder()
        {
            Environment.SetEnvironmentVariable("XNA_STORAGE_ROOT", Directory.CreateTempSubdirectory("torlemex-tests-").FullName);
        }

        /// <summary>
        /// Waits until the dispatcher has run what is queued now, and what that queues in turn.
        /// </summary>
        internal static void Settle()
        {
            for (int i = 0; i < 10; i++)
            {
                var done = new ManualResetEventSlim();
                Deployment.Current.Dispatcher.BeginInvoke(done.Set);
                Assert.True(done.Wait(5000));
            }
        }

        /// <summary>
        /// Makes the log the Logger's instance, with every level and type let through, whatever
        /// the settings that an earlier test saved.
        /// </summary>
        internal static void UseLog(Log log)
        {
            Logger.Settings.Level = Logger.Severity.Verbose;
            Logger.Settings.NameSpaces.Clear();
            Logger.Settings.Types.Clear();
            Logger.Instance = log;
        }

        /// <summary>
        /// Reads a file that the storage stand-in holds in the persistent streams' container.
        /// </summary>
        internal static string StoredText(string path)
        {
            return File.ReadAllText(StoredPath(path));
        }

        internal static string StoredPath(string path)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("XNA_STORAGE_ROOT"), "Application Data", path);
        }
    }
}
