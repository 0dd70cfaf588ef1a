using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AntiDebugging;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// The set of features a licence holds or an order asks for.
    /// </summary>
    public sealed class FeatureSet : IEnumerable<FeatureDescriptor>
    {
        public static readonly FeatureSet Empty = new FeatureSet();

        private readonly HashSet<FeatureDescriptor> features;

        public FeatureSet()
            : this(Enumerable.Empty<FeatureDescriptor>())
        {
        }

        /// <summary>
        /// The features whose bits the licence holds.
        /// </summary>
        internal FeatureSet(ILicenseCredentials credentials)
            : this(AllFeatures().Where(f => f.IsPresent(credentials)))
        {
        }

        public FeatureSet(IEnumerable<FeatureDescriptor> features)
        {
            if (features == null)
                throw new ArgumentNullException(nameof(features));
            this.features = new HashSet<FeatureDescriptor>(features);
        }

        /// <summary>
        /// True when the licence holds every feature of this set.
        /// </summary>
        internal bool HasMatchingFeatures(ILicenseCredentials credentials)
        {
            return features.All(f => f.IsPresent(credentials));
        }

        /// <summary>
        /// Lets the DataContract serializer read the set back as a LicenseOrder member.
        /// </summary>
        internal void Add(FeatureDescriptor feature)
        {
            features.Add(feature);
        }

        public IEnumerator<FeatureDescriptor> GetEnumerator() => features.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static IEnumerable<FeatureDescriptor> AllFeatures()
        {
            for (var domain = FeatureDomain.Universal; domain <= FeatureDomain.MaxDomain; domain++)
                for (var name = FeatureName.StandardLabel; name <= FeatureName.MaxName; name++)
                    yield return new FeatureDescriptor(domain, name);
        }
    }
}
