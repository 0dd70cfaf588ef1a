using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Cyvaza.Core;
using Cyvaza.Core.Algorithms;
using Cyvaza.Core.Collections;
using Cyvaza.Core.Extensions;
using Cyvaza.Core.Xml;

namespace CoreExample
{
    /// <summary>
    /// Runs a few Cyvaza.Core jobs and prints their results: substring search with SuffixTree,
    /// English plurals, XML round-trips of GlobalString and XmlVersion, and set operations on a ListSet.
    /// Usage: CoreExample.exe [TEXT [WORD...]]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var text = args.Length > 0 ? args[0] : "mississippi";
            var words = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "ssip", "ppi", "sipx", "q" };

            var tree = new SuffixTree(Encoding.UTF8.GetBytes(text));
            Console.WriteLine("SuffixTree over \"{0}\":", text);
            foreach (var word in words)
            {
                var result = tree.Search(word);
                Console.WriteLine("  {0,-8} match={1} start={2} length={3}", word, result.IsMatch, result.MatchStart, result.Length);
            }

            Console.WriteLine("Pluralize: {0}", string.Join(", ", new[] { "person", "box", "category", "mouse" }.Select(w => w + " -> " + w.Pluralize())));
            Console.WriteLine("Singularize: {0}", string.Join(", ", new[] { "children", "indices" }.Select(w => w + " -> " + w.Singularize())));

            var greeting = GlobalString.FromTranslations("en-US", "Hello", "fr-FR", "Bonjour");
            var greetingXml = Serialize(greeting);
            Console.WriteLine("GlobalString XML:\n{0}", greetingXml);
            Console.WriteLine("  read back equal: {0}", Deserialize<GlobalString>(greetingXml).Equals(greeting));

            var versionXml = Serialize(new XmlVersion(new Version(2, 5, 1)));
            Console.WriteLine("XmlVersion XML: {0}", versionXml.Replace(Environment.NewLine, " "));
            Console.WriteLine("  read back: {0}", (Version)Deserialize<XmlVersion>(versionXml));

            var set = new ListSet<int>(new[] { 5, 3, 9, 1, 3 });
            Console.WriteLine("ListSet {{{0}}}: contains 9={1}, overlaps {{9,10}}={2}, set-equals {{1,3,5,9,9}}={3}",
                string.Join(",", set), set.Contains(9), set.Overlaps(new[] { 9, 10 }), set.SetEquals(new[] { 1, 3, 5, 9, 9 }));
        }

        private static string Serialize<T>(T value)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return writer.ToString();
        }

        private static T Deserialize<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
