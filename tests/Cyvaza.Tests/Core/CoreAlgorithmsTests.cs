using System.Linq;
using System.Security;
using System.Text;
using Cyvaza.Core;
using Cyvaza.Core.Algorithms;
using Cyvaza.Core.Cryptography;
using Cyvaza.Core.Extensions;
using Cyvaza.Core.Security;
using QuikGraph;
using Xunit;

namespace Cyvaza.Tests.Core
{
    public class CoreAlgorithmsTests
    {
        private static SuffixTree Tree(string text)
        {
            return new SuffixTree(Encoding.UTF8.GetBytes(text));
        }

        [Theory]
        [InlineData("ssip", true, 5, 4)]
        [InlineData("issi", true, 1, 4)]
        [InlineData("ppi", true, 8, 3)]
        [InlineData("sipx", true, 6, 3)]
        [InlineData("q", false, -1, 0)]
        public void SuffixTree_Search_FindsSubstringOfMississippi(string value, bool isMatch, int start, int length)
        {
            var result = Tree("mississippi").Search(value);

            Assert.Equal(isMatch, result.IsMatch);
            Assert.Equal(start, result.MatchStart);
            Assert.Equal(length, result.Length);
        }

        [Fact]
        public void SuffixTree_SearchAt_StartsAtValueOffset()
        {
            var result = Tree("banana").SearchAt(0, Encoding.UTF8.GetBytes("xxnan"), 2);

            Assert.True(result.IsMatch);
            Assert.Equal(2, result.MatchStart);
            Assert.Equal(3, result.Length);
        }

        [Theory]
        [InlineData(2, "ana", 3, 3)]
        [InlineData(4, "ana", 5, 1)]
        [InlineData(1, "ban", -1, 0)]
        public void SuffixTree_SearchAt_FindsMatchesFromIndexOffsetOn(int indexOffset, string value, int start, int length)
        {
            var result = Tree("banana").SearchAt(indexOffset, Encoding.UTF8.GetBytes(value));

            Assert.Equal(length > 0, result.IsMatch);
            Assert.Equal(start, result.MatchStart);
            Assert.Equal(length, result.Length);
        }

        [Fact]
        public void SuffixTree_AsGraph_CountsLeavesAndGivesThemNoOutEdges()
        {
            // banana: the root and the three leaves banana, anana, nana.
            var graph = (IVertexAndEdgeListGraph<SuffixTree.Node, IEdge<SuffixTree.Node>>)Tree("banana");
            var leaves = graph.Vertices.Where(v => v.Id != 0).ToList();

            Assert.Equal(4, graph.VertexCount);
            Assert.Equal(3, leaves.Count);
            Assert.All(leaves, leaf =>
            {
                Assert.True(graph.ContainsVertex(leaf));
                Assert.Equal(0, graph.OutDegree(leaf));
                Assert.True(graph.IsOutEdgesEmpty(leaf));
                Assert.Empty(graph.OutEdges(leaf));
                IEdge<SuffixTree.Node> edge;
                Assert.False(graph.TryGetEdge(leaf, leaf, out edge));
            });
        }

        [Fact]
        public void SuffixTree_ToGraphvizDot_WritesLabelledEdgesAndDottedSuffixLinks()
        {
            var dot = Tree("mississippi").ToGraphvizDot();

            Assert.StartsWith("digraph G {", dot);
            Assert.Contains("[label=\"mississippi\"]", dot);
            Assert.Contains("[label=\"ssippi\"]", dot);
            Assert.Contains("[style=dotted]", dot);
            Assert.Contains("label=\"Root ()\"", dot);
        }

        [Theory]
        [InlineData("89 50 4E 47 0D 0A 1A 0A 00 00 00 0D 49 48 44 52 00", null, "image/png")]
        [InlineData("50 4B 03 04 14 00", "report.DOCX", "application/vnd.openxmlformats-officedocument.wordprocessingml.document")]
        [InlineData("50 4B 03 04 14 00", "report.zip", "application/x-zip-compressed")]
        [InlineData("52 49 46 46 00 00", "clip.avi", "video/x-msvideo")]
        [InlineData("FF D8 FF E0", null, "image/jpeg")]
        [InlineData("25 50 44", null, "application/octet-stream")]
        public void MimeType_GetMimeType_ReadsSignatureAndExtension(string hex, string fileName, string expected)
        {
            var parts = hex.Split(' ');
            var data = new byte[parts.Length];
            for (var i = 0; i < parts.Length; i++) data[i] = System.Convert.ToByte(parts[i], 16);

            Assert.Equal(expected, data.GetMimeType(fileName));
        }

        [Fact]
        public void Sha1_Compute_GivesStandardDigestAndHashEqualsComparesContent()
        {
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Sha1.Compute("abc", Encoding.ASCII).ToString());
            Assert.Equal(Sha1.Compute(Encoding.ASCII.GetBytes("abc")), Sha1.Compute(new System.IO.MemoryStream(Encoding.ASCII.GetBytes("abc"))));
            Assert.True(new byte[] { 1, 2, 3 }.HashEquals(new byte[] { 1, 2, 3 }));
            Assert.False(new byte[] { 1, 2, 3 }.HashEquals(new byte[] { 1, 2, 4 }));
        }

        [Theory]
        [InlineData("a\u0100", "a\u0200")]
        [InlineData("a", "\u0161")]
        public void Passwords_IsMatch_TellsApartSecretsDifferingBeyondAscii(string secret, string candidate)
        {
            Assert.False(Passwords.IsMatch(Secure(secret), Secure(candidate)));
            Assert.True(Passwords.IsMatch(Secure(secret), Secure(secret)));
        }

        private static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text) secure.AppendChar(c);
            return secure;
        }
    }
}
