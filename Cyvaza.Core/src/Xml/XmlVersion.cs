/*
 * Wraps System.Version for XML serialization as element text, padding missing build and revision
 * parts to zero when built from a Version. An empty instance holds null, writes an empty element
 * and reads one back as null. Equality, hashing and ordering accept another XmlVersion or a plain
 * Version and compare the inner values. The schema is read once from an embedded resource under a
 * lock and copied into each requested schema set.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Cyvaza.Core.Xml
{
    [Serializable]
    [XmlRoot(Namespace = "http://ns.example/2013/exlx")]
    [XmlSchemaProvider("GetSchema")]
    public class XmlVersion : IEquatable<XmlVersion>, IEquatable<Version>, IComparable<XmlVersion>, IComparable<Version>, IComparable, IXmlSerializable
    {
        private static readonly object _xmlVersionSchemaInitSync = new object();
        private static XmlSchema _xmlVersionSchema;

        /// <summary>
        /// Null only for an instance from the parameterless constructor or one read from empty
        /// text.
        /// </summary>
        private Version _value;

        public XmlVersion()
        {
        }

        public XmlVersion(Version value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // Version reports -1 for an absent build or revision; Max turns those into 0, so
            // Version 1.2 is stored as 1.2.0.0.
            _value = new Version(value.Major, value.Minor, System.Math.Max(0, value.Build), System.Math.Max(0, value.Revision));
        }

        public static explicit operator Version(XmlVersion xmlVersion)
        {
            // Gives the stored, padded Version, or null for an empty instance.
            return xmlVersion._value;
        }

        public static explicit operator XmlVersion(Version version)
        {
            // A null Version throws ArgumentNullException from the constructor.
            return new XmlVersion(version);
        }

        public static XmlQualifiedName GetSchema(XmlSchemaSet schemaSet)
        {
            // Same one-time, double-checked load as XmlDateTimeOffset, here from XmlVersion.xsd
            // scoped by this type's namespace.
            if (_xmlVersionSchema == null)
            {
                lock (_xmlVersionSchemaInitSync)
                {
                    if (_xmlVersionSchema == null)
                    {
                        Type type = typeof(XmlVersion);
                        using (var s = type.Assembly.GetManifestResourceStream(type, type.Name + ".xsd"))
                        {
                            _xmlVersionSchema = XmlSchema.Read(s, (_, __) => { });
                        }
                    }
                }
            }

            // A written-and-reread copy gives each schema set its own XmlSchema instance.
            using (var ms = new MemoryStream())
            {
                _xmlVersionSchema.Write(ms);
                ms.Position = 0;
                XmlSchema schema = XmlSchema.Read(ms, (_, __) => { });
                schemaSet.Add(schema);
            }

            return new XmlQualifiedName(typeof(XmlVersion).Name, "http://ns.example/2013/exlx");
        }

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            if (_value != null)
            {
                throw new InvalidOperationException("XmlVersion already has a value; cannot be read.");
            }
            string value = reader.ReadElementString();
            // Non-blank text goes straight to the Version constructor, which throws on malformed
            // input; text such as 1.2 is kept unpadded, unlike values built through the
            // constructor.
            _value = String.IsNullOrWhiteSpace(value) ? null : new Version(value);
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            if (_value != null)
            {
                // Version.ToString prints only the parts present, so a padded value writes as
                // 1.2.0.0.
                writer.WriteValue(_value.ToString());
            }
        }

        #endregion

        #region IEquatable<XmlVersion> Members

        public bool Equals(XmlVersion other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            // Static object.Equals treats two null inner values as equal, so two empty instances
            // are equal.
            return ReferenceEquals(this, other) || Equals(_value, other._value);
        }

        #endregion

        #region IEquatable<Version> Members

        public bool Equals(Version other)
        {
            // Uses Version equality, so padding matters: the value built from Version 1.2 does not
            // equal Version 1.2.
            return Equals(_value, other);
        }

        #endregion

        #region IComparable<XmlVersion> Members

        public int CompareTo(XmlVersion other)
        {
            // A null XmlVersion sorts before this one; otherwise the inner values are compared.
            return ReferenceEquals(other, null) ? 1 : CompareTo(other._value);
        }

        #endregion

        #region IComparable<Version> Members

        public int CompareTo(Version other)
        {
            // Same reference, including both null, gives 0; an empty instance sorts before any
            // Version, and Version.CompareTo ranks a null argument lowest.
            if (ReferenceEquals(other, _value))
            {
                return 0;
            }
            return ReferenceEquals(_value, null) ? -1 : _value.CompareTo(other);
        }

        #endregion

        #region IComparable Members

        public int CompareTo(object obj)
        {
            // Dispatches by runtime type; anything that is not an XmlVersion reaches the Version
            // overload as a Version or as null.
            var xmlVersion = obj as XmlVersion;
            if (xmlVersion != null)
            {
                return CompareTo(xmlVersion);
            }
            var version = obj as Version;
            return CompareTo(version);
        }

        #endregion

        #region Object Members

        [SuppressMessage("Microsoft.Usage", "CA2218:OverrideGetHashCodeOnOverridingEquals", 
            Justification = "This method specifically does override GetHashCode.")]
        public override bool Equals(object obj)
        {
            var xmlVersion = obj as XmlVersion;
            if (xmlVersion != null)
            {
                return Equals(xmlVersion);
            }
            var version = obj as Version;
            return Equals(version);
        }

        public override int GetHashCode()
        {
            // Zero for an empty instance, otherwise the Version hash, so equal inner values hash
            // alike.
            return _value == null ? 0 : _value.GetHashCode();
        }

        #endregion
    }
}
