/*
 * Stores StorageServiceBaseClass objects under string keys in one IsolatedStorageSettings instance
 * that every StorageService shares. Set, Remove and Clear each save at once, and Get returns null
 * for an unknown key.
 */
using System;

namespace Cyvaza.Core.Storage
{
    public class StorageService : IStorageService
    {
        /// <summary>
        /// Because this is static, each new StorageService(bool) replaces the settings that all
        /// existing instances see.
        /// </summary>
        private static IsolatedStorageSettings _appSettings;

        public StorageService(bool startFresh)
        {
            _appSettings = new IsolatedStorageSettings(startFresh, AppDomain.CurrentDomain.GetAssemblies());
        }

        /// <summary>
        /// Reuses the shared settings if another instance has already created them.
        /// </summary>
        public StorageService()
        {
            if (_appSettings == null)
            {
                _appSettings = new IsolatedStorageSettings(AppDomain.CurrentDomain.GetAssemblies());
            }
        }

        internal void Reread()
        {
            _appSettings.ReadFromIsolatedStorage();
        }

        public  T Get<T>(String key) where T : StorageServiceBaseClass
        {
            // The cast throws InvalidCastException when the stored object is not a T.
            return contains(key) ? (T)_appSettings[key] : null;
        }

        public T Set<T>(String key, T obj) where T : StorageServiceBaseClass
        {
            if (contains(key))
            {
                _appSettings[key] = obj;
            }
            else
            {
                _appSettings.Add(key, obj);
            }
            _appSettings.Save();
            return obj;
        }

        public Boolean Remove(string key)
        {
            try
            {
                if (contains(key))
                {
                    _appSettings.Remove(key);
                }
                // Saves even when the key was absent; any failure while removing or saving returns
                // false instead of throwing.
                _appSettings.Save();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Clear()
        {
            _appSettings.Clear();
            _appSettings.Save();
        }

        private static Boolean contains(String key)
        {
            return _appSettings != null && _appSettings.Contains(key);
        }
    }

    /// <summary>
    /// The root type of stored objects; ProtoBufModelBuilder registers its subclasses as protobuf
    /// subtypes of it.
    /// </summary>
    public class StorageServiceBaseClass
    {
        
    }
}
