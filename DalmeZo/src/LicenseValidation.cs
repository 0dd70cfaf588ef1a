/*
 * Validates the serial key entered during install against a licensing service and records license
 * usage. Validate catches every exception, so the action reports Success even when validation
 * throws. doValidate maps ProductName to a registered product and builds a license from that
 * product's key and server settings. It saves the license to the registry only when it validates,
 * then tries to record usage whether or not it passed. Secrets are logged masked.
 */
using System;
using Cyvaza.Licensing;
using Microsoft.Deployment.WindowsInstaller;

namespace DalmeZo
{
   /// <summary>
   /// Methods for the custom actions required for license validation.
   /// </summary>
   public static class LicenseValidation
   {
      /// <summary>
      /// This is the custom action that validates the supplied license information.
      /// </summary>
      /// <param name="session">Installation session.</param>
      [CustomAction]
      public static ActionResult Validate(Session session)
      {
         var context = new SessionActionExecContext(session);
         context.Log("Entering Validate...");
         try
         {
           // An unknown ProductName returns NotExecuted from here. Any exception, e.g. from an
           // unparseable ProductVersion, is logged and falls through to Success.
           return doValidate(context);
         }
         catch (Exception ex)
         {
            context.Log("Unknown error validating license: {0}", ex.ToString());
         }
         return ActionResult.Success;
      }

      private static ActionResult doValidate(IActionExecContext context)
      {
         var serialKey = context["SERIALKEY"];
         var productName = context["ProductName"];
         // The Version constructor throws on empty or malformed strings, and Validate catches
         // that.
         var productVersion = new Version(context["ProductVersion"]);
         var productOpt = ProductRegistry.GetProductFromName(productName);
         if (!productOpt.HasValue)
         {
            context.Log("Product name '{0}' is not associated with a known product in Cyvaza.Licensing.ProductRegistry",
               productName);
            return ActionResult.NotExecuted;
         }

         var product = productOpt.Value;

         // Only the Normal profile is used, for both the key and the server settings file.
         const LicenseProfiles profile = LicenseProfiles.Normal;
         var key = ProductRegistry.GetKeyForProduct(product, profile, productVersion);

         var serverSettingsFile = ProductRegistry.GetServerSettingsFileForProduct(product, profile, productVersion);
         var licenseUrl = context["LICENSEURL"];
         var customerNumber = context["CUSTOMERNUM"];

         context.Log("Serial Key: {0}", maskSecret(serialKey));
         context.Log("Validation Key: {0}", maskSecret(key.ToString()));

         var license = new License(key);
         try
         {
            license.LicenseService.Url = new Uri(licenseUrl);
            license.LicenseService.SettingsFilePath = serverSettingsFile;
            license.CustomerNumber = customerNumber;
            license.SetLicenseTextOrSerial(serialKey);
            // An invalid serial key is only logged; nothing is saved and the install goes on.
            if (!license.IsValid())
            {
               context.Log("Unable to validate serial Key: {0}", maskSecret(serialKey));
            }
            else
            {
               license.SaveToRegistry(product);
            }
         }
         catch (Exception ex)
         {
            context.Log("Error validating serial Key: {0}, {1}", maskSecret(serialKey), ex.ToString());
         }

         // Runs even when validation failed or threw, because the license object exists from
         // before the first try.
         try
         {
            // Retry several times in case of network issue.
            var recorded = false;
            // Up to three attempts, stopping at the first that returns true. An exception on any
            // attempt ends the retries and goes to the catch below.
            for (var i = 0; i < 3; ++i)
            {
               if (license.RecordUsage())
               {
                  recorded = true;
                  break;
               }
            }
            if (!recorded)
            {
               context.Log("License usage recording failed.");
            }
         }
         catch (Exception cex)
         {
            context.Log("License usage recording failed: {0}", cex);
         }

         return ActionResult.Success;
      }

      /// <summary>
      /// Keeps only the last four characters: "ABCD-1234-WXYZ" gives "****WXYZ". A null, empty or
      /// four-character-or-shorter value gives just "****", so a short secret is never partly
      /// shown.
      /// </summary>
      private static string maskSecret(string value)
      {
         if (string.IsNullOrEmpty(value) || value.Length <= 4)
         {
            return "****";
         }
         return "****" + value.Substring(value.Length - 4);
      }
   }
}
