using System;
using System.IO;
using NLog;
using System.Text;
using AntiDebugging;

namespace Cyvaza.Licensing
{
   /// <summary>
   /// Represents the base type for licensing settings storage that provides
   /// the foundation for storage medium independence.
   /// </summary>
   public abstract class LicenseStorage
   {
      /// <summary>
      /// The backing field for the <see cref="LicenseFactory"/> property.
      /// </summary>
      private readonly ILicenseFactory licenseFactory;

      /// <summary>
      /// Gets the storage type name.
      /// </summary>
      /// <value>
      /// The storage type name.
      /// </value>
      protected abstract string StorageTypeName { get; }

      /// <summary>
      /// When implemented by a derived type, this method
      /// loads the license bytes from the storage medium.
      /// </summary>
      /// <returns>The license bytes or <see langword="null"/>.</returns>
      protected abstract byte[] LoadBytes();

      /// <summary>
      /// When implemented by a derived type, this method
      /// stores the license bytes to the storage medium.
      /// </summary>
      /// <param name="data">The license bytes to store.</param>
      /// <remarks>
      /// If the provided byte array is <see langword="null"/> the method should
      /// remove the stored license bytes from the storage medium because the
      /// provided license is invalid.
      /// </remarks>
      protected abstract void StoreBytes(byte[] data);

      /// <summary>
      /// When implemented by a derived type, this method
      /// deletes the license bytes from the storage medium.
      /// </summary>
      /// <returns>
      /// If the license bytes are removed this method returns
      /// <see langword="true"/> or <see langword="false"/> otherwise.
      /// </returns>
      protected abstract bool ClearBytes();

      /// <summary>
      /// Initializes the storage system to use the default license factory implementation.
      /// </summary>
      protected LicenseStorage()
         : this( null )
      {
      }

      /// <summary>
      /// Creates an instance of <see cref="LicenseStorage"/> with the specified serializer implementation.
      /// </summary>
      /// <param name="licenseFactory">
      /// <para>The class that will be responsible for creating a <see cref="ILicense"/> object from a block of data.</para>
      /// <para>
      /// If an implementation is not specified through the parameter the internal
      /// default implementation of the <see cref="ILicenseFactory"/> interface is used.
      /// </para>
      /// </param>
      protected LicenseStorage(ILicenseFactory licenseFactory = null)
      {
         // A null argument, including the one passed by the parameterless constructor, falls back
         // to DefaultLicenseFactory, so LicenseFactory is never null.
         this.licenseFactory = licenseFactory ?? new DefaultLicenseFactory();
      }

      /// <summary>
      /// Gets the license file factory.
      /// </summary>
      /// <value>
      /// The license factory.
      /// </value>
      protected ILicenseFactory LicenseFactory
      {
         get { return licenseFactory; }
      }

      private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Gets the logger for debug logging to the NLog subsystem.
      /// </summary>
      /// <value>The logger.</value>
      protected NLog.Logger Log
      {
         get { return logger; }
      }

      /// <summary>
      /// Loads the saved license from the storage system.
      /// </summary>
      /// <returns>An instance of an object that implements <see cref="ILicense"/>.</returns>
      public ILicense Load()
      {
         // A missing stored license (null bytes) is not an error and yields null. Any exception
         // from LoadBytes or deserialization, including truncated data, is wrapped in
         // LicenseStorageException.
         try
         {
            byte[] byteData = LoadBytes();
            if (byteData != null)
               return DeserializeLicense( byteData );
         }
         catch (Exception ex)
         {
            throw new LicenseStorageException(
               string.Format(
                  "An error occurred while attempting to load the serialized license file from {0}. See inner exception for more information", StorageTypeName
               ), ex );
         }

         return null;
      }

      /// <summary>
      /// Saves the provided license to the storage system.
      /// </summary>
      /// <param name="license">The license to save.</param>
      /// <returns>If the data was successfully saved to storage, <see langword="true"/> is result, otherwise <see langword="false"/> is returned.</returns>
      /// <exception cref="System.ArgumentNullException"><paramref name="license"/> is <see langword="null"/>.</exception>
      public bool Save(ILicense license)
      {
         if (license == null)
            throw new ArgumentNullException( "license" );

         // A license needs the license text and the validation key.
         if ((license.LicenseText == null) || (license.ValidationKey == null))
            return false;

         // Pull out the license text and serialize the license to bytes
         byte[] data = SerializeLicense( license );
         // The base SerializeLicense always returns an array, so this call never takes the
         // null-means-remove path of StoreBytes.
         StoreBytes( data );

         // True only means StoreBytes returned. Unlike Load, exceptions from serialization or
         // storage reach the caller unwrapped.
         return true;
      }

