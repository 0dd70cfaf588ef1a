using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;

namespace Cyvaza.Licensing
{
	/// <summary>
	/// Stores license state in the registry and loads it from there. Supports
	/// Current User and Local Machine storage locations.
	/// </summary>
	public class RegistryLicenseStorage : LicenseStorage
	{
		/// <summary>
		/// Null means both hives are used; set only when the caller asks for one hive and names it
		/// in the key.
		/// </summary>
		readonly RegistryHive? fixedHive;

		/// <summary>
		/// Key der in der Registrierung gespeichert wird. Kann benutzt werden um
		/// die abgelegten Daten zu suchen.
		/// </summary>

		public string RegistryKey { get; }

		/// <summary>The storage type name.</summary>
		protected override string StorageTypeName
		{
			get { return nameof (RegistryLicenseStorage); }
		}

		/// <summary>
		/// Creates storage instance using registry key to save license.
		/// </summary>
		/// <param name="registryKey">An existing registry key or fully qualified key name, for example: LocalMachine/Software/YourApp/LicenseData</param>
		/// <param name="isStoredInUserAndMachine">If true the license will be saved in both HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE. If false only in HKEY_CURRENT_USER.</param>
		public RegistryLicenseStorage(string registryKey, bool isStoredInUserAndMachine = true)
		{
			if (registryKey == null) {
				throw new ArgumentNullException (nameof (registryKey));
			}

			// Also rejects the empty string, so later indexing into the key has at least one
			// character.
			if (string.IsNullOrWhiteSpace (registryKey)) {
				throw new ArgumentException (nameof (registryKey)+" argument is whitespace");
			}

			var key = new System.Text.StringBuilder (registryKey);

			// har registry hive been provided, try to parse it.
			if (registryKey.StartsWith (@"CurrentUser\", StringComparison.OrdinalIgnoreCase)) {
				key.Remove (0, @"CurrentUser\".Length);

				// When both hives are wanted, the prefix is only stripped and does not pin a hive.
				if (!isStoredInUserAndMachine) {
					fixedHive = RegistryHive.CurrentUser;
				}
			} else if (registryKey.StartsWith (@"LocalMachine\", StringComparison.OrdinalIgnoreCase)) {
				key.Remove (0, @"LocalMachine\".Length);

				if (!isStoredInUserAndMachine) {
					fixedHive = RegistryHive.LocalMachine;
				}
			}

			// A single-hive request needs a hive prefix, otherwise there is no way to know which
			// hive to use.
			if (!isStoredInUserAndMachine) {
				if (fixedHive == null)
					throw new ArgumentException (nameof (isStoredInUserAndMachine) + " parameter is false bur registry hive was not provided as part of " + nameof (registryKey) + " parameter eg. 'CurrentUser/LicenseData'.");
			}

			// Trims one trailing separator so the appended suffix does not create an empty
			// segment.
			var c = key [key.Length - 1];
			if (c == '/' || c == '\\')
				key.Length = key.Length - 1;

			// One leading separator is dropped; OpenSubKey expects a path relative to the hive.
			c = key [0];
			if (c == '/' || c == '\\')
				key.Remove (0, 1);

			// forward and back slashes are OK here
			key.Append ("/LicenseData");

			// For example "CurrentUser\Software\App\" becomes "Software\App/LicenseData".
			RegistryKey = key.ToString ();
		}

		/// <summary>
		/// Gets an enumerable with hives to try. May return closed hive when 
		/// user doesn't have rights to access the requested hive thus the error 
		/// should be handled in the consumer code.
		/// </summary>
		public IEnumerable<RegistryKey> Hives
		{
			get
			{
				// CurrentUser is always yielded before LocalMachine, which sets the lookup
				// priority when loading.
				if (fixedHive == null || fixedHive == RegistryHive.CurrentUser)
					yield return Registry.CurrentUser;

				if (fixedHive == null || fixedHive == RegistryHive.LocalMachine)
					yield return Registry.LocalMachine;
			}
		}

		/// <summary>Retrieves license bytes.</summary>
		protected override byte[] LoadBytes()
		{
			// The first hive holding a value wins, so a user copy hides a machine copy.
			foreach (var key in Hives)
			{
				using (RegistryKey reg = GetKey(key))
				{
					if (reg == null)
						continue;

					// The value name is the class name; storing and clearing must use the same
					// name.
					var data = (byte[])reg.GetValue(nameof(RegistryLicenseStorage));
					if (data != null)
						return data;
				}
			}

			return null;
		}

		/// <summary>
		/// Stores the license bytes.
		/// </summary>
		protected override void StoreBytes(byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			// Access errors in a hive are swallowed and the loop goes on, so a write may land in
			// only some hives.
			foreach (var theKey in Hives)
				DoWithSecureKey(theKey, (key) =>
				{
					// Opening first avoids recreating an existing key; CreateSubKey runs only when
					// it does not exist.
					using (var reg = GetKeyForEdit(key) ?? key.CreateSubKey(RegistryKey))
					{
						if (reg == null)
							return false;

						reg.SetValue(nameof(RegistryLicenseStorage), data);
						return true;
					}
				});
		}

        /// <summary>Clears the license bytes.</summary>
        protected override bool ClearBytes()
        {
            // All stops at the first false, so hives after a failed one are not tried; a missing
            // key counts as failure.
            return Hives.Select(DidDeleteAtHive)
               .All(x => x);
        }

		/// <summary>
		/// Turns access-denied errors into returnOnError; any other exception becomes a
		/// LicenseStorageException.
		/// </summary>
		bool DoWithSecureKey (RegistryKey keyToTry, Func<RegistryKey, bool> thingToDo, bool returnOnError = true)
		{
			try
			{
				// let the consumer try to do the required thing
				return thingToDo (keyToTry);
			}
			catch (UnauthorizedAccessException)
			{
				// thrown only when key is turned into wrong AccessRight, for example read-write request is made for
				// a key that has only read right. Usuall meaning that current user has no administrative rights, but key may be not read-only.
				return returnOnError;
			}
			catch (System.Security.SecurityException)
			{
				// thrown when key is opened with admin rights when current user has no such rights.
				// Usuall meaning that current user has no administrative rights, but key may be not read-only.
				return returnOnError;
			}
			catch (Exception ex)
			{
				throw new LicenseStorageException (string.Format ("Error reading license data from registry (Hive: {0}, Key: {1}).", keyToTry, RegistryKey), ex);
			}
		}

		RegistryKey GetKey (RegistryKey theKey)
		{
			// Opens read-only, which normally succeeds without administrative rights.
			return theKey.OpenSubKey (RegistryKey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey);
		}

		RegistryKey GetKeyForEdit (RegistryKey theKey)
		{
			// Asks for exactly the rights needed to change the value, not full control.
			return theKey.OpenSubKey (RegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions);
		}

        private bool DidDeleteAtHive(RegistryKey theKey)
        {
            return DoWithSecureKey(theKey, DidDelete);
        }

        private bool DidDelete(RegistryKey key)
        {
            using (var editableKey = GetKeyForEdit(key))
            {
                if (editableKey == null)
                    return false;

                try
                {
                    // The false argument means a missing value does not throw.
                    editableKey.DeleteValue(nameof(RegistryLicenseStorage), false);
                }
                catch (UnauthorizedAccessException)
                {
                    // thrown only when key is turned into wrong AccessRight, for example read-write request is made for
                    // a key that has only read right. Usuall meaning that current user has no administrative rights, but key may be not read-only.
                }

                return true;
            }
        }
    }
}
