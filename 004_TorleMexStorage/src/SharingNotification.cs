using System.ComponentModel;

namespace TorleMex.Storage
{
    /// <summary>
    /// Stores, for each gamer tag, whether the sharing notice was shown, in a PersistentDictionary
    /// named by the prefix and the tag.
    /// </summary>
    public class SharingNotification
    {
        private const string DictionaryPrefix = "SharingNotification - ";
        private const string SharingNotificationShownKey = "SharingNotificationShown";
        private const string SharingNotificationShownValue = "True";

        private bool isRestoring;

        private PersistentDictionary sharingNotificationDictionary;

        private string gamerTag;
        private bool sharingNotificationShown;

        public SharingNotification() {}

        public string GamerTag
        {
            get { return gamerTag; }
            set
            {
                if (gamerTag != value)
                {
                    gamerTag = value;
                    // Changing the tag resets the flag to false and reloads it asynchronously.
                    // Until RestoreCompleted fires, the getter returns false.
                    Restore();
                }
            }
        }

        public bool SharingNotificationShown
        {
            get { return sharingNotificationShown; }
            set
            {
                if (value != sharingNotificationShown)
                {
                    sharingNotificationShown = value;
                    // While a restore is running, setting the flag does not save, so loading the
                    // stored value does not write it straight back.
                    if (!isRestoring)
                        Save();
                }
            }
        }

        private void OnRestoreCompleted(object sender, AsyncCompletedEventArgs e)
        {
            sharingNotificationDictionary.RestoreCompleted -= OnRestoreCompleted;

            object value;
            if (!e.Cancelled && e.Error == null &&
                sharingNotificationDictionary.TryGetValue(SharingNotificationShownKey, out value) &&
                (value is string) && (string) value == SharingNotificationShownValue)
            {
                // This is set through the property while isRestoring is still true, so the loaded
                // value is not saved again.
                SharingNotificationShown = true;
            }

            sharingNotificationDictionary.Close();
            sharingNotificationDictionary = null;

            isRestoring = false;
        }

        private void OnSaveCompleted(object sender, AsyncCompletedEventArgs e)
        {
            sharingNotificationDictionary.SaveCompleted -= OnSaveCompleted;

            sharingNotificationDictionary.Close();
            sharingNotificationDictionary = null;
        }

        private void Open()
        {
            sharingNotificationDictionary = new PersistentDictionary(DictionaryPrefix + GamerTag);
        }

        private void Restore()
        {
            isRestoring = true;

            // The flag is reset before loading, so a missing file or a failed read leaves it
            // false.
            SharingNotificationShown = false;
            Open();

            sharingNotificationDictionary.RestoreCompleted += OnRestoreCompleted;
            sharingNotificationDictionary.Restore();
        }

        private void Save()
        {
            Open();

            // The dictionary is cleared and rewritten whole, so a false flag saves without the
            // key, and a restore reads a missing key as false.
            sharingNotificationDictionary.Clear();

            if (SharingNotificationShown)
                sharingNotificationDictionary.Add(SharingNotificationShownKey, SharingNotificationShownValue);

            sharingNotificationDictionary.SaveCompleted += OnSaveCompleted;
            sharingNotificationDictionary.Save();
        }
    }
}
