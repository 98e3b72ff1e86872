using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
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
    }
}
