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
                    // stored value does not write it straight back. A flag the caller set
                    // meanwhile is saved when the restore is over.
                    if (!isRestoring)
                        Save();
                }
            }
        }

        /// <summary>
        /// Each completion closes the dictionary that raised it. Only the latest dictionary's
        /// restore sets the flag; an earlier one, left behind by a change of tag, is just closed.
        /// </summary>
        private void OnRestoreCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var dictionary = (PersistentDictionary)sender;
            dictionary.RestoreCompleted -= OnRestoreCompleted;
            if (dictionary != sharingNotificationDictionary)
            {
                dictionary.Close();
                return;
            }

            // The restore reset the flag, so a set flag was marked by the caller meanwhile, and
            // is saved once the restore is over.
            bool markedWhileRestoring = SharingNotificationShown;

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
            if (markedWhileRestoring)
                Save();
        }

        private void OnSaveCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var dictionary = (PersistentDictionary)sender;
            dictionary.SaveCompleted -= OnSaveCompleted;

            dictionary.Close();
            if (dictionary == sharingNotificationDictionary)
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

            // The dictionary is cleared and rewritten whole, so a false flag saves as "False",
            // and a restore reads that or a missing key as false.
            sharingNotificationDictionary.Clear();

            if (SharingNotificationShown)
                sharingNotificationDictionary.Add(SharingNotificationShownKey, SharingNotificationShownValue);
            else
                sharingNotificationDictionary.Add(SharingNotificationShownKey, bool.FalseString);

            sharingNotificationDictionary.SaveCompleted += OnSaveCompleted;
            sharingNotificationDictionary.Save();
        }
    }
}
