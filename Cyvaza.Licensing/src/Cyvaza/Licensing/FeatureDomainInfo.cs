/*
 * Immutable description of a feature domain: the enum value, a display name taken from the enum's
 * description, and an abbreviation that must not be null. Only code in this assembly can construct
 * it.
 */
using System;

namespace Cyvaza.Licensing
{
    public sealed class FeatureDomainInfo
    {
        internal FeatureDomainInfo(FeatureDomain domain, string abbreviation)
        {
            if (abbreviation == null)
            {
                throw new ArgumentNullException(nameof(abbreviation));
            }

            this.FeatureDomain = domain;
            this.Name = EnumRegistry.ToDescription(this.FeatureDomain);
            this.Abbreviation = abbreviation;
        }

        public FeatureDomain FeatureDomain
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Abbreviation
        {
            get;
            private set;
        }

    }
}
