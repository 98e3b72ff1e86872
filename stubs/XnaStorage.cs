// Stand-in for the XNA storage device: each container is a real folder under one root folder,
// named by the XNA_STORAGE_ROOT environment variable (by default "xna-storage" in the user's
// local application data folder), so that what is saved is still there in a later run.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        internal static string RootFolder
        {
            get
            {
                return Environment.GetEnvironmentVariable("XNA_STORAGE_ROOT")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xna-storage");
            }
        }

        public static event EventHandler<EventArgs> DeviceChanged;

        /// <summary>
        /// Opens the container at once and calls the callback before it returns.
        /// </summary>
        public IAsyncResult BeginOpenContainer(string displayName, string containerName, AsyncCallback callback, object state)
        {
            var open = new Task<StorageContainer>(s => new StorageContainer(Path.Combine(RootFolder, containerName)), state);
            open.RunSynchronously();
            callback?.Invoke(open);
            return open;
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return ((Task<StorageContainer>)result).Result;
        }

        public void DeleteContainer(string containerName)
        {
            Directory.Delete(Path.Combine(RootFolder, containerName), true);
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private readonly string folder;

        internal StorageContainer(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        public event EventHandler<EventArgs> Disposing;

        public Stream OpenFile(string file, FileMode mode, FileAccess access)
        {
            return File.Open(Path.Combine(folder, file), mode, access);
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(folder, file));
        }

        public void Dispose()
        {
            Disposing?.Invoke(this, EventArgs.Empty);
        }
    }
}
