/*
 * Reports an XmlReader positioned somewhere other than the element a deserializer expected,
 * keeping the target type, the expected name and namespace, and the node type and value the reader
 * held when the exception was created.
 */
using System;
using System.Xml;

namespace Cyvaza.Core.Xml {
	[Serializable]
	public class XmlDeserializationException : InvalidOperationException {
		public XmlDeserializationException(Type serializedType, String expectedElementName, String expectedNamespaceUri, XmlReader reader)
				: base(createMessage(serializedType, expectedElementName, expectedNamespaceUri, reader)) {
			if (serializedType == null) {
				throw new ArgumentNullException("serializedType");
			}
			if (expectedElementName == null) {
				throw new ArgumentNullException("expectedElementName");
			}
			if (expectedNamespaceUri == null) {
				throw new ArgumentNullException("expectedNamespaceUri");
			}

			this.SerializedType = serializedType;
			this.ExpectedElementName = expectedElementName;
			this.ExpectedNamespaceUri = expectedNamespaceUri;
			this.ErrorNodeType = reader.NodeType;
			this.ErrorNodeValue = reader.Value;
		}

		/// <summary>
		/// Used when there is no reader, so the expected names and ErrorNodeValue stay null and
		/// ErrorNodeType stays XmlNodeType.None.
		/// </summary>
		public XmlDeserializationException(Type serializedType, String message) : base(message) {
			this.SerializedType = serializedType;
		}

		public Type SerializedType { get; private set; }
		public String ExpectedElementName { get; private set; }
		public String ExpectedNamespaceUri { get; private set; }
		public String ErrorNodeValue { get; private set; }
		public XmlNodeType ErrorNodeType { get; private set; }

		private static String createMessage(Type type, String expectedName, String expectedNamespace, XmlReader reader) {
			if (reader == null) {
				throw new ArgumentNullException("reader");
			}

			return String.Format("Unexpected state in XML reader when parsing a '{0}'. Expected: {1}/{2}; found: {3}/{4}",
				type, expectedNamespace, expectedName,
				reader.NamespaceURI, reader.Name);
		}
	}
}
