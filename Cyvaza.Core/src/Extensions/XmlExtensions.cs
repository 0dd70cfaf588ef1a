/*
 * Puts XML documents into a canonical form so that XNode.DeepEquals ignores comments, processing
 * instructions, attribute order, namespace declarations, xsi schema-location hints and
 * empty-element syntax. When a schema set is given, it also ignores the lexical form of typed
 * values. Normalize validates first when a schema set is given, which attaches the schema
 * information that normalizeElement and normalizeAttribute read to rewrite typed values. Elements
 * are rebuilt recursively through normalizeElement, normalizeNode and normalizeAttributes, so the
 * result is a new tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Cyvaza.Core.Extensions
{
    public static class XmlExtensions
    {
        public static XDocument Normalize(this XDocument source, XmlSchemaSet schema)
        {
            var havePsvi = false;
            if (schema != null)
            {
                // With a null handler, Validate throws XmlSchemaValidationException on the first
                // error; addSchemaInfo true annotates source in place with the schema info later
                // read through GetSchemaInfo.
                source.Validate(schema, null, true);
                havePsvi = true;
            }

            return new XDocument(
                source.Declaration,
                from n in source.Nodes()
                let normalized = (n is XComment || n is XProcessingInstruction || n is XText) ? null :
                    n as XElement == null ? n : normalizeElement((XElement)n, havePsvi)
                where normalized != null
                select normalized);
        }

        /// <summary>
        /// Both documents are normalized with the same schema set, so either one failing validation
        /// throws instead of returning false.
        /// </summary>
        public static bool DeepEqualsWithNormalization(this XDocument doc1, XDocument doc2, XmlSchemaSet schemaSet)
        {
            var d1 = doc1.Normalize(schemaSet);
            var d2 = doc2.Normalize(schemaSet);
            return XNode.DeepEquals(d1, d2);
        }

        /// <summary>
        /// The two xsi attribute names that normalizeAttributes strips, since they only hint where
        /// a schema can be found.
        /// </summary>
        static class Xsi
        {
            static readonly XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

            public static readonly XName schemaLocation = xsi + "schemaLocation";
            public static readonly XName noNamespaceSchemaLocation = xsi + "noNamespaceSchemaLocation";
        }

        static IEnumerable<XAttribute> normalizeAttributes(XElement element, bool havePsvi)
        {
            return                
                from a in element.Attributes()
                where !a.IsNamespaceDeclaration &&
                      a.Name != Xsi.schemaLocation &&
                      a.Name != Xsi.noNamespaceSchemaLocation
                orderby a.Name.NamespaceName, a.Name.LocalName
                select havePsvi == false ? a : normalizeAttribute(a);
        }

        /// <summary>
        /// Re-serializes a validated attribute through its typed value, e.g. an xs:boolean written
        /// 1 becomes true. HexBinary and language values are lowercased, and other type codes keep
        /// the original attribute. Called only when havePsvi is true, so schema info is present.
        /// </summary>
        static XAttribute normalizeAttribute(XAttribute a)
        {
            switch (a.GetSchemaInfo().SchemaType.TypeCode)
            {
                case XmlTypeCode.Boolean:
                    return new XAttribute(a.Name, (bool)a);
                case XmlTypeCode.DateTime:
                    return new XAttribute(a.Name, (DateTime)a);
                case XmlTypeCode.Decimal:
                    return new XAttribute(a.Name, (decimal)a);
                case XmlTypeCode.Double:
                    return new XAttribute(a.Name, (double)a);
                case XmlTypeCode.Float:
                    return new XAttribute(a.Name, (float)a);
                case XmlTypeCode.HexBinary:
                case XmlTypeCode.Language:
                    return new XAttribute(a.Name, ((string)a).ToLower());
                default:
                    return a;
            }
        }

        static XNode normalizeNode(XNode node, bool havePsvi)
        {
            // Returning null drops comments and processing instructions, because XElement ignores
            // null content; unlike the top level, text nodes are kept here.
            var comment = node as XComment;
            if (comment != null)
                return null;
            var pi = node as XProcessingInstruction;
            if (pi != null)
                return null;
            var e = node as XElement;
            if (e != null)
                return normalizeElement(e, havePsvi);
            return node;
        }

        static XElement normalizeElement(XElement element, bool havePsvi)
        {
            // Simple typed elements are rebuilt from their typed value alone, e.g. an xs:double
            // element holding 1.0E0 comes out as 1, and any comments inside them are discarded.
            if (havePsvi)
            {
                var info = element.GetSchemaInfo();
                switch (info.SchemaType.TypeCode)
                {
                    case XmlTypeCode.Boolean:
                        return new XElement(element.Name, normalizeAttributes(element, havePsvi), (bool)element);
                    case XmlTypeCode.DateTime:
                        return new XElement(element.Name, normalizeAttributes(element, havePsvi), (DateTime)element);
                    case XmlTypeCode.Decimal:
                        return new XElement(element.Name, normalizeAttributes(element, havePsvi), (decimal)element);
                    case XmlTypeCode.Double:
                        return new XElement(element.Name, normalizeAttributes(element, havePsvi), (double)element);
                    case XmlTypeCode.Float:
                        return new XElement(element.Name, normalizeAttributes(element, havePsvi), (float)element);
                    case XmlTypeCode.HexBinary:
                        return new XElement(element.Name, normalizeAttributes(element, havePsvi), ((string)element).ToLower());
                    case XmlTypeCode.Language:
                        return new XElement(element.Name, normalizeAttributes(element, havePsvi), ((string)element).ToLower());
                    default:
                        // Other types recurse into the children with the same rules as an
                        // unvalidated element.
                        return new XElement(element.Name,
                            normalizeAttributes(element, havePsvi),
                            element.Nodes().Select(n => normalizeNode(n, havePsvi)),
                            element.Nodes().OfType<XText>().Any() ? null : string.Empty);
                }
            }
            // An element with no text children gets an empty string as extra content, which gives
            // <a/> and <a></a> the same form; when it has other children the empty string adds
            // nothing.
            return new XElement(element.Name,
                normalizeAttributes(element, havePsvi),
                element.Nodes().Select(n => normalizeNode(n, havePsvi)),
                element.Nodes().OfType<XText>().Any() ? null : string.Empty);
        }
    }
}
