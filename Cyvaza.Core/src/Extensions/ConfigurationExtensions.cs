/*
 * Flattens a configuration element's properties into a NameValueCollection mapping each name to a
 * string value.
 */
using System.Configuration;
using System.Collections.Specialized;
using System;

namespace Cyvaza.Core.Extensions
{
    public static class ConfigurationExtensions
    {
        public static NameValueCollection ToNameValueCollection(
                this ConfigurationElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            NameValueCollection result = new NameValueCollection();

            foreach (PropertyInformation property in element.ElementInformation.Properties)
            {
                // Each value is turned into text by its ToString; a null value is stored as a null
                // entry rather than skipped.
                result[property.Name] = property.Value == null ? null : property.Value.ToString();
            }

            return result;
        }
    }
}
