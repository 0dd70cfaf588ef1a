using System;
using System.IO;
using Cyvaza.Licensing;

namespace LicensingExample
{
    /// <summary>
    /// Builds a License for a product from a serial given on the command line, validates it,
    /// stores it in a file and loads it back.
    /// Usage: LicensingExample.exe SERIAL [PRODUCT [VERSION [FILE]]]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: LicensingExample.exe SERIAL [PRODUCT [VERSION [FILE]]]");
                return 2;
            }

            var serial = args[0];
            var productName = args.Length > 1 ? args[1] : "GenesisDietetics";
            // A project name or alias ("GenesisFoodProcessor"), or the enum name ("FoodProcessor").
            var product = ProductRegistry.GetProductFromName(productName)
                ?? (LicensedProducts)Enum.Parse(typeof(LicensedProducts), productName, true);
            var version = args.Length > 2 ? Version.Parse(args[2]) : ProductRegistry.GetHighestMajorVersionForProduct(product);
            var path = args.Length > 3 ? args[3] : Path.Combine(Path.GetTempPath(), "licensing-example.lic");

            var key = ProductRegistry.GetKeyForProduct(product, LicenseProfiles.Normal, version);
            Console.WriteLine($"Product {product} {version}, key {key}");
            Console.WriteLine($"Serial format accepted: {License.IsSerial(serial)}");

            License built;
            try
            {
                built = new License(serial, key);
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine($"Not a serial or licence text: {ex.Message}");
                return 1;
            }

            using (var license = built)
            {
                Console.WriteLine($"Licence: product {license.ForProduct}, profile {license.Profile}, type {license.LicenseType}, serial {license.Serial ?? "(none)"}");
                try
                {
                    Console.WriteLine($"Valid: {license.IsValid()}");
                }
                catch (SerialValidationFailedException ex)
                {
                    Console.WriteLine($"Serial refused: {ex.Message} ({ex.InnerException?.Message})");
                }
                catch (InvalidOperationException ex)
                {
                    Console.WriteLine($"Serial not usable: {ex.Message}");
                }
                Console.WriteLine($"Status: {license.InvalidStatus} ({EnumRegistry.ToDescription(license.InvalidStatus)})");

                Console.WriteLine($"Saved to {path}: {license.SaveToFile(path)}");
            }

            var loaded = new FileLicenseStorage(path).Load();
            Console.WriteLine(loaded == null
                ? "Loaded back: nothing stored"
                : $"Loaded back: product {loaded.ForProduct}, serial {loaded.Serial ?? "(none)"}, status {loaded.InvalidStatus}");
            return 0;
        }
    }
}
