/*
 * Keeps a string-keyed dictionary of StorageServiceBaseClass objects, loaded from and saved to one
 * file in the user's isolated store for the assembly and serialized with protobuf-net. Both
 * constructors call ProtoBufModelBuilder.GenerateModel on the given assemblies before any read.
 * They then load the stored file when it exists; the public constructor can instead delete the
 * file and start empty. Every dictionary operation, generic or non-generic, works only on the
 * in-memory _settings, so changes reach storage only when Save rewrites the whole file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using ProtoBuf;

namespace Cyvaza.Core.Storage
{
    public sealed class IsolatedStorageSettings : IDictionary<string,StorageServiceBaseClass>, IDictionary
    {
        /// <summary>
        /// Name of the single file that holds all the settings in the store.
        /// </summary>
        private const string LocalSettings = "__LocalSettings";
        private readonly IsolatedStorageFile _container;

        /// <summary>
        /// Starts empty and stays empty when no file exists or the file cannot be read.
        /// ReadFromIsolatedStorage replaces it wholesale on success.
        /// </summary>
        private Dictionary<string, StorageServiceBaseClass> _settings = new Dictionary<string, StorageServiceBaseClass>();

        /// <summary>
        /// Behaves like the public constructor with startFresh false: it loads the stored file if
        /// present and otherwise starts empty.
        /// </summary>
        internal IsolatedStorageSettings(Assembly[] assemblies)
        {
            ProtoBufModelBuilder.GenerateModel(assemblies);
            _container = IsolatedStorageFile.GetUserStoreForAssembly();
            if (!_container.FileExists(LocalSettings)) return;
            ReadFromIsolatedStorage();
        }

        public IsolatedStorageSettings(bool startFresh,Assembly[] assemblies)
        {
            _container = IsolatedStorageFile.GetUserStoreForAssembly();

            // With startFresh any stored file is deleted, so this instance starts empty and the old
            // settings are gone even if Save is never called; otherwise the stored file is loaded.
            if (startFresh && _container.FileExists(LocalSettings))
                _container.DeleteFile(LocalSettings);

            ProtoBufModelBuilder.GenerateModel(assemblies);
            if (!startFresh && _container.FileExists(LocalSettings)) ReadFromIsolatedStorage();
        }

        /// <summary>
        /// A file that fails to deserialize is deleted, and the previous dictionary is kept, which
        /// is empty when called from a constructor. A null result is swapped for an empty
        /// dictionary, so the members below never see a null _settings.
        /// </summary>
        internal void ReadFromIsolatedStorage()
        {
            try
            {
                using (var file = _container.OpenFile(LocalSettings, FileMode.Open))
                {
                    _settings = Serializer.Deserialize<Dictionary<string, StorageServiceBaseClass>>(file);
                }
            }
            catch (Exception)
            {
                _container.DeleteFile(LocalSettings);
            }
            if (_settings == null)
                _settings = new Dictionary<string, StorageServiceBaseClass>();
        }

        /// <summary>
        /// FileMode.Create replaces any existing file with the current dictionary rather than
        /// merging with it.
        /// </summary>
        internal void Save()
        {
            using (var file = new IsolatedStorageFileStream(LocalSettings, FileMode.Create, _container))
            {
                Serializer.Serialize(file, _settings);
            }
        }

        #region Methods

        /// <summary>
        /// A stored value of another type makes the cast throw InvalidCastException. A key holding
        /// null returns true with value set to null.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value) where T:StorageServiceBaseClass
        {
            StorageServiceBaseClass storedValue;
            if (!_settings.TryGetValue(key, out storedValue))
            {
                value = null;
                return false;
            }
            value = (T)storedValue;
            return true;
        }

        #endregion

        /// <summary>
        /// Returns the count of the settings collection.
        /// </summary>
        public int Count { get { return _settings.Count;} }
        /// <summary>
        /// Returns a read-only collection of the keys in the settings collection.
        /// </summary>
        public ICollection Keys { get { return _settings.Keys; } }
        /// <summary>
        /// Returns a read-only collection of the values in the settings collection.
        /// </summary>
        public ICollection Values { get { return _settings.Values; } }

        /// <summary>
        /// Gets the object based on the indexed string key in the settings collection.
        /// </summary>
        public StorageServiceBaseClass this[string key] { get { return _settings[key]; } set {_settings[key] = value; } }

        /// <summary>
        /// Throws ArgumentException for a key already present, unlike the indexer setter, which
        /// replaces the entry.
        /// </summary>
        public void Add(string key, StorageServiceBaseClass value)
        {
            _settings.Add(key, value);
        }        
        
        public void Clear()
        {
            _settings.Clear();
        }


        public bool Contains(string key)
        {
            if (key == null) throw new ArgumentNullException("key");
            return _settings.ContainsKey(key);
        }

        /// <summary>
        /// Returns false when the key is absent rather than throwing.
        /// </summary>
        public bool Remove(string key)
        {
            return _settings.Remove(key);
        }

        int ICollection<KeyValuePair<string, StorageServiceBaseClass>>.Count
        {
            get { return _settings.Count ;}
        }

        bool ICollection<KeyValuePair<string, StorageServiceBaseClass>>.IsReadOnly
        {
            get { return false; }
        }

        void ICollection<KeyValuePair<string, StorageServiceBaseClass>>.Add(KeyValuePair<string, StorageServiceBaseClass> item)
        {
            _settings.Add(item.Key,item.Value);
        }

        void ICollection<KeyValuePair<string, StorageServiceBaseClass>>.Clear()
        {
            _settings.Clear();
        }

        /// <summary>
        /// Matches on the key alone and never compares the pair's value, so any pair whose key is
        /// stored counts as contained.
        /// </summary>
        bool ICollection<KeyValuePair<string, StorageServiceBaseClass>>.Contains(KeyValuePair<string, StorageServiceBaseClass> item)
        {

            return _settings.ContainsKey(item.Key);
        }

        void ICollection<KeyValuePair<string, StorageServiceBaseClass>>.CopyTo(KeyValuePair<string, StorageServiceBaseClass>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string,StorageServiceBaseClass>>)_settings).CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes the entry for the pair's key even if the stored value differs from item.Value.
        /// </summary>
        bool ICollection<KeyValuePair<string, StorageServiceBaseClass>>.Remove(KeyValuePair<string, StorageServiceBaseClass> item)
        {
            return  _settings.Remove(item.Key);
        }
        
        ICollection<string> IDictionary<string, StorageServiceBaseClass>.Keys
        {
            get { return _settings.Keys; }
        }

        ICollection<StorageServiceBaseClass> IDictionary<string, StorageServiceBaseClass>.Values
        {
            get { return _settings.Values; }
        }

        bool IDictionary<string, StorageServiceBaseClass>.ContainsKey(string key)
        {
            return _settings.ContainsKey(key);
        }

        bool IDictionary<string, StorageServiceBaseClass>.TryGetValue(string key, out  StorageServiceBaseClass value)
        {
            return _settings.TryGetValue(key, out value);
        }

        /// <summary>
        /// Non-null keys of any type are turned into strings, so the integer key 5 and the string
        /// "5" address the same entry.
        /// </summary>
        private static string guardKey(object key)
        {
            if (key == null) throw new ArgumentNullException("key");
            return key.ToString();
        }

        void IDictionary.Add(object key, object value)
        {
            // A value that is not a StorageServiceBaseClass throws InvalidCastException from the
            // cast.
            _settings.Add(guardKey(key), (StorageServiceBaseClass)value);
        }

        void IDictionary.Clear()
        {
            _settings.Clear();
        }

        bool IDictionary.Contains(object key)
        {
            return _settings.ContainsKey(guardKey(key));
        }

        object IDictionary.this[object key]
        {
            get
            {
                // A missing key throws KeyNotFoundException.
                return _settings[guardKey(key)];
            }
            set
            {
                // Unlike IDictionary.Add, a value of the wrong type is stored as null through the
                // as cast instead of throwing.
                _settings[guardKey(key)] = value as StorageServiceBaseClass;
            }
        }

        bool IDictionary.IsFixedSize
        {
            get { return false; }
        }

        bool IDictionary.IsReadOnly
        {
            get { return false; }
        }

        void IDictionary.Remove(object key)
        {
            _settings.Remove(guardKey(key));
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)_settings).CopyTo(array, index);
        }

        bool ICollection.IsSynchronized
        {
            get { return ((ICollection)_settings).IsSynchronized; }
        }

        object ICollection.SyncRoot
        {
            get { return ((ICollection)_settings).SyncRoot; }
        }

        IEnumerator<KeyValuePair<string, StorageServiceBaseClass>> IEnumerable<KeyValuePair<string, StorageServiceBaseClass>>.GetEnumerator()
        {
            return _settings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _settings.GetEnumerator();
        }

        /// <summary>
        /// Dictionary's enumerator also implements IDictionaryEnumerator, so all three enumeration
        /// paths walk the same live _settings.
        /// </summary>
        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return _settings.GetEnumerator();
        }
    }
}
