using System;

namespace Cyvaza.Licensing
{
   /// <summary>
   /// Represents an object to manager access to various license services.
   /// </summary>
   public sealed class LicenseService : ILicenseService
   {
      readonly License license;

      /// <summary>
      /// Creates a new instance of the service class with the specified license.
      /// </summary>
      /// <param name="forLicense">The license to associate with this service.</param>
      /// <exception cref="ArgumentNullException">
      /// An exception of this type will be thrown if a <see langword="null"/> reference
      /// is specified as the license.
      /// </exception>
      public LicenseService(License forLicense)
      {
         // Validate arguments
         if (forLicense == null)
            throw new ArgumentNullException( nameof( license ) );

         // Initialize the license object
         license = forLicense;
      }

      /// <summary>
      /// Determines whether the license service is currently available.
      /// </summary>
      /// <returns>
      /// Returns <see langword="true" /> if the service is available or <see langword="false"/> otherwise.
      /// </returns>
      public bool IsAvailable
      {
         // The service counts as available only while the crypto license reports no error; any
         // non-null error makes this false.
         get { return (license.CryptoLicense.GetLastError() == null); }
      }

      /// <summary>
      /// Returns the URL to use for posting validation requests.
      /// </summary>
      public Uri Url
      {
         // An empty, whitespace-only or malformed address yields null rather than an exception, so
         // callers only need a null test.
         get {
            var text = license.CryptoLicense.ServiceUrl;
            if (string.IsNullOrWhiteSpace( text ))
               return null;

            Uri result;

            try {
               // The one-argument Uri constructor requires an absolute address; a relative text
               // such as "api/validate" throws and is turned into null below.
               result = new Uri( text );
            } catch (UriFormatException) {
               return null;
            }

            return result;
         }
         set
         {
            // Convert.ToString gives an empty string for a null Uri, which the getter then reads
            // back as null.
            license.CryptoLicense.ServiceUrl = Convert.ToString( value );
         }
      }
      
      /// <summary>
      /// Specifies the name of the default settings file.
      /// </summary>
      public string SettingsFilePath
      {
         get { return license.CryptoLicense.SettingsFilePath; }
         set { license.CryptoLicense.SettingsFilePath = value; }
      }

      /// <summary>
      /// Gets a value indicating whether this instance has enough configured information
      /// that it can be considered appropriate to be run.
      /// </summary>
      /// <value>
      /// <see langword="true"/> if this instance has basic configured information; otherwise, <see langword="false"/>.
      /// </value>
      public bool IsValid
      {
         get
         {
            // Both a parseable service address and a non-blank settings path are required; either
            // one missing makes the instance invalid.
            return (Url != null) && (string.IsNullOrWhiteSpace( SettingsFilePath ) == false);
         }
      }


      /// <summary>
      /// Returns a <see cref="string" /> that represents the current object.
      /// </summary>
      /// <returns>
      /// A <see cref="string" /> that represents this instance.
      /// </returns>
      public override string ToString()
      {
         // Doubled braces are literal braces, so the output is wrapped in single braces; a null
         // Url prints as nothing.
         var result = string.Format( "{{Url:{0} SettingsFilePath:{1}}}", Url, SettingsFilePath );
         return result;
      }

      internal License LicenseInstance
      {
         get { return license; }
      }
   }
}
