/*
 * Keeps a stream's bytes in an in-memory buffer and copies them to or from a file of the same path
 * in an XNA storage container. Save and Restore report their outcome through completion events.
 * All instances share one storage device and one container. The first request probes the device by
 * opening and deleting a throwaway container, then opens the real one, and queues every request
 * that arrives meanwhile until it is open. While a save or restore is pending, stream calls throw,
 * and a Close is held back until the operation reports or a 17-second timer fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Microsoft.Xna.Framework.Storage;
using System.Windows;
using System.Windows.Threading;

namespace TorleMex.Storage
{
    /// <summary>
    /// Stream calls go straight to the buffer after CheckAccess. The buffer reaches storage only
    /// through Save and is replaced only by Restore.
    /// </summary>
    public class PersistentStream : Stream
    {
        /// <summary>
        /// Starting capacity of the buffer only; a MemoryStream grows past it as data is written.
        /// </summary>
        public const int InitialCapacity = 4096;

        /// <summary>
        /// Used as both the display name and the container name when the shared container is
        /// opened.
        /// </summary>
        private const string XnaStorageContainerName = "Application Data";
        /// <summary>
        /// Name of the throwaway container that is opened, disposed and deleted to test the device
        /// before the real container is opened.
        /// </summary>
        private const string XnaStorageTestContainerName = "Application Temp";

        /// <summary>
        /// Paths of live instances, guarded by syncLock. A path is added by the constructor and
        /// removed only in CompleteClose, so reopening a path throws until the earlier instance's
        /// close has completed.
        /// </summary>
        private static readonly List<string> OpenedPaths = new List<string>();


        /// <summary>
        /// Started by a deferred Close. When it fires, it forces the close through even if the
        /// pending operation never reports back.
        /// </summary>
        private readonly DispatcherTimer asyncTimeoutTimer = new DispatcherTimer();

        /// <summary>
        /// Guards OpenedPaths, the callback queue and the two static container flags, which all
        /// instances share.
        /// </summary>
        private static readonly object syncLock = new object();

        /// <summary>
        /// Per-instance marker. It is None when idle; otherwise it names the single Save or Restore
        /// in progress, and CheckAccess reads it to block stream calls.
        /// </summary>
        private AsyncOperationType asyncOperationOutstanding = AsyncOperationType.None;


        /// <summary>
        /// Set by a Close that had to wait. The Raise methods and the timer read it to finish the
        /// close.
        /// </summary>
        private bool isCloseRequested;


        /// <summary>
        /// True from the moment an open of the real container is requested until OpenContainerDone
        /// hands out the queued callbacks. Later requests only queue while it is set.
        /// </summary>
        private static bool isStorageContainerOpening;
        /// <summary>
        /// True while the test container is being probed.
        /// </summary>
        private static bool isStorageContainerWaiting;

        /// <summary>
        /// The in-memory buffer. It is null once the close has completed, which makes every checked
        /// call throw.
        /// </summary>
        private Stream stream;
        /// <summary>
        /// Shared open container. When it is non-null, Save and Restore run their callback at once
        /// instead of queuing.
        /// </summary>
        private static StorageContainer storageContainer = null;
        private static StorageDevice storageDevice = null;

        /// <summary>
        /// Also the file name inside the container; CompleteClose sets it to null.
        /// </summary>
        private string path;

        private event AsyncCompletedEventHandler SaveCompletedEvent;
        private event AsyncCompletedEventHandler RestoreCompletedEvent;
        private event AsyncCompletedEventHandler CloseCompletedEvent;

        /// <summary>
        /// Callbacks waiting for the shared container. OpenContainerDone calls each one once and
        /// empties the list.
        /// </summary>
        private static List<AsyncCallback> openStorageContainerCallbacks = new List<AsyncCallback>();

        /// <summary>
        /// Subscribes once for the type, not once per instance.
        /// </summary>
        static PersistentStream()
        {
            StorageDevice.DeviceChanged += StorageDeviceDeviceChanged;
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only paths, then claims the path under the lock so
        /// two instances can't exist for the same path. For example, a second instance for "scores"
        /// throws UnauthorizedAccessException until the first one has completed its close.
        /// </summary>
        public PersistentStream(string path)
        {
            if (String.IsNullOrEmpty(path) || path.Trim().Length == 0)
                throw new ArgumentException("non-empty path required", "path");

            lock (syncLock)
            {
                if (OpenedPaths.Contains(path))
                    throw new UnauthorizedAccessException(string.Format("persistent stream '{0}' is already open", path));

                OpenedPaths.Add(path);
                this.path = path;
            }
            // The buffer starts empty. Stored data is loaded only by a later Restore.
            stream = new MemoryStream(InitialCapacity);
        }

        /// <summary>
        /// Callers add and remove handlers here; the class raises the private events from its Raise
        /// methods.
        /// </summary>
        public event AsyncCompletedEventHandler SaveCompleted
        {
            add { SaveCompletedEvent += value; }
            remove { SaveCompletedEvent -= value; }
        }

        public event AsyncCompletedEventHandler RestoreCompleted
        {
            add { RestoreCompletedEvent += value; }
            remove { RestoreCompletedEvent -= value; }
        }

        public event AsyncCompletedEventHandler CloseCompleted
        {
            add { CloseCompletedEvent += value; }
            remove { CloseCompletedEvent -= value; }
        }

        public string StoragePath
        {
            get { return path; }
        }

        /// <summary>
        /// Unlike Length, Position and the other calls, the Can properties don't check for a
        /// pending operation; they only report false once the stream is closed.
        /// </summary>
        public override bool CanRead
        {
            get { return stream != null && stream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return stream != null && stream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return stream != null && stream.CanWrite; }
        }


        public override long Length
        {
            get
            {
                CheckAccess();

                return stream.Length;
            }
        }

        public override long Position
        {
            get
            {
                CheckAccess();

                return stream.Position;
            }

            set
            {
                CheckAccess();
                stream.Position = value;
            }
        }

        public void Restore()
        {
            CheckAccess();

            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("path is null");

            // This is marked before the container is requested, so stream calls are blocked for
            // the whole restore. It throws if a save or restore is already pending, and the mark
            // is cleared again if the request throws.
            SetOutstandingOperation(AsyncOperationType.Restore);
            IAsyncResult res;
            try
            {
                res = OpenStorageContainerBegin(OnContainerOpenedForRestore);
            }
            catch (Exception)
            {
                ClearOutstandingOperation(AsyncOperationType.Restore);
                throw;
            }

            // The result built for an already open container reports true, so the restore runs now
            // on the calling thread. A queued request reports false, and OpenContainerDone calls
            // the callback later.
            if (res.CompletedSynchronously)
                OnContainerOpenedForRestore(res);
        }

        /// <summary>
        /// None is the idle value. SetOutstandingOperation and ClearOutstandingOperation move
        /// between it and one of the other two.
        /// </summary>
        private enum AsyncOperationType
        {
            Save,
            Restore,
            None
        }

        public void Save()
        {
            CheckAccess();

            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("path is null");

            stream.Flush();
            // The mark set here blocks stream calls until RaiseSaveCompleted clears it.
            SetOutstandingOperation(AsyncOperationType.Save);

            IAsyncResult res;
            try
            {
                res = OpenStorageContainerBegin(OnContainerOpenedForSave);
            }
            catch (Exception)
            {
                ClearOutstandingOperation(AsyncOperationType.Save);
                throw;
            }

            // As in Restore, the result built for an open container reports true, and the write
            // happens now.
            if (res.CompletedSynchronously)
                OnContainerOpenedForSave(res);
        }

        public override void Close()
        {
            // While work is pending, the close is only recorded. The matching Raise method
            // finishes it. The timer clears a pending operation that never reports back, and
            // finishes the close itself.
            if (asyncOperationOutstanding != AsyncOperationType.None || isStorageContainerOpening || isStorageContainerWaiting)
            {
                // The shared flags defer the close even when this instance has nothing pending. In
                // that case no Raise method acts for it, since each returns early unless its own
                // operation is marked, and only the timer completes the close.
                isCloseRequested = true;

                // The timer is started on each deferred Close and is stopped, with its handler
                // removed, by CompleteClose.
                asyncTimeoutTimer.Interval = TimeSpan.FromSeconds(17);
                asyncTimeoutTimer.Tick += AsyncTimeoutTimerTick;
                asyncTimeoutTimer.Start();
            }
            else
                Deployment.Current.Dispatcher.BeginInvoke(() => CompleteClose(null));

        }

        /// <summary>
        /// Empties only the buffer. The stored file keeps its data until the next Save writes the
        /// empty buffer over it.
        /// </summary>
        public void Clear()
        {
            CheckAccess();

            stream.SetLength(0);
            stream.Flush();
        }

        public override void Flush()
        {
            CheckAccess();

            stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckAccess();

            return stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckAccess();

            return stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            CheckAccess();

            stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckAccess();

            stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Close the PersistentStorage container - usefull if there are
        /// any issues relating to exceptions opening the container
        /// </summary>
        public static void CloseStorageContainer()
        {
            // Once it is gone, the next Save or Restore finds no container and goes through the
            // probe and open again.
            if (storageContainer != null)
            {
                storageContainer.Dispose();
                storageContainer = null;
            }
        }

        /// <summary>
        /// Creates the shared device on first use; every later call reuses it.
        /// </summary>
        private static void EnsureDeviceOpen()
        {
            if (storageDevice == null)
                storageDevice = new StorageDevice();
        }

        /// <summary>
        /// Ready callback for the probe. OpenedContainerForAccessCheck passes a result with
        /// IsCompleted set, so the real open starts then.
        /// </summary>
        private static void ContainerAvailable(IAsyncResult res)
        {
            if (res.IsCompleted)
                BeginOpenContainer();
        }

        /// <summary>
        /// Moves the shared state from probing to opening, then starts the open of the real
        /// container. OpenContainerDone runs when that open ends.
        /// </summary>
        private static IAsyncResult BeginOpenContainer()
        {
            lock (syncLock)
            {
                isStorageContainerWaiting = false;
                isStorageContainerOpening = true;
            }
            return storageDevice.BeginOpenContainer(XnaStorageContainerName, XnaStorageContainerName, OpenContainerDone, null);
        }

        /// <summary>
        /// Routes a request by the shared state. With an open container, it returns a completed
        /// synchronous result and the caller runs its own callback. With an open in progress, it
        /// only queues the callback. Otherwise it queues the callback and starts a probe or, if a
        /// probe is already running, starts the real open directly.
        /// </summary>
        private static IAsyncResult OpenStorageContainerBegin(AsyncCallback callback)
        {
            EnsureDeviceOpen();
            IAsyncResult res;
            if (storageContainer == null)
            {
                if (!isStorageContainerOpening)
                {
                    lock (syncLock)
                    {
                        isStorageContainerOpening = true;
                        openStorageContainerCallbacks.Add(callback);
                    }
                    try
                    {
                        if (!isStorageContainerWaiting)
                        {
                            lock (syncLock)
                            {
                                isStorageContainerWaiting = true;
                            }
                            WaitForContainerAvailable(ContainerAvailable);
                            res = new OpenStorageContainerResult(false, false, null);
                        }
                        else
                        {
                            res = BeginOpenContainer();
                        }
                    }
                    catch (Exception)
                    {
                        // A failure to start undoes both flags and this request's queue entry,
                        // then reaches the caller, which clears its operation mark.
                        lock (syncLock)
                        {
                            isStorageContainerOpening = false;
                            isStorageContainerWaiting = false;
                            openStorageContainerCallbacks.Remove(callback);
                        }
                        throw;
                    }
                }
                else
                {
                    lock (syncLock)
                    {
                        openStorageContainerCallbacks.Add(callback);
                    }
                    return new OpenStorageContainerResult(false, false, null);
                }
            }
            else
            {
                // No queued callbacks run here; the caller sees CompletedSynchronously and runs
                // its own.
                return new OpenStorageContainerResult(true, true, null);
            }
            return res;
        }
        /// <summary>
        /// Completion of the real open. It stores the shared container, then hands the same result
        /// to every queued callback.
        /// </summary>
        private static void OpenContainerDone(IAsyncResult result)
        {
            try
            {
                // An InvalidOperationException while ending the open starts another open on the
                // same callback. The queued callbacks wait for that open to finish.
                storageContainer = storageDevice.EndOpenContainer(result);
                storageContainer.Disposing += StorageContainerDisposing;
            }
            catch (InvalidOperationException)
            {
                lock (syncLock)
                {
                    isStorageContainerOpening = true;
                    storageDevice.BeginOpenContainer(XnaStorageContainerName, XnaStorageContainerName, OpenContainerDone, null);
                }
                return;
            }
            catch (Exception)
            {
                throw;
            }

            // The list is copied and cleared under the lock, and the callbacks run outside it. The
            // loop repeats if more callbacks were queued in the meantime.
            while (openStorageContainerCallbacks.Count > 0)
            {
                AsyncCallback[] callbacks;
                lock (syncLock)
                {
                    isStorageContainerOpening = false;
                    callbacks = new AsyncCallback[openStorageContainerCallbacks.Count];
                    openStorageContainerCallbacks.CopyTo(callbacks);
                    openStorageContainerCallbacks.Clear();
                }

                foreach (AsyncCallback callback in callbacks)
                {
                    if (callback != null)
                        callback(result);
                }
            }
        }

        private static void StorageContainerDisposing(object sender, EventArgs e)
        {

        }

        private void AsyncTimeoutTimerTick(object sender, EventArgs e)
        {
            // Just let the timer time-out in case the last outstanding async operation was abandoned w/o error or callback
            if (isCloseRequested)
            {
                // The mark is cleared directly so the close can go ahead. A late Raise call then
                // finds no matching operation and returns early.
                asyncOperationOutstanding = AsyncOperationType.None;
                CompleteClose(null);
            }
        }

        /// <summary>
        /// Runs once the container is ready. A missing container, or an exception that
        /// ReadDataFromContainer lets through, becomes the restore's error.
        /// </summary>
        private void OnContainerOpenedForRestore(IAsyncResult result)
        {
            try
            {
                if (storageContainer != null)
                    ReadDataFromContainer(storageContainer);
                else
                    throw new InvalidOperationException("Container not open for restore");
            }
            catch (Exception ex)
            {
                RaiseRestoreCompleted(ex);
            }
        }

        /// <summary>
        /// Write errors are reported through RaiseSaveCompleted, either by WriteDataToContainer or
        /// by the catch here. The final call with null raises success only when no error was
        /// reported, because the first report clears the Save mark and later calls return early.
        /// </summary>
        private void OnContainerOpenedForSave(IAsyncResult result)
        {
            try
            {
                if (storageContainer != null)
                    WriteDataToContainer(storageContainer);
                else
                    throw new InvalidOperationException("Container not open for save");
            }
            catch (Exception ex)
            {
                RaiseSaveCompleted(ex);
            }
            RaiseSaveCompleted(null);
        }

        /// <summary>
        /// Copies the whole buffer into the file, replacing its old contents, and leaves the
        /// buffer's position at 0. A buffer of 0 bytes leaves an empty file.
        /// </summary>
        private void WriteDataToContainer(StorageContainer container)
        {
            if (stream == null)
                throw new UnauthorizedAccessException("WriteDataToContainer: stream is closed: " + StoragePath);

            if (container == null)
                throw new ArgumentNullException("container");

            try
            {
                using (Stream fileStream = container.OpenFile(StoragePath, FileMode.Create, FileAccess.Write))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    BinaryWriter writer = new BinaryWriter(fileStream);
                    // The reader is left undisposed, since disposing a BinaryReader closes the
                    // stream it reads, which here is the buffer.
                    BinaryReader reader = new BinaryReader(stream);
                    // Reads Length bytes from position 0, so the length must fit in an int.
                    byte[] streamData = reader.ReadBytes((int) stream.Length);

                    stream.Seek(0, SeekOrigin.Begin);

                    // acutal write operation
                    writer.Write(streamData, 0, streamData.Length);
                    writer.Close();
                    writer.Dispose();
                }
            }
            catch (Exception ex)
            {
                // The error is reported here rather than thrown, so the caller's catch doesn't see
                // it.
                RaiseSaveCompleted(ex);
            }
        }

        /// <summary>
        /// Replaces the buffer with the stored file's bytes and reports the outcome through
        /// RaiseRestoreCompleted. A missing file leaves the buffer as it was and reports
        /// FileNotFoundException.
        /// </summary>
        private void ReadDataFromContainer(StorageContainer container)
        {
            if (stream == null)
                throw new UnauthorizedAccessException("ReadDataFromContainer: stream is closed: " + StoragePath);

            if (container == null)
                throw new ArgumentNullException("container");

            try
            {
                if (container.FileExists(path))
                {
                    Stream fileStream = container.OpenFile(path, FileMode.Open, FileAccess.Read);
                    if (fileStream == null)
                        throw new InvalidOperationException("file stream was null");
                    int restoredLength = 0;
                    using (fileStream)
                    {
                        // The file is copied in 512-byte chunks until Read returns 0. For example,
                        // a 1,300-byte file takes reads of 512, 512, 276 and 0.
                        byte[] buffer = new byte[512];
                        int bytesRead = 0;
                        stream.Seek(0, SeekOrigin.Begin);
                        do
                        {
                            bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                            restoredLength += bytesRead;
                            // The data is written from position 0 over the old buffer. SetLength
                            // then cuts the length to the restored byte count. For example, a
                            // 10-byte buffer that restores 4 bytes ends at length 4.
                            stream.Write(buffer, 0, bytesRead);
                        } while (bytesRead != 0);
                    }
                    stream.SetLength(restoredLength);
                    // Position 0 lets the caller read the restored data from the start.
                    stream.Seek(0, SeekOrigin.Begin);
                    RaiseRestoreCompleted(null);
                }
                else
                    RaiseRestoreCompleted(new FileNotFoundException(string.Format("StorageFile '{0}' doesn't exist", path)));
            }
            catch (IOException ioex)
            {
                // An IOException empties the buffer and reports the error, as the others do.
                stream.SetLength(0);
                RaiseRestoreCompleted(ioex);
            }
            catch (InvalidOperationException iex)
            {
                stream.SetLength(0);
                RaiseRestoreCompleted(iex);
            }
            catch (Exception ex)
            {
                // Other exceptions are also rethrown after the report, to
                // OnContainerOpenedForRestore. Its second report is ignored because the Restore
                // mark is already cleared.
                stream.SetLength(0);
                RaiseRestoreCompleted(ex);
                throw;
            }
        }

        private static void StorageDeviceDeviceChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Starts the probe by opening the test container, with readyAction passed as the async
        /// state; OpenedContainerForAccessCheck continues from there.
        /// </summary>
        private static void WaitForContainerAvailable(AsyncCallback readyAction)
        {
            if (readyAction == null)
                throw new ArgumentNullException("action is null");

            EnsureDeviceOpen();
            isStorageContainerWaiting = true;
            try
            {
                // to check for external "locks" on files in XNA storage I can only think of
                // checking to see if I can open a container (or the entire XNA storage device) locks
                // any files that are still open from the last session or externally to this process context...
                // not sure if this also replicates if the container "doesn't exist" as a state

                storageDevice.BeginOpenContainer(XnaStorageTestContainerName, XnaStorageTestContainerName, OpenedContainerForAccessCheck, readyAction);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// On success, the test container is disposed and deleted, and readyAction runs with a
        /// completed result. An InvalidOperationException blocks the thread for one second and
        /// starts the probe again, with no limit on tries.
        /// </summary>
        private static void OpenedContainerForAccessCheck(IAsyncResult res)
        {
            var readyAction = (AsyncCallback)res.AsyncState;
            if (readyAction == null)
                throw new InvalidOperationException("ready action is null");

            try
            {
                var container = storageDevice.EndOpenContainer(res);
                if (container != null)
                {
                    container.Dispose();
                    storageDevice.DeleteContainer(XnaStorageTestContainerName);
                }
                isStorageContainerWaiting = false;
                readyAction(new OpenStorageContainerResult(true, false, null));
            }
            catch (InvalidOperationException)
            {
                System.Threading.Thread.Sleep(1000);
                WaitForContainerAvailable(readyAction);
            }
        }

        /// <summary>
        /// Guard for the stream calls and for starting Save or Restore. It throws
        /// UnauthorizedAccessException once the stream is closed or while this instance has an
        /// operation marked.
        /// </summary>
        private void CheckAccess()
        {
            if (stream == null)
                throw new UnauthorizedAccessException("stream is already closed");

            if (asyncOperationOutstanding != AsyncOperationType.None)
                throw new UnauthorizedAccessException(string.Format("storage {0} operation in progress", asyncOperationOutstanding));
        }

        /// <summary>
        /// Only one operation can be marked per instance; a second mark while one is set throws.
        /// </summary>
        private void SetOutstandingOperation(AsyncOperationType op)
        {
            if (asyncOperationOutstanding != AsyncOperationType.None)
                throw new InvalidOperationException("op already outstanding");
            asyncOperationOutstanding = op;
        }

        /// <summary>
        /// Clears only the operation named, and a mismatch throws, so each Raise method checks the
        /// mark before calling it.
        /// </summary>
        private void ClearOutstandingOperation(AsyncOperationType op)
        {
            if (asyncOperationOutstanding != op)
                throw new InvalidOperationException("Op not outstanding");
            asyncOperationOutstanding = AsyncOperationType.None;
        }

        /// <summary>
        /// IAsyncResult returned for requests the device never sees. AsyncWaitHandle is always
        /// null, so callers check CompletedSynchronously or IsCompleted instead of waiting.
        /// </summary>
        private class OpenStorageContainerResult : IAsyncResult
        {
            private readonly bool isComplete;
            private readonly object state;
            private readonly bool completedSynchronously;

            public OpenStorageContainerResult(bool isComplete, bool completedSynchronously, object state)
            {
                this.isComplete = isComplete;
                this.state = state;
                this.completedSynchronously = completedSynchronously;
            }

            #region IAsyncResult Members

            public bool IsCompleted
            {
                get { return isComplete; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get { return null; }
            }

            public object AsyncState
            {
                get { return state; }
            }

            public bool CompletedSynchronously
            {
                get { return completedSynchronously; }
            }

            #endregion
        }

        #region Completion & Completed Handlers

        /// <summary>
        /// Frees everything the instance holds, then raises CloseCompleted with the given error. A
        /// repeated call finds path null, skips the teardown and raises CloseCompleted again.
        /// </summary>
        private void CompleteClose(Exception error)
        {
            string closedPath = path;

            if (closedPath != null)
            {
                // Kill the keep-alive timer
                asyncTimeoutTimer.Stop();
                asyncTimeoutTimer.Tick -= AsyncTimeoutTimerTick;
                isCloseRequested = false;
                
                // Close the stream and nil it out so any late-coming async operations don't revive it.
                base.Close();
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }

                if (path != null)
                {
                    lock (syncLock)
                    {
                        // Freeing the path lets a new instance be created for it.
                        OpenedPaths.Remove(path);
                        path = null;
                    }
                }
            }

            RaiseCloseCompleted(closedPath, error);
        }

        /// <summary>
        /// Acts only if a Restore is marked, so duplicate reports are dropped. Success raises
        /// RestoreCompleted at once. An error instead closes the stream and reaches
        /// RestoreCompleted handlers after the close, with the same error, through
        /// OnRestoreCompletedWithError. A requested close is finished here in either case.
        /// </summary>
        private void RaiseRestoreCompleted(Exception error)
        {
            AsyncCompletedEventHandler eventHandler = RestoreCompletedEvent;

            if (asyncOperationOutstanding == AsyncOperationType.Restore)
                ClearOutstandingOperation(AsyncOperationType.Restore);
            else
                return;

            if (error == null && eventHandler != null)
                eventHandler(this, new AsyncCompletedEventArgs(error, false, null));

            if (isCloseRequested || error != null)
            {
                // Added last to CloseCompleted, so it runs after the handlers already subscribed,
                // and it removes itself when it runs.
                if (error != null && RestoreCompletedEvent != null)
                    CloseCompleted += OnRestoreCompletedWithError;
                Deployment.Current.Dispatcher.BeginInvoke(() => CompleteClose(error));
                // Clearing the flag now keeps a timer tick that comes before the dispatched close
                // from completing the close a second time.
                isCloseRequested = false;
            }
        }

        /// <summary>
        /// Forwards the close's error and cancel flag to RestoreCompleted handlers, once.
        /// </summary>
        private void OnRestoreCompletedWithError(object sender, AsyncCompletedEventArgs e)
        {
            CloseCompleted -= OnRestoreCompletedWithError;
            AsyncCompletedEventHandler eventHandler = RestoreCompletedEvent;
            if (eventHandler != null)
                eventHandler(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, null));
        }

        /// <summary>
        /// Works as RaiseRestoreCompleted does, for the Save mark and SaveCompleted.
        /// </summary>
        private void RaiseSaveCompleted(Exception error)
        {
            AsyncCompletedEventHandler eventHandler = SaveCompletedEvent;

            if (asyncOperationOutstanding == AsyncOperationType.Save)
                ClearOutstandingOperation(AsyncOperationType.Save);
            else
                return;

            if (error == null && eventHandler != null)
                eventHandler(this, new AsyncCompletedEventArgs(error, false, null));

            if (isCloseRequested || error != null)
            {
                if (error != null && eventHandler != null)
                    CloseCompleted += OnSaveCompletedWithError;
                Deployment.Current.Dispatcher.BeginInvoke(() => CompleteClose(error));
                isCloseRequested = false;
            }
        }

        private void OnSaveCompletedWithError(object sender, AsyncCompletedEventArgs e)
        {
            CloseCompleted -= OnSaveCompletedWithError;

            AsyncCompletedEventHandler eventHandler = SaveCompletedEvent;

            if (eventHandler != null)
                eventHandler(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, null));
        }

        /// <summary>
        /// Raises CloseCompleted with the error from a failed save or restore, or null for a plain
        /// close.
        /// </summary>
        private void RaiseCloseCompleted(string closedPath, Exception error)
        {
            AsyncCompletedEventHandler eventHandler = CloseCompletedEvent;

            if (eventHandler != null)
                eventHandler(this, new AsyncCompletedEventArgs(error, false, null));
        }
        #endregion
    }
}