      /// <summary>
      /// Removes the stored license from the storage system.
      /// </summary>
      /// <returns>Returns <see langword="true"/> if removed successfully, <see langword="false"/> otherwise.</returns>
      public bool Remove()
      {
         return ClearBytes();
      }

      /// <summary>
      /// Deserializes a sequence of bytes into a license instance.
      /// </summary>
      /// <param name="data">The sequences of bytes to deserialize to a license instance.</param>
      /// <returns>An instance of <see cref="ILicense"/> based upon the bytes passed (or <see langword="null"/>).</returns>
      /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
      protected virtual ILicense DeserializeLicense(byte[] data)
      {
         using (MemoryStream ms = new MemoryStream( data ))
         using (BinaryReader br = new BinaryReader( ms ))
         {
            // Each section is an Int32 length followed by that many UTF-8 bytes: key, text, then
            // an optional serial, matching SerializeLicense. BinaryWriter stores the Int32
            // little-endian, so key "abc" is 03 00 00 00 61 62 63. A ReadInt32 past the end throws
            // EndOfStreamException, which Load wraps.
            var keyLength = br.ReadInt32();
            // ReadBytes returns fewer bytes than requested if the stream ends early, and throws
            // for a negative length.
            var key = br.ReadBytes( keyLength );
            Encoding enc = Encoding.UTF8;
            string keyValue = enc.GetString( key );

            var textLength = br.ReadInt32();
            var text = br.ReadBytes( textLength );
            // Empty license text means no usable license, so null is returned before the factory
            // is called.
            if (text.Length == 0)
               return null;

            string textValue = enc.GetString( text );

            string serialNumber = null;
            // Data that ends after the text has no serial section. SerializeLicense always writes
            // a serial length, even 0, so its own output always enters this branch.
            if (ms.Position < ms.Length)
            {
               var serialLength = br.ReadInt32();
               var serial = br.ReadBytes( serialLength );
               serialNumber = enc.GetString( serial );
            }

            var license = LicenseFactory.CreateLicenseFromValidationKey(new ValidationKey( keyValue ));
            // A zero-length serial, which is how a null Serial is written, takes this path. A
            // round trip of a license without a serial therefore ends here.
            if (string.IsNullOrWhiteSpace( serialNumber ))
            {
               license.SetLicenseTextOrSerial( textValue );
               return license;
            }

            // Already know that serial number is not null
            ((ILicenseImpl)license).LoadFromTextAndSerial( textValue, serialNumber );
            return license;
         }
      }

      /// <summary>
      /// Serializes the specified license into a sequence of bytes.
      /// </summary>
      /// <param name="license">The license to be serialized to bytes.</param>
      /// <returns>A byte sequences representing the specified license.</returns>
      /// <exception cref="ArgumentNullException">
      /// <paramref name="license" /> is <see langword="null" />.
      /// </exception>
      /// <exception cref="ArgumentException">
      /// If <paramref name="license"/> cannot be serialized.
      /// </exception>
      protected virtual byte[] SerializeLicense(ILicense license)
      {
         using (MemoryStream ms = new MemoryStream())
         using (BinaryWriter wr = new BinaryWriter( ms ))
         {
            // Save checks that text and key are non-null, but a direct caller passing a null
            // LicenseText makes GetBytes throw ArgumentNullException.
            var key = license.ValidationKey;
            string text = license.LicenseText;
            string serial = license.Serial;

            var encoding = Encoding.UTF8;

            var keyBytes = encoding.GetBytes(key.KeyValue);
            var textBytes = encoding.GetBytes(text);
            // A null serial is written as a zero-length section, so there are always three
            // sections. For example, key "abc", text "t" and no serial give 4+3+4+1+4+0 = 16
            // bytes.
            var serialBytes = encoding.GetBytes(serial == null ? string.Empty : serial);

            int keyLength = keyBytes.Length;
            int textLength = textBytes.Length;
            int serialLength = serialBytes.Length;

            wr.Write( keyLength );
            wr.Write( keyBytes );
            wr.Write( textLength );
            wr.Write( textBytes );
            wr.Write( serialLength );
            wr.Write( serialBytes );

            return ms.ToArray();
         } // End of using ms and wr
      }
   } // End of class LicenseStorage
} // End of namespace Cyvaza.Licensing
