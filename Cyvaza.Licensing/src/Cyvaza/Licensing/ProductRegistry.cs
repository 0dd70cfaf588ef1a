/*
 * Holds a fixed in-memory table of licensable products and answers lookups against it in both
 * directions. The static constructor fills one master dictionary keyed by product, profile and
 * inclusive major-version range. It then derives the other lookups from it: ranges per product,
 * per-key version bounds, product and profile, and each product's Normal-profile Guid. A separate
 * case-insensitive alias table maps names to products. Methods that take a version first map its
 * major part to the one registered range holding it, then rebuild a key that equals the stored one
 * because key equality ignores the Guid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// A registry of all applications and libraries that need/could require their own licensing.
    /// </summary>
    public static class ProductRegistry
    {
        /// <summary>
        /// Master table that every derived lookup is built from. Each entry pairs a product,
        /// profile and major range with its key and project paths.
        /// </summary>
        [NotNull]
        private static readonly Dictionary<ProductLookupKey, ProductInfo> _productLookup;
        /// <summary>
        /// Alias-to-product map, filled independently of the master table and compared ignoring
        /// case under the invariant culture. A name missing here makes GetProductFromName return
        /// null even when the master table knows the product.
        /// </summary>
        [NotNull]
        private static readonly Dictionary<string, LicensedProducts> _projectNameLookup;
        /// <summary>
        /// Reverse maps from a validation key to its entry's product and profile. Each is built
        /// with ToDictionary, so two entries with equal keys would make the static constructor
        /// throw and leave the whole type unusable.
        /// </summary>
        [NotNull]
        private static readonly IReadOnlyDictionary<ValidationKey, LicensedProducts> _licensedProductLookup;
        [NotNull]
        private static readonly IReadOnlyDictionary<ValidationKey, LicenseProfiles> _licenseProfileLookup;
        /// <summary>Lookup for <see cref="LicensedProducts"/> -> <see cref="Guid"/></summary>
        [NotNull]
        private static readonly IReadOnlyDictionary<LicensedProducts, Guid> _licensedProductUidLookup;
        /// <summary>
        /// Per-key version bounds taken from each entry's MinVersion and MaxVersion, not from the
        /// versions written in the table. They carry minor 0 and minor 65535, so the 9.0 to 11.0
        /// entry gives 9.0 and 11.65535.
        /// </summary>
        [NotNull]
        private static readonly IReadOnlyDictionary<ValidationKey, Version> _fromVersionLookup;
        [NotNull]
        private static readonly IReadOnlyDictionary<ValidationKey, Version> _toVersionLookup;
        /// <summary>
        /// Get all version ranges that a given product is active for.
        /// </summary>
        [NotNull]
        private static readonly Dictionary<LicensedProducts, ISet<Int32Range>> _productVersionRanges;

        /// <summary>
        /// Runs once before the type is first used. The master table must be filled before the
        /// rest, because every derived lookup below reads it.
        /// </summary>
        static ProductRegistry()
        {
            // Each of these keys is used by exactly one entry of the table below, and the
            // key-indexed lookups are keyed on them.
            var keyForGenesisNormal = new ValidationKey("46F11C0B2635fF35196886FA845CFC4BCDAC5924C6BA44A892504BD34DD1D20B");
            var keyForGenesisDemo = new ValidationKey("F8A17673967956F0B3D89A942D45E04D06A0C49098FE86B616AC8B16915191F6");
            var keyForFoodProcessorNormal = new ValidationKey("0862E8A220BF002CD5F008CE825AC87B6F5516A2FB96CC2A2A3306F3DD525CA6");
            var keyForFoodProcessorDemo = new ValidationKey("704FC1EF5469D261ECB4BE6F71AF5F18351AE7C7A66ED440B96428F42153138C");
            var keyForGenesisApi = new ValidationKey("4CD64365FFEBFC4D8ECB56B2751B271AA7A851F3D757AF54E150E70682B0B483");
            var keyForCyvazaPort = new ValidationKey("BFFC1D130517893BD055C8F2BA33971B384465B1C355F96B8D1A278B26B67C14");
            var keyForSecurity = new ValidationKey("4F7BDE62A0F19AE18E3F1A0AAD6D8BF4F5BB2B554F6A4257CA97B79096CED74F");
            var keyForGenesisSupplements = new ValidationKey("1B9FF774BE366845B5A2CBBF6393B4B54D6F0AFD0F968B0520303FB358731CA2");

            // The Normal and Demo entries of a product share one version range and project file,
            // and differ in key, settings file and project name. An entry whose min and max major
            // are equal, such as 1.0 to 1.0, covers just that one major version.
            _productLookup = new Dictionary<ProductLookupKey, ProductInfo>
            {
                // genesis
                {
                    new ProductLookupKey(
                        LicensedProducts.Genesis,
                        LicenseProfiles.Normal,
                        new Version(9, 0),
                        new Version(11, 0),
                        new Guid("1BDB7F40-7A7D-4370-B8FF-88F93E50274F")),
                    new ProductInfo(
                        keyForGenesisNormal,
                        @"GenesisDietetics\GenesisDietetics.ProductKeys.csproj",
                        @"GenesisDietetics\settings\LiveServerSettings.cs",
                        @"LiveKeyV2-Restricted")
                },
                {
                    new ProductLookupKey(
                        LicensedProducts.Genesis,
                        LicenseProfiles.Demo,
                        new Version(9, 0),
                        new Version(11, 0),
                        new Guid("B8DCC0E7-98DC-4FF5-9B16-E00C41C09DF1")),
                    new ProductInfo(
                        keyForGenesisDemo,
                        @"GenesisDietetics\GenesisDietetics.ProductKeys.csproj",
                        @"GenesisDietetics\settings\DemoServerSettings.cs",
                        @"DemoKeyV2-Restricted")
                },
                // food processor
                {
                    new ProductLookupKey(
                        LicensedProducts.FoodProcessor,
                        LicenseProfiles.Normal,
                        new Version(9, 0),
                        new Version(11, 0),
                        new Guid("F4000F7D-E75C-47F5-9839-D5FCC6197114")),
                    new ProductInfo(
                        keyForFoodProcessorNormal,
                        @"GenesisFoodProcessor\GenesisFoodProcessor.ProductKeys.csproj",
                        @"GenesisFoodProcessor\settings\LiveServerSettings.cs",
                        @"LiveKeyV2-Food-Restricted")
                },
                {
                    new ProductLookupKey(
                        LicensedProducts.FoodProcessor,
                        LicenseProfiles.Demo,
                        new Version(9, 0),
                        new Version(11, 0),
                        new Guid("C0C49761-73F4-4E54-BA36-B44F834D917E")),
                    new ProductInfo(
                        keyForFoodProcessorDemo,
                        @"GenesisFoodProcessor\GenesisFoodProcessor.ProductKeys.csproj",
                        @"GenesisFoodProcessor\settings\DemoServerSettings.cs",
                        @"DemoKeyV2-Food-Restricted")
                },
                // genesis api
                {
                    new ProductLookupKey(
                        LicensedProducts.GenesisApi,
                        LicenseProfiles.Normal,
                        new Version(1, 0),
                        new Version(3, 0),
                        new Guid("1B0A2F6A-418F-44F0-A57B-B611850BBBC0")),
                    new ProductInfo(
                        keyForGenesisApi,
                        @"GenesisApi\GenesisApi.ProductKeys.csproj",
                        @"GenesisApi\settings\LiveServerSettings.cs",
                        @"LiveKeyV2-Api-Restricted")
                },
                {
                    new ProductLookupKey(
                        LicensedProducts.GenesisSupplements,
                        LicenseProfiles.Normal,
                        new Version(1, 0),
                        new Version(1, 0),
                        new Guid("9D587898-B0DC-4B9A-BC5C-302058C77A97")),
                    new ProductInfo(
                        keyForGenesisSupplements,
                        @"GenesisWebApi.Supplements\GenesisWebApi.Supplements.ProductKeys.csproj",
                        @"GenesisWebApi.Supplements\settings\LiveServerSettings.cs",
                        @"LiveKeyV2-Data-Supplements-Restricted")
                },
                // cyvaza port
                {
                    new ProductLookupKey(
                        LicensedProducts.CyvazaPort,
                        LicenseProfiles.Normal,
                        new Version(3, 0),
                        new Version(4, 0),
                        new Guid("F50A9F00-85BD-4705-82DF-460926779A63")),
                    new ProductInfo(
                        keyForCyvazaPort,
                        @"cyvaza-port\cyvaza-port.ProductKeys.csproj",
                        @"cyvaza-port\settings\LiveServerSettings.cs",
                        @"LiveKeyV2-CyvazaPort")
                },
                // security manager
                {
                    new ProductLookupKey(
                        LicensedProducts.Security,
                        LicenseProfiles.Normal,
                        new Version(3, 0),
                        new Version(4, 0),
                        new Guid("4DC33A75-090F-42F8-AD8A-6D51CB6A7F75")),
                    new ProductInfo(
                        keyForSecurity,
                        @"GenesisFolderManagement\GenesisFolderManagement.ProductKeys.csproj",
                        @"GenesisFolderManagement\settings\LiveServerSettings.cs",
                        @"LiveKeyV2-Security-Restricted")
                },
            };

            // Groups entries by product and keeps their distinct major ranges. A Normal and a Demo
            // entry over 9 to 11 collapse into the single element (9-11), because the HashSet
            // compares ranges by value. GetLookupKey relies on the ranges of one product not
            // overlapping.
            _productVersionRanges = _productLookup.GroupBy(kvp => kvp.Key.Product)
                                                  .ToDictionary(
                                                      g => g.Key,
                                                      g => (ISet<Int32Range>)new HashSet<Int32Range>(g
                                                          .Select(kvp => kvp.Key.MajorRange)));

            _fromVersionLookup = _productLookup.ToDictionary(kvp => kvp.Value.ValidationKey, kvp => kvp.Key.MinVersion);
            _toVersionLookup = _productLookup.ToDictionary(kvp => kvp.Value.ValidationKey, kvp => kvp.Key.MaxVersion);
            _licensedProductLookup = _productLookup.ToDictionary(kvp => kvp.Value.ValidationKey, kvp => kvp.Key.Product);
            // Demo entries are kept here, so a Demo key maps back to Demo.
            _licenseProfileLookup = _productLookup.ToDictionary(kvp => kvp.Value.ValidationKey, kvp => kvp.Key.Profile);
            // normal keys for each product
            _licensedProductUidLookup = _productLookup.Where(kvp => kvp.Key.Profile == LicenseProfiles.Normal)
                                                      .ToDictionary(kvp => kvp.Key.Product, kvp => kvp.Key.Uid);

            // lookup for getting a Product from a name
            _projectNameLookup = new Dictionary<string, LicensedProducts>(StringComparer.InvariantCultureIgnoreCase)
            {
                // genesis
                {"GenesisDietetics", LicensedProducts.Genesis},
                {"GenesisDietetics.ProductKeys", LicensedProducts.Genesis},
                {"GenesisDietetics.ProductKeys.csproj", LicensedProducts.Genesis},
                // food processor
                {"GenesisFoodProcessor", LicensedProducts.FoodProcessor},
                {"GenesisFoodProcessor.ProductKeys", LicensedProducts.FoodProcessor},
                {"GenesisFoodProcessor.ProductKeys.csproj", LicensedProducts.FoodProcessor},
                // security manager
                {"GenesisFolderManagement.ProductKeys.csproj", LicensedProducts.Security},
                // cyvaza-port
                {@"cyvaza-port.ProductKeys.csproj", LicensedProducts.CyvazaPort},
                // api
                {"GenesisApi", LicensedProducts.GenesisApi},
                {@"GenesisApi.ProductKeys.csproj", LicensedProducts.GenesisApi},
                {"LiveKeyV2-Data-Supplements-Restricted", LicensedProducts.GenesisSupplements},
                {"GenesisWebApi.Supplements", LicensedProducts.GenesisSupplements},
            };
        }



        /// <summary>
        /// Attempt to parse a product name or alias as a <see cref="LicensedProducts"/> value.
        /// </summary>
        /// <param name="productName">The name of the product.</param>
        /// <remarks>
        /// The name is trimmed and compared case-insensitively.
        /// </remarks>
        public static LicensedProducts? GetProductFromName([NotNull] string productName)
        {
            // Null and blank names are rejected instead of returning null, so a null result always
            // means a non-blank name with no alias.
            if (productName == null) { throw new ArgumentNullException(nameof(productName)); }
            if (string.IsNullOrWhiteSpace(productName)) { throw new ArgumentException("Value cannot be empty or whitespace.", nameof(productName)); }

            // Only names listed in the alias table match. A full path or a differently suffixed
            // name returns null, because trimming is the only normalisation.
            if (_projectNameLookup.TryGetValue(productName.Trim(), out var value)) { return value; }
            else { return null; }
        }

        /// <summary>
        /// Get the highest <see cref="Version"/> for the given <see cref="LicensedProducts"/>.
        /// </summary>
        [CanBeNull]
        public static Version GetHighestMajorVersionForProduct(LicensedProducts product)
        {
            // Takes the largest MaxVersion major over all of the product's entries. A product
            // registered for 9 to 11 yields 11, returned as 11.65535.0.0.
            var major = GetMajorVersionRangeFromLicensedProduct(product, info => info.MaxVersion, Enumerable.Max);
            // Null comes back when the product has no entries. The ushort.MaxValue minor places
            // the result at or above every 11.x version.
            return major.HasValue ? new Version(major.Value, ushort.MaxValue, 0, 0) : null;
        }

        /// <summary>
        /// Get the lowest <see cref="Version"/> for the given <see cref="LicensedProducts"/>.
        /// </summary>
        [CanBeNull]
        public static Version GetLowestMajorVersionForProduct(LicensedProducts product)
        {
            // Same aggregation over the MinVersion majors: entries over 9 to 11 give 9, returned
            // as 9.0.0.0.
            var major = GetMajorVersionRangeFromLicensedProduct(product, info => info.MinVersion, Enumerable.Min);
            return major.HasValue ? new Version(major.Value, 0, 0, 0) : null;
        }

        /// <summary>
        /// Gets every product/version/profile combination that the library knows about.
        /// </summary>
        public static IEnumerable<ProductLookupKey> GetAllProducts()
        {
            // Returns a new list, so callers get a snapshot and never hold the dictionary's live
            // key collection.
            return _productLookup.Keys.ToList();
        }

        /// <summary>
        /// Get the <see cref="ValidationKey"/> for a given <see cref="LicensedProducts"/>.
        /// </summary>
        public static ValidationKey GetKeyForProduct(LicensedProducts product, LicenseProfiles profile, [NotNull] Version version)
        {
            if (product == LicensedProducts.None) { throw new ArgumentOutOfRangeException(nameof(product), "Product cannot be None."); }
            if (profile == LicenseProfiles.None) { throw new ArgumentOutOfRangeException(nameof(profile), "Profile cannot be None."); }
            if (version == null) { throw new ArgumentNullException(nameof(version)); }
            // Null comes back when the version's range exists but has no entry for the profile,
            // for example a Demo request for a product registered only as Normal. A version whose
            // major falls in no range throws from GetLookupKey instead.
            return GetProductInfo(product, profile, version)?.ValidationKey;
        }

        /// <summary>
        /// Get the <see cref="LicensedProducts"/> for a given <see cref="ValidationKey"/>.
        /// </summary>
        public static LicensedProducts GetProductFromKey([NotNull] ValidationKey key)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }
            // An unknown key yields None instead of throwing, so callers must test for None.
            return _licensedProductLookup.TryGetValue(key, out var licensedProduct) ? licensedProduct : LicensedProducts.None;
        }

        /// <summary>
        /// Get the <see cref="LicenseProfiles"/> for a given <see cref="ValidationKey"/>.
        /// </summary>
        public static LicenseProfiles GetProfileFromKey([NotNull] ValidationKey key)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }
            // An unknown key yields Normal, the same value a registered Normal key gives. This
            // result alone therefore does not show whether the key is known; check
            // GetProductFromKey for None first.
            return _licenseProfileLookup.TryGetValue(key, out var licenseProfiles) ? licenseProfiles : LicenseProfiles.Normal;
        }

        /// <summary>
        /// Given a <see cref="ValidationKey"/>, what is the lowest version the key covers?
        /// </summary>
        [CanBeNull]
        public static Version GetFromVersionFromKey([NotNull] ValidationKey validationKey)
        {
            if (validationKey == null) { throw new ArgumentNullException(nameof(validationKey)); }
            // Returns the stored MinVersion, for example 3.0 for an entry over 3 to 4. An unknown
            // key gives null.
            return _fromVersionLookup.TryGetValue(validationKey, out var version) ? version : null;
        }

        /// <summary>
        /// Given a <see cref="ValidationKey"/>, what is the highest version the key covers?
        /// </summary>
        [CanBeNull]
        public static Version GetToVersionFromKey([NotNull] ValidationKey validationKey)
        {
            if (validationKey == null) { throw new ArgumentNullException(nameof(validationKey)); }
            // Returns MaxVersion with minor 65535, for example 4.65535 for an entry over 3 to 4.
            // An unknown key gives null.
            return _toVersionLookup.TryGetValue(validationKey, out var version) ? version : null;
        }

        /// <summary>
        /// Get the *formal* <see cref="Guid"/> for a given <see cref="LicensedProducts"/>
        /// </summary>
        [NotNull]
        public static Guid GetUidForLicensedProduct(LicensedProducts licensedProduct)
        {
            // The Guid comes only from the product's Normal entry, so None, or a product with only
            // Demo entries, throws here, and a Demo entry's Guid is never returned. A product with
            // two Normal entries would make the static constructor throw, since this map is built
            // with ToDictionary.
            if (!_licensedProductUidLookup.TryGetValue(licensedProduct, out var uid))
            {
                throw new ArgumentOutOfRangeException(nameof(licensedProduct));
            }

            return uid;
        }

        /// <summary>
        /// Get the <see cref="LicensedProducts"/> for a given project file.
        /// </summary>
        /// <remarks>
        /// The name casing doesn't matter.
        /// </remarks>
        /// <exception cref="ArgumentException">if <paramref name="projectFilePath"/> was <see langword="null"/> or whitespace.</exception>
        /// <exception cref="InvalidOperationException">if <paramref name="projectFilePath"/> is not a valid file path.</exception>
        public static LicensedProducts GetProductFromProjectFile([NotNull] string projectFilePath)
        {
            // A null path is caught by this check too, so it surfaces as ArgumentException rather
            // than ArgumentNullException.
            if (string.IsNullOrWhiteSpace(projectFilePath)) { throw new ArgumentException("Value cannot be null or whitespace.", nameof(projectFilePath)); }

            // GetFileName drops the directory part; a backslash is a Windows separator on any
            // platform. A path ending in a separator gives an empty name, which is rejected below.
            var projectFileOnly = Path.GetFileName(projectFilePath.Replace('\\', '/'));
            if (string.IsNullOrEmpty(projectFileOnly))
            {
                throw new InvalidOperationException($"Could not parse {projectFilePath} as a file.");
            }

            // lower it to make a case-insensitive comparison later
            projectFileOnly = projectFileOnly.ToLowerInvariant();

            // The stored paths use Windows separators. The Normal and Demo entries of a product
            // share one project file, so the first match gives the product.
            var pair = _productLookup.FirstOrDefault(kvp => string.Equals(Path.GetFileName(kvp.Value.ProjectFile.Replace('\\', '/')), projectFileOnly, StringComparison.OrdinalIgnoreCase));
            // On a miss, FirstOrDefault returns the default pair, whose value is null. Comparing
            // against default detects that case, and no real entry can equal it because every
            // stored ProductInfo is non-null.
            if (default(KeyValuePair<ProductLookupKey, ProductInfo>).Equals(pair))
            {
                throw new ArgumentException("Value does not map to a licensed product.", nameof(projectFilePath));
            }

            return pair.Key.Product;
        }

        /// <summary>
        /// Get the <see cref="LicensedProducts"/> based on the project name, which should match the assembly name.
        /// </summary>
        /// <param name="projectName">The name of the project, typically matching the assembly name.</param>
        public static LicensedProducts GetProductFromProjectName([NotNull] string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName)) { throw new ArgumentException("Value cannot be null or whitespace.", nameof(projectName)); }

            // Matches each entry's project name, the fourth ProductInfo argument, ignoring case.
            // SingleOrDefault throws if two entries match, so these names must stay distinct
            // across both profiles, as they are in the table.
            var pair = _productLookup.SingleOrDefault(kvp => string.Equals(kvp.Value.ProjectName, projectName, StringComparison.OrdinalIgnoreCase));
            if (default(KeyValuePair<ProductLookupKey, ProductInfo>).Equals(pair))
            {
                throw new ArgumentException("Value does not map to a licensed product.", nameof(projectName));
            }

            return pair.Key.Product;
        }

        /// <summary>
        /// Get the name of the project for a given <paramref name="product"/>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">if the <paramref name="product"/> is <see cref="LicensedProducts.None"/>.</exception>
        public static string GetProjectNameFromProduct(
            LicensedProducts product,
            LicenseProfiles profile,
            [NotNull] Version version)
        {
            if (product == LicensedProducts.None) throw new ArgumentOutOfRangeException(nameof(product), "Product cannot be None.");
            if (profile == LicenseProfiles.None) throw new ArgumentOutOfRangeException(nameof(profile), "Profile cannot be None.");
            if (version == null) throw new ArgumentNullException(nameof(version));
            // GetLookupKey throws if no range holds the version's major. The indexer then throws
            // KeyNotFoundException when the range exists but not for this profile, so unlike
            // GetProjectFileForProduct this method never returns null.
            var key = GetLookupKey(product, profile, version);
            return _productLookup[key].ProjectName;
        }

        /// <summary>
        /// Get the project file path for a given product.
        /// </summary>
        /// <param name="product">The licensed product to search for.</param>
        /// <param name="profile">Which profile to match.</param>
        /// <param name="version">Typically cast from your <see cref="Version"/> class.</param>
        /// <exception cref="ArgumentNullException">if the <paramref name="version"/> is <see langword="null"/>.</exception>
        public static string GetProjectFileForProduct(LicensedProducts product, LicenseProfiles profile, [NotNull] Version version)
        {
            if (product == LicensedProducts.None) throw new ArgumentOutOfRangeException(nameof(product), "Product cannot be None.");
            if (profile == LicenseProfiles.None) throw new ArgumentOutOfRangeException(nameof(profile), "Profile cannot be None.");
            if (version == null) throw new ArgumentNullException(nameof(version));

            // Null only when the profile is missing within a known range. A version outside every
            // range still throws from GetLookupKey.
            return GetProductInfo(product, profile, version)?.ProjectFile;
        }

        /// <summary>
        /// Gets the path of the server settings file for a given product.
        /// </summary>
        [CanBeNull]
        public static string GetServerSettingsFileForProduct(LicensedProducts product, LicenseProfiles profile, Version version)
        {
            // Invalid arguments return null here instead of throwing, but a version outside every
            // range of the product still throws from GetLookupKey.
            if (product == LicensedProducts.None) return null;
            if (profile == LicenseProfiles.None) return null;
            if (version == null) return null;
            return GetProductInfo(product, profile, version)?.ServerSettings;
        }

        /// <summary>
        /// Get the registry key used in older systems. The WOW64 path is used if <paramref name="registryHive"/> is <see cref="RegistryHive.LocalMachine"/>,
        /// the plain software path for any other hive, and no prefix if no hive is given.
        /// </summary>
        /// <param name="product">The product whose key to get.</param>
        /// <param name="registryHive">You can specify <see cref="RegistryHive.CurrentUser"/>. Default to unspecified, meaning *either*.</param>
        /// <returns>The name of the older legacy registry key for the given context.</returns>
        public static string GetLegacyRegistryKey(
            LicensedProducts? product = null,
            RegistryHive? registryHive = null)
        {
            // The prefix depends only on the hive: LocalMachine gets the WOW64 branch, any other
            // hive the plain software key, and no hive an empty prefix. An empty prefix leaves the
            // result starting with a backslash.
            var ret = new StringBuilder(registryHive.HasValue ? (registryHive == RegistryHive.LocalMachine ? @"SOFTWARE\Wow6432Node" : @"SOFTWARE") : string.Empty);
            ret.Append(@"\CYVAZA Research\");
            if (product.HasValue)
            {
                // Values without a case here, None included, append nothing, so the result ends
                // with the vendor folder's trailing backslash.
                switch (product.Value)
                {
                    case LicensedProducts.Genesis:
                        ret.Append(@"GenesisDM");
                        break;
                    case LicensedProducts.FoodProcessor:
                        ret.Append(@"Genesis Food Processor");
                        break;
                    case LicensedProducts.CyvazaPort:
                        ret.Append(@"Cyvaza Port");
                        break;
                    case LicensedProducts.Security:
                        ret.Append(@"Security Manager");
                        break;
                    case LicensedProducts.GenesisApi:
                        ret.Append(@"Genesis WebAPI");
                        break;
                    case LicensedProducts.GenesisSupplements:
                        ret.Append(@"Genesis Supplements API");
                        break;
                }
            }

            return ret.ToString();
        }

        /// <summary>
        /// Returns the generic registry storage object, which also connects to the legacy registry location.
        /// </summary>
        public static RegistryLicenseStorage GetDefaultRegistryStorage(LicensedProducts product, RegistryHive? registryHive = null)
        {
            // The second argument is true only when no hive was given; a given hive leads the key
            // ("CurrentUser\..."), which pins the storage to it.
            var key = ProductRegistry.GetLegacyRegistryKey(product, registryHive);
            // With no hive, the key passes through unchanged and still begins with the backslash
            // that GetLegacyRegistryKey leaves for an empty prefix. A given hive is formatted by
            // its enum name.
            return new RegistryLicenseStorage(
                registryHive == null ? key : registryHive + @"\" + key,
                registryHive == null);
        }

        /// <summary>
        /// Shared lookup behind the key, project-file and settings-file methods. It checks its own
        /// arguments, so None and null are rejected even when a caller skipped the checks.
        /// </summary>
        private static ProductInfo GetProductInfo(LicensedProducts product, LicenseProfiles profile, [NotNull] Version version)
        {
            if (version == null) { throw new ArgumentNullException(nameof(version)); }
            if (product == LicensedProducts.None) { throw new ArgumentOutOfRangeException(nameof(product), product, "Invalid value."); }
            if (profile == LicenseProfiles.None) { throw new ArgumentOutOfRangeException(nameof(profile), profile, "Invalid profile value."); }

            var key = GetLookupKey(product, profile, version);
            // TryGetValue misses, giving null, when the range exists but this profile has no entry
            // for it.
            return _productLookup.TryGetValue(key, out var ret) ? ret : null;
        }

        /// <summary>
        /// Builds a key without a Guid. It still finds the stored entry, because ProductLookupKey
        /// equality and hashing ignore the Guid.
        /// </summary>
        private static ProductLookupKey GetLookupKey(LicensedProducts product, LicenseProfiles profile, Version version)
        {
            // Only the major part counts, so 10.7 picks (9-11). The indexer throws
            // KeyNotFoundException for a product with no entries. Single throws
            // InvalidOperationException when no range holds the major, such as 12 against (9-11),
            // or when two ranges do.
            var range = _productVersionRanges[product].Single(r => r.Contains(version.Major));
            return new ProductLookupKey(product, profile, range);
        }

        /// <summary>
        /// Collects one major per entry of the product through the selector and hands that list to
        /// the aggregator, which is Min or Max.
        /// </summary>
        [CanBeNull]
        private static int? GetMajorVersionRangeFromLicensedProduct(LicensedProducts product, Func<ProductLookupKey, Version> versionGetter, Func<IEnumerable<int>, int> aggregator)
        {
            if (product == LicensedProducts.None) { throw new ArgumentOutOfRangeException(nameof(product), "Product cannot be None."); }
            var values = _productLookup.Keys
                                       .Where(k => k.Product == product)
                                       .Select(k => versionGetter(k).Major)
                                       .ToList();
            // Checked first because Enumerable.Min and Max throw on an empty sequence of ints.
            if (!values.Any())
            {
                return null;
            }

            return aggregator(values);
        }


        /// <summary>
        /// Inclusive integer range of major versions, compared by value so it can sit in hash sets
        /// and inside lookup keys.
        /// </summary>
        public struct Int32Range : IEquatable<Int32Range>
        {
            public readonly int Min;
            public readonly int Max;

            public Int32Range(int min, int max)
            {
                // Equal bounds are allowed and give a range holding a single value.
                if (min > max) throw new ArgumentException("min > max");

                Min = min;
                Max = max;
            }

            public bool Equals(Int32Range other)
            {
                return Min == other.Min && Max == other.Max;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;

                // Null, or a boxed value of another type, is never equal.
                return obj is Int32Range && Equals((Int32Range) obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Scaling Min before the XOR makes both bounds count toward the hash, and
                    // unchecked lets large bounds wrap instead of throwing. For (9-11): 9 times
                    // 397 is 3573, and 3573 XOR 11 is 3582.
                    return (Min * 397) ^ Max;
                }
            }

            public static bool operator ==(Int32Range left, Int32Range right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(Int32Range left, Int32Range right)
            {
                return !left.Equals(right);
            }

            /// <summary>
            /// Both bounds are inclusive: (9-11) holds 9, 10 and 11 but not 12.
            /// </summary>
            public bool Contains(int value)
            {
                return Min <= value && Max >= value;
            }

            public override string ToString()
            {
                return $"({Min}-{Max})";
            }
        }

        /// <summary>
        /// Identifies one table entry by product, profile and major range. The Guid is carried as
        /// data and takes no part in equality or hashing.
        /// </summary>
        public struct ProductLookupKey : IEquatable<ProductLookupKey>
        {
            private readonly LicensedProducts _product;
            private readonly LicenseProfiles _profile;
            private readonly Int32Range _majorRange;
            private readonly Guid _uid;

            /// <summary>
            /// Used to build search keys. The Guid defaults to empty, which does not affect
            /// matching because equality ignores it.
            /// </summary>
            public ProductLookupKey(LicensedProducts product, LicenseProfiles profile, Int32Range majorRange, Guid uid = default(Guid))
            {
                _product = product;
                _profile = profile;
                _majorRange = majorRange;
                _uid = uid;
            }

            /// <summary>
            /// Keeps only the major parts: 9.0 and 11.0 become the range (9-11). A min major above
            /// the max major throws from the Int32Range constructor.
            /// </summary>
            public ProductLookupKey(LicensedProducts product, LicenseProfiles profile, Version minVersion, Version maxVersion, Guid uid = default(Guid))
            {
                if (minVersion == null) throw new ArgumentNullException(nameof(minVersion));
                if (maxVersion == null) throw new ArgumentNullException(nameof(maxVersion));

                _product = product;
                _profile = profile;
                _majorRange = new Int32Range(minVersion.Major, maxVersion.Major);
                _uid = uid;
            }

            public LicensedProducts Product => _product;
            public LicenseProfiles Profile => _profile;
            public Int32Range MajorRange => _majorRange;
            public Guid Uid => _uid;

            public string ProductName
            {
                get
                {
                    // A Demo key gets the profile's description appended in parentheses; every
                    // other profile shows the product's description alone.
                    if (Profile == LicenseProfiles.Demo) return $"{EnumRegistry.ToDescription(Product)} ({EnumRegistry.ToDescription(Profile)})";
                    return $"{EnumRegistry.ToDescription(Product)}";
                }
            }

            /// <summary>
            /// Rebuilt from the range, so any minor written in the table is lost and the lower
            /// bound always has minor 0.
            /// </summary>
            public Version MinVersion => new Version(MajorRange.Min, 0);

            /// <summary>
            /// The upper bound uses minor 65535 so every minor release of the top major falls at or
            /// below it. The range (3-4) gives 4.65535.
            /// </summary>
            public Version MaxVersion => new Version(MajorRange.Max, ushort.MaxValue);


            public bool Equals(ProductLookupKey other)
            {
                // Uid is left out, which lets keys built by GetLookupKey match stored entries that
                // carry a Guid.
                return Product == other.Product && Profile == other.Profile && MajorRange.Equals(other.MajorRange);
            }

            public static bool operator ==(ProductLookupKey left, ProductLookupKey right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(ProductLookupKey left, ProductLookupKey right)
            {
                return !left.Equals(right);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                return obj is ProductLookupKey && Equals((ProductLookupKey) obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the same three members that Equals compares, each scaled by its own
                    // factor before the XOR, so keys that are equal hash alike.
                    var hashCode = ((int) Product * 397);
                    hashCode ^= ((int) Profile * 137);
                    hashCode ^= (701 * ((MajorRange.GetHashCode())));
                    return hashCode;
                }
            }
        }


        /// <summary>
        /// Per-entry data: the validation key, project file path, server settings path and project
        /// name. All four are required and fixed at construction.
        /// </summary>
        private class ProductInfo
        {
            private readonly ValidationKey _validationKey;
            private readonly string _serverSettings;
            private readonly string _projectFile;
            private readonly string _projectName;

            /// <summary>
            /// Argument order is key, project file, settings file, project name, which differs from
            /// the field order. The table in the static constructor passes the values in this
            /// argument order.
            /// </summary>
            public ProductInfo(ValidationKey validationKey, string projectFile, string serverSettings, string projectName)
            {
                if (validationKey == null) { throw new ArgumentNullException(nameof(validationKey)); }
                if (serverSettings == null) { throw new ArgumentNullException(nameof(serverSettings)); }
                if (projectFile == null) { throw new ArgumentNullException(nameof(projectFile)); }
                if (projectName == null) { throw new ArgumentNullException(nameof(projectName)); }

                _validationKey = validationKey;
                _serverSettings = serverSettings;
                _projectFile = projectFile;
                _projectName = projectName;
            }

            public ValidationKey ValidationKey => _validationKey;

            public string ServerSettings => _serverSettings;

            public string ProjectFile => _projectFile;

            public string ProjectName => _projectName;
        }
    }
}
