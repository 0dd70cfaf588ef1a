/*
 * Wraps a nullable DateTimeOffset for XML serialization as element text in round-trip "o" format;
 * an absent value is written as empty content and read back as null. Parsing tries DateTimeOffset
 * with three formats under a modified invariant culture, then falls back to a DateTime parse
 * placed at the local offset. The schema is read once from an embedded resource under a lock and a
 * copy goes to each schema set. Equality, hashing and ordering all work on the wrapped instant.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Cyvaza.Core.Extensions;

namespace Cyvaza.Core.Xml
{
    [Serializable]
    [XmlRoot(Namespace = "http://ns.example/2013/exlx")]
    [XmlSchemaProvider("GetSchema")]
    public class XmlDateTimeOffset : IEquatable<XmlDateTimeOffset>, IComparable<XmlDateTimeOffset>, IComparable, IXmlSerializable
    {
        /// <summary>
        /// Tried in order: "o" is round-trip, "d" short date and "g" short date plus short time,
        /// the latter two taken from the culture built in the static constructor.
        /// </summary>
        private static readonly string[] _parseFormats =
        {
            "o",
            "d",
            "g",
        };

        private static readonly object _xmlDtOffsetSchemaInitSync = new object();
        private static XmlSchema _xmlDtOffsetSchema;

        /// <summary>
        /// Read-only invariant formats with ShortDatePattern M/d/yyyy and ShortTimePattern H:mm:ss,
        /// so "g" expects M/d/yyyy H:mm:ss and months, days and hours may have one digit or two.
        /// </summary>
        private static readonly DateTimeFormatInfo _invariantWithSingleDigitShortDate;

        /// <summary>
        /// Null means no value: WriteXml then writes nothing, ReadXml may fill it, and the explicit
        /// cast to DateTimeOffset? throws.
        /// </summary>
        private DateTimeOffset? _value;

        static XmlDateTimeOffset()
        {
            // InvariantInfo is read-only, so the patterns are set on a clone, which ReadOnly then
            // freezes before it is shared.
            var invariantWithSingleDigitShortDate = (DateTimeFormatInfo) DateTimeFormatInfo.InvariantInfo.Clone();
            invariantWithSingleDigitShortDate.ShortDatePattern = "M/d/yyyy";
            invariantWithSingleDigitShortDate.ShortTimePattern = "H:mm:ss";
            _invariantWithSingleDigitShortDate = DateTimeFormatInfo.ReadOnly(invariantWithSingleDigitShortDate);
        }

        public XmlDateTimeOffset()
        {
        }

        public XmlDateTimeOffset(DateTimeOffset? value)
        {
            _value = value;
        }

        public DateTime? DateTime
        {
            get { return _value.HasValue ? _value.Value.DateTime : (DateTime?) null; }
        }

        public TimeSpan? Offset
        {
            get { return _value.HasValue ? _value.Value.Offset : (TimeSpan?) null; }
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
            Justification = "This is how this is meant to work.")]
        public static XmlDateTimeOffset Now
        {
            get { return new XmlDateTimeOffset(DateTimeOffset.Now); }
        }

        /// <summary>
        /// Called through XmlSchemaProvider; adds a copy of the embedded schema to schemaSet and
        /// returns the type name in the namespace the XmlRoot attribute uses.
        /// </summary>
        public static XmlQualifiedName GetSchema(XmlSchemaSet schemaSet)
        {
            // Double-checked so concurrent first callers read the resource once and later calls
            // skip the lock.
            if (_xmlDtOffsetSchema == null)
            {
                lock (_xmlDtOffsetSchemaInitSync)
                {
                    if (_xmlDtOffsetSchema == null)
                    {
                        Type type = typeof (XmlDateTimeOffset);
                        // The resource name is scoped by this type's namespace and ends in
                        // XmlDateTimeOffset.xsd; the empty callback ignores validation events
                        // while reading.
                        using (var s = type.Assembly.GetManifestResourceStream(type, type.Name + ".xsd"))
                        {
                            _xmlDtOffsetSchema = XmlSchema.Read(s, (_, __) => { });
                        }
                    }
                }
            }

            // Writing the cached schema out and reading it back gives each schema set its own
            // XmlSchema instance.
            using (var ms = new MemoryStream())
            {
                _xmlDtOffsetSchema.Write(ms);
                ms.Position = 0;
                XmlSchema schema = XmlSchema.Read(ms, (_, __) => { });
                schemaSet.Add(schema);
            }

            return new XmlQualifiedName(typeof (XmlDateTimeOffset).Name, "http://ns.example/2013/exlx");
        }

        public static XmlDateTimeOffset ParseExact(string s)
        {
            XmlDateTimeOffset result;
            if (!TryParseExact(s, out result))
            {
                throw new FormatException("Cannot parse {0}: {1}".ToFormat(typeof (XmlDateTimeOffset), s));
            }
            return result;
        }

        /// <summary>
        /// Null input throws rather than returning false. DateTimeOffset parsing is tried first
        /// and, if it fails, DateTime parsing with the same formats and culture.
        /// </summary>
        public static bool TryParseExact(string s, out XmlDateTimeOffset value)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            bool valueResult = true;
            DateTimeOffset result;
            if (!DateTimeOffset.TryParseExact(s, _parseFormats, _invariantWithSingleDigitShortDate,
                DateTimeStyles.RoundtripKind, out result))
            {
                valueResult = false;
            }

            DateTime dateTimeResult;
            if (!valueResult &&
                System.DateTime.TryParseExact(s, _parseFormats, _invariantWithSingleDigitShortDate,
                    DateTimeStyles.RoundtripKind, out dateTimeResult))
            {
                // Unspecified kind makes the DateTimeOffset constructor apply the local offset; a
                // Utc kind kept by RoundtripKind would give offset zero instead.
                dateTimeResult = new DateTime(dateTimeResult.Ticks, DateTimeKind.Unspecified);
                result = new DateTimeOffset(dateTimeResult);
                valueResult = true;
            }

            value = valueResult ? new XmlDateTimeOffset(result) : null;
            return valueResult;
        }

        /// <summary>
        /// A null reference converts to null, but an instance holding no value throws
        /// InvalidCastException.
        /// </summary>
        public static explicit operator DateTimeOffset?(XmlDateTimeOffset value)
        {
            if (ReferenceEquals(value, null))
            {
                return null;
            }

            if (value._value.HasValue)
            {
                return value._value.Value;
            }
            throw new InvalidCastException("XmlSerializableDateTimeOffset value cannot convert to System.DateTimeOffset: no value present.");
        }

        [DebuggerStepThrough]
        public static explicit operator XmlDateTimeOffset(XAttribute attribute)
        {
            // A missing attribute gives null; present text that does not parse throws
            // ArgumentException quoting it.
            if (attribute == null)
            {
                return null;
            }
            string attributeValue = (string) attribute;
            XmlDateTimeOffset value;
            if (
                !TryParseExact(attributeValue, out value))
            {
                throw new ArgumentException("Cannot convert to an XmlDateTimeOffset from '{0}'".ToFormat((attributeValue ?? "<null>")));
            }
            return value;
        }

        [DebuggerStepThrough]
        public static explicit operator XmlDateTimeOffset(DateTimeOffset? value)
        {
            return value == null ? null : new XmlDateTimeOffset(value);
        }

        [DebuggerStepThrough]
        public static explicit operator XmlDateTimeOffset(DateTime? value)
        {
            // Goes through the built-in DateTime to DateTimeOffset conversion: Utc kind gets
            // offset zero, Local or Unspecified the local offset.
            return value == null ? null : new XmlDateTimeOffset((DateTimeOffset?) value);
        }

        #region IEquatable<XmlDateTimeOffset> Members

        /// <summary>
        /// Equal when both lack a value or both hold the same instant; DateTimeOffset equality
        /// ignores the offset, so 12:00 +02:00 equals 10:00 +00:00.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2209:LiberalEqualityFlagged")]
        public bool Equals(XmlDateTimeOffset other)
        {
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            DateTimeOffset? otherValue = other._value;
            DateTimeOffset? thisValue = _value;
            return otherValue.HasValue == thisValue.HasValue && (!otherValue.HasValue || otherValue.Value == thisValue.Value);
        }

        #endregion

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods",
            MessageId = "0", Justification = "No null check is necessary.")]
        public override bool Equals(object obj)
        {
            return Equals(obj as XmlDateTimeOffset);
        }

        [SuppressMessage("Microsoft.Usage", "CA2208")]
        public override int GetHashCode()
        {
            // The nullable's hash is 0 when empty and otherwise the instant's hash, so values
            // Equals treats as equal hash alike.
            return _value.GetHashCode();
        }

        #region IComparable Members

        /// <summary>
        /// Unlike the generic overload, a null argument or any other type throws instead of
        /// comparing.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly",
            Justification = "Argument is ambiguous.")]
        int IComparable.CompareTo(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            var value = obj as XmlDateTimeOffset;
            if (ReferenceEquals(value, null))
            {
                throw new ArgumentException("Parameter is not an {0}".ToFormat(GetType()));
            }
            return CompareTo(value);
        }

        #endregion

        #region IComparable<XmlDateTimeOffset> Members

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods",
            MessageId = "0", Justification = "Does handle null.")]
        public int CompareTo(XmlDateTimeOffset other)
        {
            if (ReferenceEquals(other, null))
            {
                return 1;
            }
            // Equal instances give 0; otherwise an empty value compares as
            // default(DateTimeOffset), the earliest possible, so it sorts before held values.
            return !Equals(other) ? _value.GetValueOrDefault().CompareTo(other._value.GetValueOrDefault()) : 0;
        }

        #endregion

        [SuppressMessage("Microsoft.Globalization", "CA1305")]
        [SuppressMessage("Microsoft.Usage", "CA2208")]
        public override string ToString()
        {
            return !_value.HasValue ? _value.ToString() : _value.Value.ToString("o");
        }

        #region IXmlSerializable Members

        /// <summary>
        /// Returns null because serializers take the schema from the static GetSchema named in
        /// XmlSchemaProvider.
        /// </summary>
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
            // Only an instance without a value can be read into.
            if (_value.HasValue)
            {
                throw new InvalidOperationException("XmlDateTimeOffset already has a value; cannot be read.");
            }
            // ReadElementString consumes the whole element; blank or whitespace-only text leaves
            // the value null.
            string value = reader.ReadElementString();
            if (String.IsNullOrWhiteSpace(value))
            {
                _value = null;
                return;
            }
            // Text that parses under none of the formats throws FormatException from ParseExact.
            _value = ParseExact(value)._value;
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // With no value nothing is written, leaving an empty element that ReadXml turns back
            // into null.
            if (_value.HasValue)
            {
                writer.WriteValue(_value.Value.ToString("o"));
            }
        }

        #endregion
    }
}
