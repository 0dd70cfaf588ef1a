using System;
using System.Runtime.Serialization;
using AntiDebugging;
using Newtonsoft.Json;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// One licensable feature: a <see cref="FeatureName"/> within a <see cref="FeatureDomain"/>.
    /// The domain-by-name grid maps each pair to one licence feature bit, counted from 1:
    /// bit = domain * (MaxName + 1) + name + 1.
    /// </summary>
    [DataContract(Namespace = "http://ns.licensing.example/2014/licensing")]
    public sealed class FeatureDescriptor : IEquatable<FeatureDescriptor>
    {
        [JsonConstructor]
        public FeatureDescriptor(FeatureDomain domain, FeatureName name)
        {
            Domain = domain;
            Name = name;
        }

        [DataMember, JsonProperty]
        public FeatureDomain Domain { get; private set; }

        [DataMember, JsonProperty]
        public FeatureName Name { get; private set; }

        internal int FeatureBit => (int)Domain * ((int)FeatureName.MaxName + 1) + (int)Name + 1;

        internal bool IsPresent(ILicenseCredentials credentials)
        {
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));
            return ((LicenseBase)credentials).ContainsFeatureBit(FeatureBit, false);
        }

        public bool Equals(FeatureDescriptor other)
        {
            return other != null && Domain == other.Domain && Name == other.Name;
        }

        public override bool Equals(object obj) => Equals(obj as FeatureDescriptor);

        public override int GetHashCode() => FeatureBit;

        public override string ToString() => $"{Domain}/{Name}";
    }
}
