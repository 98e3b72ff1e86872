// Stand-in for the Silverlight runtime: the dispatcher, its timer, the application host, pages,
// the navigation frame and the application settings store, with only the members that the parts
// call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Microsoft.Xna.Framework.Storage;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class Application
    {
        public static Application Current { get; } = new Application();

        public SilverlightHost Host { get; } = new SilverlightHost();
    }

    public class FrameworkElement
    {
        public FrameworkElement Parent { get; set; }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Content Content { get; } = new Content();
    }

    /// <summary>
    /// The host sets the size of the plug-in's content.
    /// </summary>
    public class Content
    {
        /// <summary>
        /// Settable here so that a host can be imitated; in Silverlight, ActualWidth and
        /// ActualHeight are read-only.
        /// </summary>
        public double ActualWidth { get; set; }

        public double ActualHeight { get; set; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// Runs queued actions in order on one background thread of its own. An action that throws
    /// is written to standard error and the dispatcher goes on.
    /// </summary>
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            // This dispatcher runs its queue on a background thread of its own, unlike
            // Silverlight, whose dispatcher runs actions on the UI thread.
            new Thread(Run) { IsBackground = true, Name = "Dispatcher" }.Start();
        }

        public void BeginInvoke(Action action)
        {
            queue.Add(action);
        }

        private void Run()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }
    }

    /// <summary>
    /// Raises Tick on the dispatcher once every Interval while started.
    /// </summary>
    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(state => Deployment.Current.Dispatcher.BeginInvoke(() => Tick?.Invoke(this, EventArgs.Empty)), null, Interval, Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

namespace System.Windows.Controls
{
    public class Page : FrameworkElement
    {
        public NavigationService NavigationService { get; set; }

        public NavigationContext NavigationContext { get; set; }
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh
    }

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();
    }

    public class NavigatingCancelEventArgs : EventArgs
    {
        public NavigatingCancelEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    /// <summary>
    /// Navigates as the host's frame does: Navigating, then the move, then Navigated.
    /// </summary>
    public class NavigationService
    {
        public Uri Source { get; private set; }

        public Uri CurrentSource { get; private set; }

        public event EventHandler<NavigatingCancelEventArgs> Navigating;

        public event EventHandler<NavigationEventArgs> Navigated;

        /// <summary>
        /// Navigates synchronously, returns nothing, and a Navigating handler cannot cancel;
        /// Silverlight's Navigate returns a bool and finishes the navigation later.
        /// </summary>
        public void Navigate(Uri source)
        {
            Navigating?.Invoke(this, new NavigatingCancelEventArgs(source));
            Source = source;
            CurrentSource = source;
            Navigated?.Invoke(this, new NavigationEventArgs(source));
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The application's settings, kept in a file in the storage stand-in's root folder.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly string file = Path.Combine(StorageDevice.RootFolder, "ApplicationSettings.json");

        private IsolatedStorageSettings()
        {
            if (File.Exists(file))
            {
                foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
                {
                    values[pair.Key] = pair.Value;
                }
            }
        }

        public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings();

        /// <summary>
        /// Only a setter here; Silverlight's indexer also has a getter.
        /// </summary>
        public object this[string key]
        {
            set
            {
                lock (values)
                {
                    values[key] = value;
                }
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (values)
            {
                object stored;
                if (values.TryGetValue(key, out stored))
                {
                    value = stored is JsonElement element ? element.Deserialize<T>() : (T)stored;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        public void Save()
        {
            lock (values)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonSerializer.Serialize(values));
            }
        }
    }
}
