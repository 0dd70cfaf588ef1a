using System;
using System.Linq;
using System.Xml.Linq;

namespace Cyvaza.Core
{
    public static class Namespaces
    {
        private const string CyvazaNamespaceValue = "http://ns.nutridata.example/2013";
        public const string ExlxNamespaceValue = "http://ns.nutridata.example/2013/exlx";
        /// <summary>
        /// Type.Delimiter is '.', so the rebuilt namespace keeps dotted segments.
        /// </summary>
        private static readonly string _separator = new string(Type.Delimiter, 1);

        private static readonly XNamespace CyvazaNamespace = CyvazaNamespaceValue;
        public static readonly XNamespace ExlxNamespace = ExlxNamespaceValue;
        public static readonly XNamespace Xmlns = XNamespace.Xmlns;
        public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        public static Uri FromType<T>()
        {
            return FromType(typeof(T));
        }

        public static Uri FromType(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            if (type.Namespace==null || type.Namespace.StartsWith("Cyvaza") == false)
            {
                throw new ArgumentOutOfRangeException("type", type, "Type must be in the namespace 'Cyvaza'");
            }

            // Drops the first segment and any leading DomainModel segments. For example,
            // Cyvaza.DomainModel.Orders becomes Orders.
            var value = string.Join(_separator, type.Namespace.Split(Type.Delimiter).Skip(1).SkipWhile(s => s == "DomainModel"));

            // A type directly in Cyvaza leaves value empty, so only the type name is used.
            // Otherwise the URI ends in /Orders.Invoice for the example above.
            var computedNamespace = (string.IsNullOrWhiteSpace(value)) ? type.Name : string.Join(_separator, value, type.Name);

            var uriString = CyvazaNamespaceValue + "/" + computedNamespace;

            return new Uri(uriString);
        }
    }
}
