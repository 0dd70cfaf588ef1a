using System;

namespace Cyvaza.Core.Storage
{
    /// <summary>
    /// Key-value store for objects derived from StorageServiceBaseClass. Get and Set are generic,
    /// so the caller names the stored type.
    /// </summary>
    public interface IStorageService
    {
        /// <summary>
        /// Gets the Storage object associated with the key.
        /// </summary>
        T Get<T>(string key) where T : StorageServiceBaseClass;

        /// <summary>
        /// Stores the serializable object in the key.
        /// </summary>
        T Set<T>(string key, T obj) where T : StorageServiceBaseClass;

        /// <summary>
        /// Removes all the key-value pairs from this instance.
        /// </summary>
        void Clear();

        /// <summary>
        /// Removes the value with the specified key from this instance.
        /// </summary>
        bool Remove(String key);
    }
}
