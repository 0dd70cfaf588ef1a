using System.Xml.Linq;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Useful XML namespaces to have.
    /// </summary>
    public static class Namespaces
    {
        /// <summary>
        /// The product namespace.
        /// </summary>
        public const string CyvazaNamespaceValue = @"http://ns.vendor.example/2013";
        /// <summary>
        /// The product licensing namespace.
        /// </summary>
        public const string CyvazaLicensingNamespaceValue = @"http://ns.vendor.example/2014/licensing";

        /// <summary>
        /// The product namespace.
        /// </summary>
        public static readonly XNamespace CyvazaNamespace = XNamespace.Get(CyvazaNamespaceValue);
        /// <summary>
        /// The XML namespace.
        /// </summary>
        public static readonly XNamespace Xmlns = XNamespace.Xmlns;
        /// <summary>
        /// The XML schema namespace.
        /// </summary>
        public static readonly XNamespace Xsi = XNamespace.Get(@"http://www.w3.org/2001/XMLSchema-instance");
    }
}
