/*
 * Holds string-keyed values in memory and saves them to, or restores them from, a PersistentStream
 * named by the id. Each entry is written as text lines: the key, the [-] marker, the encoded
 * value, then [=]. A value is encoded as its type name, a colon and Base64 of UTF-8 text; byte
 * arrays and strings are built in, and other types use the static encoder and decoder tables. Save
 * and Restore only start work: stream handling and the completion events run through
 * Deployment.Current.Dispatcher, and a non-null storage field marks an operation in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

namespace TorleMex.Storage
{
    public class PersistentDictionary : IDictionary<string, object>
    {
        /// <summary>
        /// Marker line between a key and its encoded value; restoring rejects data where this line
        /// is anything else.
        /// </summary>
        private const string Delim = "[-]";
        /// <summary>
        /// Marker line after each value; it may be missing after the last entry.
        /// </summary>
        private const string ItemDelim = "[=]";
        /// <summary>
        /// Shared by every instance and filled by callers through ObjectEncoders. Keys are
        /// Type.ToString() names such as System.Int32.
        /// </summary>
        private static readonly Dictionary<string, EncodeObjectDelegate> objectEncoders = new Dictionary<string, EncodeObjectDelegate>();
        private static readonly Dictionary<string, DecodeObjectDelegate> objectDecoders = new Dictionary<string, DecodeObjectDelegate>();

        private readonly Dictionary<string, object> items;

        /// <summary>
        /// Non-null while a save or restore owns a stream; Save and Restore refuse to start while
        /// it is set.
        /// </summary>
        private PersistentStream storage;
        private string id;
        private bool isDirty;

        private AsyncCompletedEventHandler saveCompleted;
        private AsyncCompletedEventHandler restoreCompleted;

        public PersistentDictionary(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            this.id = id;
            this.storage = null;
            this.items = new Dictionary<string, object>();
        }

        public event AsyncCompletedEventHandler SaveCompleted
        {
            add
            {
                AsyncCompletedEventHandler prevHandler;
                // Lock-free subscription: combine the handler into the delegate that was read, and
                // publish it with CompareExchange only if the field still holds that delegate. If
                // another thread changed it in the meantime, retry from the new value.
                AsyncCompletedEventHandler currHandler = this.saveCompleted;
                do
                {
                    prevHandler = currHandler;
                    AsyncCompletedEventHandler newHandler = (AsyncCompletedEventHandler)Delegate.Combine(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref this.saveCompleted, newHandler, prevHandler);
                }
                while (currHandler != prevHandler);
            }
            remove
            {
                AsyncCompletedEventHandler prevHandler;
                // Same compare-and-retry loop as add, removing the handler instead.
                AsyncCompletedEventHandler currHandler = this.saveCompleted;
                do
                {
                    prevHandler = currHandler;
                    AsyncCompletedEventHandler newHandler = (AsyncCompletedEventHandler)Delegate.Remove(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref this.saveCompleted, newHandler, prevHandler);
                }
                while (currHandler != prevHandler);
            }
        }

        public event AsyncCompletedEventHandler RestoreCompleted
        {
            add
            {
                AsyncCompletedEventHandler prevHandler;
                // Same compare-and-retry subscription as SaveCompleted.
                AsyncCompletedEventHandler currHandler = this.restoreCompleted;
                do
                {
                    prevHandler = currHandler;
                    AsyncCompletedEventHandler newHandler = (AsyncCompletedEventHandler)Delegate.Combine(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref this.restoreCompleted, newHandler, prevHandler);
                }
                while (currHandler != prevHandler);
            }
            remove
            {
                AsyncCompletedEventHandler prevHandler;
                AsyncCompletedEventHandler currHandler = this.restoreCompleted;
                do
                {
                    prevHandler = currHandler;
                    AsyncCompletedEventHandler newHandler = (AsyncCompletedEventHandler)Delegate.Remove(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref this.restoreCompleted, newHandler, prevHandler);
                }
                while (currHandler != prevHandler);
            }
        }

        public static Dictionary<string, EncodeObjectDelegate> ObjectEncoders
        {
            get { return objectEncoders; }
        }
        public static Dictionary<string, DecodeObjectDelegate> ObjectDecoders
        {
            get { return objectDecoders; }
        }

        public string Id
        {
            get { return this.id; }
        }

        public int Count
        {
            get { return this.items.Count; }
        }

        public bool IsDirty
        {
            get { return this.isDirty; }
            private set
            {
                // Assigns only on an actual change.
                if (value != this.isDirty)
                {
                    this.isDirty = value;
                }
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public ICollection<object> Values
        {
            get { return this.items.Values; }
        }

        public ICollection<string> Keys
        {
            get { return this.items.Keys; }
        }

        public object this[string key]
        {
            get
            {
                // Throws KeyNotFoundException for an absent key, as the inner Dictionary does.
                return this.items[key];
            }
            set
            {
                // New keys go through Add so that they mark the dictionary dirty.
                if (this.ContainsKey(key))
                {
                    this.items[key] = value;
                }
                else
                {
                    this.Add(key, value);
                }
            }
        }

        /// <summary>
        /// obj must not be null, because its runtime type name is read first. Example: the string
        /// "a b" is escaped to "a%20b", whose UTF-8 bytes are Base64 encoded, giving
        /// "System.String:YSUyMGI=". Byte arrays get their own Base64 step before the outer one.
        /// Returns null when no encoder, or a null encoder, is registered for the type.
        /// </summary>
        public static string EncodeObject(object obj)
        {
            var objType = obj.GetType().ToString();
            string data;
            if (objType == typeof(byte[]).ToString())
            {
                byte[] array = obj as byte[];
                if (array != null)
                {
                    data = Convert.ToBase64String(array, 0, array.Length);
                }
                else
                {
                    data = string.Empty;
                }
            }
            else if (objType == typeof(string).ToString())
            {
                data = Uri.EscapeUriString(obj.ToString());
            }
            else
            {
                EncodeObjectDelegate encode = null;
                if (objectEncoders.TryGetValue(objType, out encode))
                {
                    if (encode != null)
                    {
                        data = encode(obj);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            // The outer Base64 keeps every value on a single line, which the line-based save
            // format depends on.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", objType, Convert.ToBase64String(Encoding.UTF8.GetBytes(data)));
        }

        /// <summary>
        /// Reverses EncodeObject: the type name is the text before the first colon, and the rest is
        /// the Base64 payload. Returns null when there is no colon or no decoder is registered.
        /// Malformed Base64 raises FormatException from Convert.FromBase64String.
        /// </summary>
        public static object DecodeObject(string data)
        {
            string[] elements = data.Split(new char[] { ':' });
            if (elements.Length < 2)
            {
                return null;
            }

            var objType = elements[0];
            object obj = null;

            // Takes everything after the first colon rather than elements[1], so the whole
            // remainder is decoded even if it contains further colons.
            string b64string = data.Substring(objType.Length + 1);
            var utf8Bytes = Convert.FromBase64String(b64string);
            var utf8string = Encoding.UTF8.GetString(utf8Bytes, 0, utf8Bytes.Length);
            if (objType == typeof(byte[]).ToString())
            {
                obj = Convert.FromBase64String(utf8string);
            }
            else if (objType == typeof(string).ToString())
            {
                obj = Uri.UnescapeDataString(utf8string);
            }
            else
            {
                DecodeObjectDelegate decode = null;
                if (objectDecoders.TryGetValue(objType, out decode))
                {
                    if (decode != null)
                    {
                        obj = decode(utf8string);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            return obj;
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        public void Close()
        {
            // Clears items directly rather than through Clear, so IsDirty is left unchanged; the
            // stream is closed later on the dispatcher.
            this.items.Clear();

            this.CloseStorage();
        }

        /// <summary>
        /// Save to storage.
        /// </summary>
        public void Save()
        {
            // Returns at once. SaveToStorage runs later on the dispatcher, and its outcome,
            // including errors, arrives only through SaveCompleted.
            Deployment.Current.Dispatcher.BeginInvoke(this.SaveToStorage);
        }

        /// <summary>
        /// Restore previous save.
        /// </summary>
        public void Restore()
        {
            // The Trim check also rejects an id made only of whitespace, which the constructor
            // accepts.
            if (string.IsNullOrEmpty(this.Id) || string.IsNullOrEmpty(this.Id.Trim()))
            {
                throw new InvalidOperationException("id is not set");
            }
            // A non-null storage means a save or restore has not finished, or its queued close has
            // not run yet.
            if (this.storage != null)
            {
                throw new UnauthorizedAccessException("storage op already in progress");
            }

            // Existing entries are dropped before reading; the restored entries are added in
            // StorageRestoreCompleted.
            this.Clear();

            this.storage = new PersistentStream(this.Id);
            // Subscribing before Restore starts lets StorageCloseCompleted detach every handler
            // whenever the stream closes.
            this.storage.CloseCompleted += this.StorageCloseCompleted;
            try
            {
                this.storage.RestoreCompleted += this.StorageRestoreCompleted;
                this.storage.Restore();
            }
            catch (Exception)
            {
                // A synchronous failure closes the stream and is rethrown to the caller rather
                // than reported through RestoreCompleted.
                this.CloseStorage();
                throw;
            }
        }

        /// <summary>
        /// [IDictionary<string, T>]
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        public void Add(string key, object value)
        {
            // A key that is already present is ignored and keeps its old value, and IsDirty stays
            // as it was.
            if (!this.items.ContainsKey(key))
            {
                this.items.Add(key, value);
                this.IsDirty = true;
            }
        }

        public bool Remove(string key)
        {
            // Only an actual removal marks the dictionary dirty.
            if (this.items.Remove(key))
            {
                this.IsDirty = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// [IDictionary<string, T>]
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        /// <returns>True if found and assigned.</returns>
        public bool TryGetValue(string key, out object value)
        {
            return this.items.TryGetValue(key, out value);
        }

        /// <summary>
        /// [IDictionary<string, T>]
        /// </summary>
        public void Add(KeyValuePair<string, object> item)
        {
            this.Add(item.Key, item.Value);
        }

        /// <summary>
        /// [IDictionary<string, T>]
        /// </summary>
        public void Clear()
        {
            // Clearing an empty dictionary does not mark it dirty.
            if (this.items.Count > 0)
            {
                this.IsDirty = true;
                this.items.Clear();
            }
        }

        /// <summary>
        /// [IDictionary<string, T>]
        /// </summary>
        public bool ContainsKey(string key)
        {
            return this.items.ContainsKey(key);
        }

        /// <summary>
        /// [IDictionary<string, T>]
        /// </summary>
        public bool Contains(KeyValuePair<string, object> item)
        {
            // Compares keys only; the value in item is ignored.
            return this.ContainsKey(item.Key);
        }

        /// <summary>
        /// [IDictionary<string, T>]
        /// </summary>
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)this.items).CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// [IDictionary<string, T>]
        /// </summary>
        public bool Remove(KeyValuePair<string, object> item)
        {
            // Removes the key whatever value is stored under it.
            return this.Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        ~PersistentDictionary()
        {
            this.Close();
        }

        /// <summary>
        /// Runs on the dispatcher. A clean dictionary reports success without opening a stream.
        /// Otherwise it truncates and rewrites the whole stream, then asks the stream to save;
        /// StorageSaveCompleted reports the result later.
        /// </summary>
        private void SaveToStorage()
        {
            if (this.IsDirty)
            {
                // An open storage or stream is reported through SaveCompleted, because this runs
                // as a dispatcher callback.
                if (this.storage != null)
                {
                    this.RaiseSaveCompleted(new UnauthorizedAccessException(string.Format("PD '{0}' Save: storage still open", this.Id)));
                    return;
                }

                try
                {
                    this.storage = new PersistentStream(this.Id);
                }
                catch (Exception ex)
                {
                    this.RaiseSaveCompleted(ex);
                    return;
                }

                // Truncating first ensures no bytes from a previous, longer save remain after the
                // new content.
                this.storage.SetLength(0);
                try
                {
                    this.storage.Position = 0;
                    try
                    {
                        using (var sw = new StreamWriter(this.storage))
                        {
                            foreach (var v in this.items)
                            {
                                sw.WriteLine(v.Key);
                                sw.WriteLine(Delim);
                                var encodedValue = EncodeObject(v.Value);
                                if (encodedValue == null)
                                {
                                    // A value with no encoder aborts the whole save. The inner
                                    // catch closes the stream and reports this error through
                                    // SaveCompleted.
                                    throw new InvalidOperationException(string.Format("PD '{0}' Save: no encoder for '{1}'", this.Id, v.Key));
                                }
                                sw.WriteLine(encodedValue);
                                sw.WriteLine(ItemDelim);
                            }
                            sw.Flush();

                            // Subscribed before Save is called, so a completion raised during that
                            // call is not missed.
                            this.storage.SaveCompleted += this.StorageSaveCompleted;
                            this.storage.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        this.CloseStorage();
                        this.RaiseSaveCompleted(ex);
                    }
                }
                catch (Exception)
                {
                    // Failures outside the inner try, such as setting Position, close the stream
                    // and propagate out of the dispatcher callback instead of raising
                    // SaveCompleted.
                    this.CloseStorage();
                    throw;
                }
            }
            else
            {
                // Nothing to write, so success is reported at once.
                this.RaiseSaveCompleted(null);
            }
        }

        private void CloseStorage()
        {
            // Closing is queued, so storage stays non-null until this callback runs, and any save
            // or restore started before then is refused as still in progress.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (this.storage != null)
                {
                    this.storage.Close();
                    this.storage = null;
                }
            });
        }

        private void StorageCloseCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Detaches every handler added in Restore and SaveToStorage and releases the stream,
            // again through the dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (this.storage != null)
                {
                    this.storage.CloseCompleted -= this.StorageCloseCompleted;
                    this.storage.RestoreCompleted -= this.StorageRestoreCompleted;
                    this.storage.SaveCompleted -= this.StorageSaveCompleted;
                    this.storage = null;
                }
            });
        }

        private void StorageRestoreCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Unsubscribed first, so a repeated completion from the same stream is not handled
            // twice.
            this.storage.RestoreCompleted -= this.StorageRestoreCompleted;
            // The event must come from the stream this dictionary opened.
            if (this.storage != sender)
            {
                throw new InvalidOperationException("storage mismatch");
            }

            if (e.Error != null)
            {
                this.CloseStorage();
                this.RaiseRestoreCompleted(e.Error);
                return;
            }

            // Entries are collected here and copied into items only after reading ends, so a
            // format error discards them instead of leaving items half filled.
            var list = new List<KeyValuePair<string, object>>();

            try
            {
                this.storage.Position = 0;
                try
                {
                    var sr = new StreamReader(this.storage);
                    // Each entry spans the key line, the [-] line, the encoded value line and an
                    // optional [=] line. A missing or wrong marker, or data ending mid-entry,
                    // clears list and stops reading.
                    while (true)
                    {
                        var line = sr.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        var key = line;
                        line = sr.ReadLine();
                        if (line == null)
                        {
                            // Unexpected end of data.
                            list.Clear();
                            break;
                        }
                        if (line != Delim)
                        {
                            // Invalid data.
                            list.Clear();
                            break;
                        }
                        line = sr.ReadLine();
                        if (line == null)
                        {
                            // Unexpected end of data.
                            list.Clear();
                            break;
                        }

                        object value = null;
                        try
                        {
                            // A value with no decoder, or one that fails to decode, ends reading
                            // but keeps the entries already read.
                            value = DecodeObject(line);
                            if (value == null)
                            {
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            break; // unexpected
                        }
                        list.Add(new KeyValuePair<string, object>(key, value));

                        // End of data right after a value finishes the last entry cleanly; any
                        // line other than [=] there counts as invalid.
                        line = sr.ReadLine();
                        if (line != null)
                        {
                            if (line != ItemDelim)
                            {
                                // Invalid data.
                                list.Clear();
                                break;
                            }
                            continue;
                        }
                        break;
                    }
                }
                finally
                {
                    this.CloseStorage();
                }

                if (list.Count > 0)
                {
                    foreach (var kvp in list)
                    {
                        // A key repeated in the data makes Add throw; the outer catch then closes
                        // the stream and reports the error.
                        this.items.Add(kvp.Key, kvp.Value);
                    }
                }
                // The contents now match storage, so no change is pending for the next save.
                this.IsDirty = false;

                this.RaiseRestoreCompleted(null);
            }
            catch (Exception x)
            {
                this.CloseStorage();
                this.RaiseRestoreCompleted(x);
            }
        }

        /// <summary>
        /// Clears IsDirty only when the stream reports success, so a failed save leaves the changes
        /// marked for another attempt. The outcome is passed on through SaveCompleted.
        /// </summary>
        private void StorageSaveCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (this.storage != sender)
            {
                throw new InvalidOperationException("storage mismatch");
            }

            this.storage.SaveCompleted -= this.StorageSaveCompleted;
            if (e.Error == null)
            {
                this.IsDirty = false;
            }
            this.CloseStorage();

            this.RaiseSaveCompleted(e.Error);
        }

        private void RaiseRestoreCompleted(Exception error)
        {
            // The handler is read inside the dispatcher callback, so it reaches the subscribers
            // present when the callback runs. Cancelled is always false and no user state is
            // passed.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var handler = this.restoreCompleted;
                if (handler != null)
                {
                    handler(this, new AsyncCompletedEventArgs(error, false, null));
                }
            });
        }

        private void RaiseSaveCompleted(Exception error)
        {
            // Same dispatcher-queued raising as RaiseRestoreCompleted.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var handler = this.saveCompleted;
                if (handler != null)
                {
                    handler(this, new AsyncCompletedEventArgs(error, false, null));
                }
            });
        }

        /// <summary>
        /// An encoder may return any text, since EncodeObject wraps it in UTF-8 Base64 before it is
        /// written.
        /// </summary>
        public delegate string EncodeObjectDelegate(object o);
        /// <summary>
        /// A decoder receives the text its encoder produced and returns the value; returning null
        /// stops reading during a restore.
        /// </summary>
        public delegate object DecodeObjectDelegate(string s);
    }
}
