/*
 * Helpers for hand-written XML deserializers. The CheckState overloads confirm that the reader
 * sits on a given element. CheckedRead runs a reader operation against a fixed namespace. Both
 * throw XmlDeserializationException on a mismatch, and MergeSchemas copies the items of several
 * schemas into one.
 */
using Cyvaza.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Cyvaza.Core.Xml {
	internal static class XmlExtensions {
		/// <summary>
		/// Every CheckedRead operation receives this namespace, and its exceptions report it as the
		/// expected one.
		/// </summary>
		private const String XmlNamespace = "http://ns.cyvaza.com/2013/exlx";

		/// <summary>
		/// Throws unless the reader's current local name and namespace match exactly. The reader is
		/// not moved.
		/// </summary>
		public static void CheckState(this XmlReader reader, String expectedName, String expectedNamespace, Type type) {
			if (reader == null) {
				throw new ArgumentNullException("reader");
			}
			if (expectedName == null) {
				throw new ArgumentNullException("expectedName");
			}
			if (type == null) {
				throw new ArgumentNullException("type");
			}

			// Both parts must match exactly, and any prefix on the reader's node plays no part
			// because only LocalName and NamespaceURI are compared.
			if (reader.LocalName == expectedName && reader.NamespaceURI == expectedNamespace) {
				return;
			}
			else {
				throw new XmlDeserializationException(type, expectedName, expectedNamespace, reader);
			}
		}

		public static void CheckState(this XmlReader reader, XmlQualifiedName expectedName, Type type) {
			CheckState(reader, expectedName.Name, expectedName.Namespace, type);
		}

		public static void CheckState(this XmlReader reader, XName expectedName, Type type) {
			CheckState(reader, expectedName.LocalName, expectedName.NamespaceName, type);
		}

		public static void CheckedRead(this XmlReader reader, Func<XmlReader, String, String, bool> op, String elementName, Type type) {
			if (reader == null) {
				throw new ArgumentNullException("reader");
			}
			if (op == null) {
				throw new ArgumentNullException("op");
			}
			if (elementName == null) {
				throw new ArgumentNullException("elementName");
			}
			if (type == null) {
				throw new ArgumentNullException("type");
			}

			// op can be, for example, (r, n, ns) => r.ReadToFollowing(n, ns); the exception is
			// built after op has run, so it reports where the reader ended up.
			var result = op.Invoke(reader, elementName, XmlNamespace);

			if (!result) {
				throw new XmlDeserializationException(type, elementName, XmlNamespace, reader);
			}
		}

		public static void MergeSchemas(this XmlSchema target, IEnumerable<XmlSchema> toInclude) {
			if (target == null) {
				throw new ArgumentNullException("target");
			}
			if (toInclude == null) {
				throw new ArgumentNullException("toInclude");
			}

			// Include entries are dropped, and every other item is added to target.Items as the
			// same object, not a copy.
			toInclude
				.SelectMany(s => s.Items.Cast<XmlSchemaObject>().Where(i => !(i is XmlSchemaInclude)))
				.Iter(i => target.Items.Add(i));
		}
	}
}
