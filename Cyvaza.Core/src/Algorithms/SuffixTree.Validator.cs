namespace Cyvaza.Core.Algorithms
{
    using System.Linq;

    public partial class SuffixTree
    {
        private partial class TreeValidator
        {
            /// <summary>
            /// Walks the edges below node depth first, spelling the path in CurrentString: each inner
            /// node records its branch count, and each point of the path that spells a suffix counts
            /// that suffix (at a leaf, or inside the tree when the data has no unique last byte).
            /// </summary>
            private void walkTree( Node node, int depth )
            {
                var edges = _tree.GetEdges( node );
                if( edges == null )
                    return;

                BranchCount[node] = edges.Count;
                foreach( var edge in edges )
                {
                    for( var i = 0; i < edge.Length; i++ )
                    {
                        CurrentString.Add( _tree.Data[edge.FirstPosition + i] );
                        var start = N - CurrentString.Count;
                        if( CurrentString.SequenceEqual( _tree.Data.Skip( start ) ) )
                            GoodSuffixes[start]++;
                    }

                    walkTree( edge.Target, depth + edge.Length );
                    CurrentString.RemoveRange( depth, edge.Length );
                }
            }
        }
    }
}
