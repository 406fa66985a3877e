/*
 * Moves legacy app settings into IsolatedStorageSettings one time, then gives typed read and write
 * access to a fixed set of keys. Initialise checks for a marker file. If the file is absent, it
 * makes accessors wait, parses the old settings text, prunes unused keys, resets the usage count
 * when the old database file was present, writes the marker and then releases the waiters. Each
 * public property goes through a wrapper that waits for that migration and then holds a shared
 * lock around the settings dictionary. Because the ready flag starts true, accessors wait only
 * after Initialise has begun a migration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace Lumia.OneGallery.Persistence.Upgrade
{
    //
    // This is main settings class which is used to read, modify and save settings in the app
    //
    public class IsoStorage
    {
        /// <summary>
        /// Shared by the locked read and write wrappers so that property calls from different
        /// threads touch ApplicationSettings one at a time. Initialise itself does not take it.
        /// </summary>
        private readonly object _synclock = new object();
        /// <summary>
        /// Created only when a migration runs. It is signalled once at the end of Initialise so
        /// that accessors blocked in WaitOne can continue.
        /// </summary>
        private ManualResetEvent _autoEvent;
        /// <summary>
        /// Starts as true, so accessors do not wait when no migration is under way, for example on
        /// launches where the marker file already exists.
        /// </summary>
        private bool _isInitialised = true;

        /// <summary>
        /// Meant to run at startup, before the view model reads settings. The migration steps run
        /// only when the marker file is missing.
        /// </summary>
        public async Task Initialise()
        {
            if (IsAppSettingsUpdated())
            {
                _isInitialised = true;
                return;
            }

            _isInitialised = false;
            _autoEvent = new ManualResetEvent(false);

            // ReadAsync returns an empty string when the file is missing or unreadable, so a fresh
            // install skips the whole legacy block.
            string data = await ReadAsync("__ApplicationSettings");
            if (!string.IsNullOrEmpty(data))
            {
                // Only text containing "Version=" is treated as the old serialized format. The
                // file is deleted before parsing, so this step cannot run twice.
                if (data.IndexOf("Version=") != -1)
                {
                    Delete("__ApplicationSettings");
                    ReadAndUpdateAppSettings(data);
                }

                //
                // Keep the home and living images feature values and remove other obsolete entries.
                //
                if (!IsolatedStorageSettings.ApplicationSettings.Contains(ConstCleaningDone))
                {
                    // Keys are gathered first and removed afterwards, because removing entries
                    // while enumerating Keys would break the enumeration.
                    var cleanThis = new List<string>();
                    foreach (var key in IsolatedStorageSettings.ApplicationSettings.Keys)
                    {
                        // Five keys survive the prune: usage count, startup cancelled, home
                        // location, living images and the privacy dialog flag.
                        if (key != ConstTimesAppUsed && key != ConstStartupCanceled && key != ConstHomeLocationEnabled && key != ConstLivingImagesEnabled && key != ConstLocationPrivacyDialogShown)
                            cleanThis.Add(key);
                    }
                    foreach (var item in cleanThis)
                        IsolatedStorageSettings.ApplicationSettings.Remove(item);

                    // The two feature defaults are restored only when something was actually
                    // removed. A dictionary that held nothing but kept keys is left as it is.
                    if (cleanThis.Count > 0)
                    {
                        if (!IsolatedStorageSettings.ApplicationSettings.Contains(ConstHomeLocationEnabled))
                            AddOrUpdateSettingsValue(ConstHomeLocationEnabled, true);
                        if (!IsolatedStorageSettings.ApplicationSettings.Contains(ConstLivingImagesEnabled))
                            AddOrUpdateSettingsValue(ConstLivingImagesEnabled, true);
                    }

                    // Records that pruning ran, so later migrations skip it.
                    // ReadAndUpdateAppSettings also sets this key, which makes the prune skip
                    // right after a parse.
                    AddOrUpdateSettingsValue(ConstCleaningDone, true);
                }
            }

            //
            // Make sure that TimeUsed is zero when user is
            // upgraded from PublicRC version, otherwise it is
            // not incremented until time used is zero
            //
            if (await IsFirstVersion())
                AddOrUpdateSettingsValue(ConstTimesAppUsed, 0);

            // The marker is written only after every step has finished. A run that stops earlier
            // leaves no marker, so the migration is tried again on the next launch.
            CreateFileToIndicateAppSettingsUpdated();
            _isInitialised = true;
            _autoEvent.Set();
        }

        /// <summary>
        /// Returns true only when pomo.s3db existed and was deleted. A missing file, or any other
        /// exception, gives false. Because the file is removed, this can return true at most once.
        /// </summary>
        private static async Task<bool> IsFirstVersion()
        {
            try
            {
                // try to delete the pomo.s3db from local folder. It is not needed in new app.
                ApplicationData folder = ApplicationData.Current;
                StorageFile sf = await StorageFile.GetFileFromPathAsync(Path.Combine(folder.LocalFolder.Path, "pomo.s3db"));
                await sf.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void Delete(string fileName)
        {
            try
            {
                // DeleteFile throws when the file is absent. The catch turns that into a no-op.
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    isoFile.DeleteFile(fileName);
                }
            }
            catch (Exception)
            { //Do nothing, preferences settings file does not exist 
            }
        }

        private void CreateFileToIndicateAppSettingsUpdated()
        {
            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!isoFile.FileExists(FileNameToIndicateSettingsUpdateDone))
                {
                    // An empty file is enough, because only its existence is checked by
                    // IsAppSettingsUpdated.
                    IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(FileNameToIndicateSettingsUpdateDone, System.IO.FileMode.Create, isoFile);
                    fileStream.Close();
                }
            }
        }


        //
        // Read saved settings from file.
        //
        private async Task<string> ReadAsync(string fileName)
        {
            // Stays empty if any step below throws, for example when the file does not exist.
            var data = string.Empty;
            try
            {
                StorageFolder folder = ApplicationData.Current.LocalFolder;
                StorageFile file = await folder.GetFileAsync(fileName);
                using (Stream stream = await file.OpenStreamForReadAsync())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        data = await reader.ReadToEndAsync();
                    }
                }
            }
            catch (Exception)
            { //Do nothing, preferences settings file does not exist
            }

            return data;
        }

        //
        // This will read and update the settings, so that we don't lose the settings when user updates the phone.
        //
        private void ReadAndUpdateAppSettings(string settings)
        {
            // Each entry tag becomes a '|' separator and empty pieces are dropped, so every piece
            // that describes an entry starts with "<Key>name". Pieces are matched by that prefix
            // below.
            var dataArray = settings.Replace("<KeyValueOfstringanyType>", "|").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var getData in dataArray)
            {
                if (getData.StartsWith("<Key>timesAppUsed"))
                {
                    int value = 0;
                    try
                    {
                        // The offset skips the 8 characters of "d3p1:int" plus 2 more. Example:
                        // from "d3p1:int\">7</Value>", skipping 10 characters leaves "7</Value>",
                        // and the text before the first '<' is "7".
                        var innerdataArray = getData.Substring(getData.IndexOf("d3p1:int") + 10).Split(new[] { '<' }, StringSplitOptions.RemoveEmptyEntries);
                        // If the marker is missing or the text is not a number, the exception is
                        // swallowed and 0 is stored.
                        value = int.Parse(innerdataArray[0]);
                    }
                    catch (Exception)
                    { //Do nothing
                    }

                    AddOrUpdateSettingsValue(ConstTimesAppUsed, value);
                }
                else if (getData.StartsWith("<Key>startupCanceled"))
                {
                    // Stored as true only when the text contains ">true<". Any other content
                    // becomes false.
                    if (getData.IndexOf(">true<") != -1)
                    {
                        AddOrUpdateSettingsValue(ConstStartupCanceled, true);
                    }
                    else
                    {
                        AddOrUpdateSettingsValue(ConstStartupCanceled, false);
                    }
                }
                else if (getData.StartsWith("<Key>LocationPrivacyDialogShown"))
                {
                    if (getData.IndexOf(">true<") != -1)
                    {
                        AddOrUpdateSettingsValue(ConstLocationPrivacyDialogShown, true);
                    }
                    else
                    {
                        AddOrUpdateSettingsValue(ConstLocationPrivacyDialogShown, false);
                    }
                }
            }

            // Every parsed legacy file turns both features on and marks cleaning done, whatever
            // the old file held.
            AddOrUpdateSettingsValue(ConstHomeLocationEnabled, true);
            AddOrUpdateSettingsValue(ConstLivingImagesEnabled, true);
            AddOrUpdateSettingsValue(ConstCleaningDone, true);
        }

        private bool IsAppSettingsUpdated()
        {
            return IsolatedStorageFile.GetUserStoreForApplication().FileExists(FileNameToIndicateSettingsUpdateDone);
        }

        private void AddOrUpdateSettingsValue(string key, object value)
        {
            bool valueChanged = false;
            // Existing keys are assigned in place and missing keys are added. Save runs only when
            // one of these branches flags a change.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
            {
                // *IMPORTANT* Setting the value objects is way faster than calling removing and adding.
                if (IsolatedStorageSettings.ApplicationSettings[key] != value)
                {
                    // The check above compares object references. A newly boxed int or bool is
                    // never the same object as the stored one, so value types always count as
                    // changed.
                    IsolatedStorageSettings.ApplicationSettings[key] = value;
                    valueChanged = true;
                }
            }
            else
            {
                IsolatedStorageSettings.ApplicationSettings.Add(key, value);
                valueChanged = true;
            }

            if (valueChanged)
            {
                // Writes the whole settings dictionary to storage, so it is skipped when nothing
                // changed.
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        private T GetSettingsValueOrDefault<T>(string Key, T defaultValue)
        {
            T value = defaultValue;
            // When the key is absent, the caller's default is returned as given.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(Key))
            {
                IsolatedStorageSettings.ApplicationSettings.TryGetValue<T>(Key, out value);
            }
            return value;
        }

        // 
        // Set and Get methods call private methods, which are lock thread safe
        // We always call private methods before processing anything because public setter and getters
        // are used by ViewModel directly
        //

        private void AddOrUpdateSettingsValueWithLock(string key, object value)
        {
            // Blocks until Initialise signals the event when a migration is running, so writes
            // cannot interleave with the pruning and rewriting of keys.
            if (_isInitialised == false)
                _autoEvent.WaitOne();

            bool lockTaken = false;
            try
            {
                // The ref overload records whether the lock was acquired, so the finally block
                // releases it only in that case.
                Monitor.Enter(_synclock, ref lockTaken);
                AddOrUpdateSettingsValue(key, value);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_synclock);
                }
            }
        }

        private T GetSettingsValueOrDefaultWithLock<T>(string key, T defaultValue)
        {
            // Same wait as the write path, so reads never see half-migrated values.
            if (_isInitialised == false)
                _autoEvent.WaitOne();

            T value = defaultValue;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_synclock, ref lockTaken);
                value = GetSettingsValueOrDefault<T>(key, defaultValue);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_synclock);
                }
            }
            return value;
        }

        //
        // Settings card
        //
        public int TimesAppUsed
        {
            get { return GetSettingsValueOrDefaultWithLock(ConstTimesAppUsed, 0); }
            set { AddOrUpdateSettingsValueWithLock(ConstTimesAppUsed, value); }
        }

        public bool HomeLocationEnabled
        {
            get { return GetSettingsValueOrDefaultWithLock(ConstHomeLocationEnabled, false); }
            set { AddOrUpdateSettingsValueWithLock(ConstHomeLocationEnabled, value); }
        }

        public bool LivingImagesEnabled
        {
            // Unlike HomeLocationEnabled, a missing key here reads as true.
            get { return GetSettingsValueOrDefaultWithLock(ConstLivingImagesEnabled, true); }
            set { AddOrUpdateSettingsValueWithLock(ConstLivingImagesEnabled, value); }
        }

        public bool StartupCanceled
        {
            // A missing key reads as true, so a user with no stored value is treated as having
            // cancelled startup.
            get { return GetSettingsValueOrDefaultWithLock(ConstStartupCanceled, true); }
            set { AddOrUpdateSettingsValueWithLock(ConstStartupCanceled, value); }
        }

        public bool LocationPrivacyDialogShown
        {
            get { return GetSettingsValueOrDefaultWithLock(ConstLocationPrivacyDialogShown, false); }
            set { AddOrUpdateSettingsValueWithLock(ConstLocationPrivacyDialogShown, value); }
        }

        public string AudioTrackFileName
        {
            get { return GetSettingsValueOrDefaultWithLock(ConstAudioTrack, string.Empty); }
            set { AddOrUpdateSettingsValueWithLock(ConstAudioTrack, value); }
        }

        public string SkipFolders
        {
            get { return GetSettingsValueOrDefaultWithLock(ConstSkipFolders, string.Empty); }
            set { AddOrUpdateSettingsValueWithLock(ConstSkipFolders, value); }
        }

        public string UniqueId
        {
            get
            {
                // An empty default marks the id as not yet generated.
                var id = GetSettingsValueOrDefaultWithLock(ConstUniqueId, "");
                if (string.IsNullOrEmpty(id))
                {
                    var rnd = new Random();
                    // The upper bound of Next is exclusive, so ids range from 100000 to 999998 and
                    // always have six digits. The id is stored so later reads return the same
                    // value.
                    id = rnd.Next(100000, 999999).ToString();
                    AddOrUpdateSettingsValueWithLock(ConstUniqueId, id);
                }
                return id;
            }
            set { AddOrUpdateSettingsValueWithLock(ConstUniqueId, value); }
        }


        /// <summary>
        /// These strings are the keys in ApplicationSettings. The legacy parser matches the same
        /// names after "&lt;Key&gt;".
        /// </summary>
        private const string ConstCleaningDone = "cleaningDone";
        private const string ConstTimesAppUsed = "timesAppUsed";
        private const string ConstStartupCanceled = "startupCanceled";
        private const string ConstHomeLocationEnabled = "HomeLocationEnabled";
        private const string ConstLivingImagesEnabled = "LivingImagesEnabled";
        private const string ConstLocationPrivacyDialogShown = "LocationPrivacyDialogShown";
        private const string ConstAudioTrack = "AudioTrack";
        private const string ConstUniqueId = "UniqueId";
        private const string ConstSkipFolders = "SkipFolders";
        /// <summary>
        /// Name of the empty marker file in the isolated store. Its presence means the migration
        /// has finished.
        /// </summary>
        private const string FileNameToIndicateSettingsUpdateDone = "SettingsUpdateDone";
    }
}
