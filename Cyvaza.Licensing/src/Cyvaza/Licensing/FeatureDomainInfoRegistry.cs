/*
 * Builds a fixed table of domain infos once in the static constructor and serves lookups from it.
 * The constructor checks that every FeatureDomain value has an entry and throws a configuration
 * error otherwise, so an enum member added without an entry makes the first use of this class fail
 * with a TypeInitializationException.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Text;

namespace Cyvaza.Licensing
{
    public static class FeatureDomainInfoRegistry
    {
        private static readonly ReadOnlyDictionary<FeatureDomain, FeatureDomainInfo> infos;

        static FeatureDomainInfoRegistry()
        {
            var dictionary = new Dictionary<FeatureDomain, FeatureDomainInfo>
            {
                [FeatureDomain.Mexico] = new FeatureDomainInfo(FeatureDomain.Mexico, "MX"),
                [FeatureDomain.Canada] = new FeatureDomainInfo(FeatureDomain.Canada, "CA"),
                [FeatureDomain.UnitedStates] = new FeatureDomainInfo(FeatureDomain.UnitedStates, "US"),
                [FeatureDomain.EuropeanUnion] = new FeatureDomainInfo(FeatureDomain.EuropeanUnion, "EU"),
                [FeatureDomain.Universal] = new FeatureDomainInfo(FeatureDomain.Universal, "UN")
            };

            var enumSet = new HashSet<FeatureDomain>(EnumRegistry.GetValues<FeatureDomain>());
            var dictionarySet = new HashSet<FeatureDomain>(dictionary.Keys);

            enumSet.ExceptWith(dictionarySet);

            if (enumSet.Count > 0)
            {
                var sb = enumSet.Aggregate(new StringBuilder("Info dictionary is missing definitions for domain(s): "), (csv, domain) => csv.AppendFormat("{0}, ", domain));
                // Drops the trailing ", " left by the last append; with only Mexico missing, the
                // message ends "domain(s): Mexico".
                sb.Length -= 2;

                throw new ConfigurationErrorsException(sb.ToString());
            }

            infos = new ReadOnlyDictionary<FeatureDomain, FeatureDomainInfo>(dictionary);
        }

        public static FeatureDomainInfo GetInfo(FeatureDomain domain)
        {            
            // The indexer throws KeyNotFoundException for a value outside the table, such as an
            // integer cast to FeatureDomain that names no member.
            return infos[domain];
        }
    }
}
