/*
 * Wraps a HashSet so a set of T can be XML-serialized: writing emits one element per member
 * through a single static XmlSerializer for T, and reading deserializes child elements until the
 * set's end tag. Membership and every set operation delegate to the inner HashSet with T's default
 * equality. The advertised schema is that of a List of T, and IListSource offers a list copy for
 * data binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Cyvaza.Core.Extensions;
using System.Xml.Schema;
using System.Xml.Linq;

namespace Cyvaza.Core.Xml
{
    [Serializable]
    [XmlRoot(Namespace = "http://ns.example/2013/exlx")]
    [XmlSchemaProvider("GetSchema")]
    public class XmlSerializableSet<T> : ISet<T>, IXmlSerializable, IListSource
    {
        /// <summary>
        /// One serializer per closed T, shared by ReadXml and WriteXml; member element names come
        /// from T's XML mapping.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof (T), "http://ns.example/2013/exlx");
        /// <summary>
        /// Default equality comparer, so duplicates collapse whether added directly, through the
        /// constructor or while reading XML.
        /// </summary>
        private readonly HashSet<T> _internalSet = new HashSet<T>();

        public XmlSerializableSet()
        {
        }

        public XmlSerializableSet(IEnumerable<T> source)
        {
            // A null source throws ArgumentNullException from UnionWith.
            _internalSet.UnionWith(source);
        }

        /// <summary>
        /// Imports and exports the List&lt;T&gt; mapping, adds each generated schema to schemaSet
        /// and returns the list's type name; for T = int that is ArrayOfInt.
        /// </summary>
        public static XmlQualifiedName GetSchema(XmlSchemaSet schemaSet)
        {
            var importer = new XmlReflectionImporter();
            var schemas = new XmlSchemas();

            var exporter = new XmlSchemaExporter(schemas);
            XmlTypeMapping typeMapping = importer.ImportTypeMapping(typeof (List<T>), "http://ns.example/2013/exlx");
            exporter.ExportTypeMapping(typeMapping);
            schemas.Compile(null, false);

            schemas.Iter<XmlSchema>(s => schemaSet.Add(s));

            return new XmlQualifiedName(typeMapping.XsdTypeName, typeMapping.XsdTypeNamespace);
        }

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            return _internalSet.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ICollection<T> Members

        /// <summary>
        /// Drops the bool from the public Add, which is false for a member already present.
        /// </summary>
        void ICollection<T>.Add(T item)
        {
            Add(item);
        }

        public void Clear()
        {
            _internalSet.Clear();
        }

        public bool Contains(T item)
        {
            return _internalSet.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _internalSet.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item)
        {
            return _internalSet.Remove(item);
        }

        public int Count
        {
            get { return _internalSet.Count; }
        }

        bool ICollection<T>.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // <Set/> yields an empty set. The empty element is read past, so the serializer
            // continues after it.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            // Steps past the start tag; each Deserialize call then consumes one whole member
            // element.
            reader.Read();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                var value = _serializer.Deserialize(reader);
                // Elements that deserialize to null add nothing.
                if (!ReferenceEquals(value, null))
                {
                    Add((T) value);
                }
            }
            // Consumes the end tag so the outer reader continues after the set.
            reader.ReadEndElement();
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Members are written in HashSet enumeration order, which need not be insertion order.
            foreach (T t in _internalSet)
            {
                _serializer.Serialize(writer, t);
            }
        }

        #endregion

        #region ISet<T> Members

        public void UnionWith(IEnumerable<T> other)
        {
            _internalSet.UnionWith(other);
        }

        public void IntersectWith(IEnumerable<T> other)
        {
            _internalSet.IntersectWith(other);
        }

        public void ExceptWith(IEnumerable<T> other)
        {
            _internalSet.ExceptWith(other);
        }

        public void SymmetricExceptWith(IEnumerable<T> other)
        {
            _internalSet.SymmetricExceptWith(other);
        }

        public bool IsSubsetOf(IEnumerable<T> other)
        {
            return _internalSet.IsSubsetOf(other);
        }

        public bool IsSupersetOf(IEnumerable<T> other)
        {
            return _internalSet.IsSupersetOf(other);
        }

        public bool IsProperSupersetOf(IEnumerable<T> other)
        {
            return _internalSet.IsProperSupersetOf(other);
        }

        public bool IsProperSubsetOf(IEnumerable<T> other)
        {
            return _internalSet.IsProperSubsetOf(other);
        }

        public bool Overlaps(IEnumerable<T> other)
        {
            return _internalSet.Overlaps(other);
        }

        public bool SetEquals(IEnumerable<T> other)
        {
            return _internalSet.SetEquals(other);
        }

        public bool Add(T item)
        {
            return _internalSet.Add(item);
        }

        #endregion

        #region IListSource Members

        public IList GetList()
        {
            // ToList builds a new list, so edits through a bound list do not reach the set.
            return this.ToList();
        }

        public bool ContainsListCollection
        {
            // The returned list holds members, not further lists.
            get { return false; }
        }

        #endregion
    }
}
