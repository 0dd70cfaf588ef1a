using System.Xml.Linq;

namespace Cyvaza.Core
{
    /// <summary>
    /// The exlx XML namespace under the name GlobalString uses; the same value as Namespaces.ExlxNamespace.
    /// </summary>
    public static class ExlxNamespaces
    {
        public static readonly XNamespace Default = Namespaces.ExlxNamespace;
    }
}
