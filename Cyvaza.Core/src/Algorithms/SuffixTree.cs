/*
 * Builds a suffix tree over a byte array with Ukkonen's online algorithm, answers prefix searches
 * against it, and exposes it through QuikGraph's graph interfaces. The constructor makes the root,
 * then feeds every data position in order to addPrefix. addPrefix moves an ActivePoint, splits
 * edges through Edge.SplitEdge and hangs new leaf edges off the resulting nodes. All edges are
 * kept in one IndexedEdgeGraph keyed by source node and first byte, and Node.GetEdge, SplitEdge,
 * the search and the graph members all go through that shared index. Edge labels are spans of the
 * data array, not copies; ToGraphvizDot and TreeValidator only read the finished tree.
 */
namespace Cyvaza.Core.Algorithms
{
    #region Using Directives
    
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using Cyvaza.Core.Extensions;
    using QuikGraph;
    using QuikGraph.Graphviz;

    #endregion

    /// <summary>
    /// An implementation of a suffix tree based on the Ukkonen algorithm (http://en.wikipedia.org/wiki/Ukkonen%27s_algorithm)
    /// </summary>
    public partial class SuffixTree : IVertexAndEdgeListGraph<SuffixTree.Node, IEdge<SuffixTree.Node>>, IEnumerable<IEdge<SuffixTree.Node>>
    {
        /// <summary>
        /// Shared empty edge collection handed out for nodes that have no entry in the index, such
        /// as leaves, so out-edge queries see an empty set instead of null.
        /// </summary>
        private static readonly ICollection<Edge> NoEdges = new Edge[0];
        /// <summary>
        /// Kept as the caller's array, not a copy; edge labels and searches read from it later, so
        /// its contents must stay unchanged while the tree is used.
        /// </summary>
        private readonly byte[] _data;
        /// <summary>
        /// Holds every tree edge, found by source node and then by the edge's first byte; suffix
        /// links are not stored here.
        /// </summary>
        private readonly IndexedEdgeGraph<int> _graph = new IndexedEdgeGraph<int>();
        /// <summary>
        /// Source of node ids; the root takes 0, which Node.ToString prints as Root.
        /// </summary>
        private int _nextNodeId;

        /// <summary>
        /// Initializes a new instance of <see cref="SuffixTree"/>.
        /// </summary>
        /// <param name="data">The data for which to create a suffix tree.</param>
        public SuffixTree( byte[] data )
        {
            _data = data;
            // The root has to exist before buildTree runs, because buildTree indexes it and
            // ActivePoint starts from tree.Root.
            Root = new Node( this, nextNodeId() );
            
            buildTree();
        }

        /// <summary>
        /// Gets the root <see cref="SuffixTree.Node"/> of the <see cref="SuffixTree"/>.
        /// </summary>
        internal Node Root { get; private set; }

        /// <summary>
        /// The explicit QuikGraph members below forward to the index; edge and vertex counts are
        /// found by enumerating it on each call.
        /// </summary>
        bool IEdgeSet<Node, IEdge<Node>>.IsEdgesEmpty
        {
            get
            {
                return _graph.EdgeCount == 0;
            }
        }

        int IEdgeSet<Node, IEdge<Node>>.EdgeCount
        {
            get
            {
                return _graph.EdgeCount;
            }
        }

        IEnumerable<IEdge<Node>> IEdgeSet<Node, IEdge<Node>>.Edges
        {
            get
            {
                return Edges;
            }
        }

        bool IGraph<Node, IEdge<Node>>.IsDirected
        {
            get
            {
                return true;
            }
        }

        bool IGraph<Node, IEdge<Node>>.AllowParallelEdges
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Never true after construction, since buildTree adds the root even for empty data.
        /// </summary>
        bool IVertexSet<Node>.IsVerticesEmpty
        {
            get
            {
                return _graph.NodeCount == 0;
            }
        }

        int IVertexSet<Node>.VertexCount
        {
            get
            {
                return _graph.NodeCount;
            }
        }

        /// <summary>
        /// The array given to the constructor; ActivePoint, Edge and TreeValidator read labels and
        /// lengths from it.
        /// </summary>
        internal byte[] Data
        {
            get
            {
                return _data;
            }
        }

        protected int NodeCount
        {
            get
            {
                return _graph.NodeCount;
            }
        }

        protected IEnumerable<Node> Nodes
        {
            get
            {
                return _graph.Nodes;
            }
        }

        [DebuggerBrowsable( DebuggerBrowsableState.RootHidden )]
        protected IEnumerable<IEdge<Node>> Edges
        {
            get
            {
                return _graph.Edges;
            }
        }

        IEnumerable<Node> IVertexSet<Node>.Vertices
        {
            get
            {
                return _graph.Nodes;
            }
        }

        /// <summary>
        /// Searches the <see cref="SuffixTree"/> using the specified <paramref name="value">search value</paramref>
        /// and, if not <see langword="null"/>, the specified <paramref name="encoding">encoding</paramref>.
        /// </summary>
        /// <param name="value">The value to find in the tree.</param>
        /// <param name="encoding">The encoding to use on the <paramref name="value"/>. Use <see langword="null"/> for the default, which is <see cref="Encoding.UTF8"/>.</param>
        /// <param name="valueOffset">(Optional) The offset at which to start the search.</param>
        /// <returns>
        /// A <see cref="SuffixSearchResult"/> summarizing the search. If the value was not found,
        /// the result will not <see cref="SuffixSearchResult.Found">found</see> and the <see cref="SuffixSearchResult.Index"/>
        /// and <see cref="SuffixSearchResult.Length">length</see> will both be zero.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">The <paramref name="value"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">The <paramref name="valueOffset"/> is less than zero.</exception>
        public SuffixSearchResult Search( string value, Encoding encoding = null, int valueOffset = 0 )
        {
            if( value == null ) throw new System.ArgumentNullException( "value" );

            // A null encoding falls back to UTF-8 before the string is turned into bytes for the
            // byte search.
            encoding = encoding ?? Encoding.UTF8;

            return Search( encoding.GetBytes( value ), valueOffset );
        }

        public SuffixSearchResult SearchAt( int indexOffset, byte[] value, int valueOffset = 0 )
        {
            if( value == null ) throw new System.ArgumentNullException( "value" );
            if( valueOffset < 0 ) throw new System.ArgumentOutOfRangeException( "valueOffset", valueOffset, "Parameter must be zero or greater." );

            // Only matches that start at indexOffset or later count: the search runs on a tree of the
            // data from there on, and the index found is moved on by indexOffset.
            if( indexOffset > 0 )
            {
                // A positive offset builds a separate tree over the bytes from indexOffset to the
                // end on every call, and searches that tree with offset zero.
                var tail = new SuffixTree( _data.Skip( indexOffset ).ToArray() ).SearchAt( 0, value, valueOffset );
                // Only a match is shifted: its start is in tail coordinates, so indexOffset is
                // added back, and a non-match is returned as is. For example, a match at 2 in a
                // tail that starts at 5 reports 7.
                return tail.IsMatch ? SuffixSearchResult.Match( tail.MatchStart + indexOffset, tail.Length ) : tail;
            }

            // An empty search value counts as a match of length zero at index 0 and never touches
            // the tree.
            if( value.Length == 0 )
                return SuffixSearchResult.Match( 0, 0 );

            // The walk starts at the root; resultLength counts search bytes matched so far, and
            // resultIndex is where in the data that matched run begins.
            var activeNode = Root;
            var resultIndex = 0;
            var resultLength = 0;
            bool finished = false;
            
            while( !finished )
            {
                // Edges are found by their first byte, so the byte after the part already matched
                // picks at most one edge to follow.
                var edge = activeNode.GetEdge( value[valueOffset + resultLength] );
                
                // no match, we are done!
                if( edge == null )
                {
                    // No edge begins with the next byte, so the match stops at the node reached;
                    // at the root this means nothing matched.
                    finished = true;
                    continue;
                }

                // The code takes the matched run to sit in the data just before this edge's label,
                // so the start is FirstPosition minus the bytes already matched. With 2 bytes
                // matched and an edge at position 9, the match starts at 7.
                resultIndex = edge.FirstPosition - resultLength;

                // Compares the remaining search bytes with this edge's label, starting at the
                // first search byte not yet matched.
                var result = edge.GetMatch( value, valueOffset + resultLength );

                resultLength += result.MatchLength;

                switch( result.ResultKind )
                {
                    // match ended within the edge; we are done
                    case MatchResultKind.WithinEdge:
                        finished = true;
                        continue; // not really needed, but whatever
                    // match ended in stopped at end of an edge
                    case MatchResultKind.PastEdge:
                        // end of edge is also end of search value: we are done
                        if( resultLength == value.Length )
                        {
                            finished = true;
                            continue; // not really needed, but whatever
                        }
                        break;
                    // MatchResultKind.Unknown, the enum's default value, is not a result GetMatch
                    // produces; any such value aborts the search.
                    default:
                        throw new System.ArgumentOutOfRangeException();
                }

                // The whole edge matched and search bytes remain, so the walk continues from the
                // edge's target node.
                activeNode = edge.Target;
            }

            // A partial match is still reported as a match with the shorter length, so callers
            // compare Length with the search length to tell a full hit. A 5-byte search whose
            // first 3 bytes occur in the data gives a match of length 3. Only a missing edge for
            // the first searched byte gives NonMatch, because any edge found matches at least its
            // first byte.
            return resultLength > 0
                       ? SuffixSearchResult.Match( resultIndex, resultLength )
                       : SuffixSearchResult.NonMatch();
        }

        public SuffixSearchResult Search( byte[] value, int valueOffset = 0 )
        {
            // Searches the whole data; the same as SearchAt with an index offset of zero.
            return SearchAt( 0, value, valueOffset );
        }

        public string ToGraphvizDot()
        {
            // Copies the tree edges into a separate adjacency graph, so suffix links can be added
            // for drawing without touching the tree's own index.
            var clone = this.ToAdjacencyGraph<Node, IEdge<Node>>( false );
            // Each node in the copy that has a suffix link becomes the source of a SuffixEdge to
            // the linked node.
            var suffixEdges = clone.Vertices.Where( n => n.SuffixNode != null )
                                   .Select( n => new SuffixEdge( this, n, n.SuffixNode ) )
                                   .ToArray();

            foreach( var e in suffixEdges )
            {
                clone.AddEdge( e );
            }

            var graph = clone.ToGraphviz( init =>
                                              {
                                                  // Vertices are labelled with Node.ToString, which
                                                  // shows the id and the recorded positions.
                                                  init.FormatVertex += ( s, a ) => a.VertexFormatter.Label =
                                                                                   a.Vertex.ToString();
                                                  init.FormatEdge += ( s, a ) =>
                                                                         {
                                                                             // Suffix links are drawn dotted and unlabelled; tree
                                                                             // edges get their label bytes as text.
                                                                             if( a.Edge is SuffixEdge )
                                                                             {
                                                                                 a.EdgeFormatter.Style = QuikGraph.Graphviz.Dot.GraphvizEdgeStyle.Dotted;
                                                                                 return;
                                                                             }

                                                                             a.EdgeFormatter.Label.Value =
                                                                                a.Edge.ToString();
                                                                         };
                                              }
                );

            return graph;
        }

        internal ISuffixTreeValidator CreateDefaultValidator()
        {
            // The validator collects problems in its Errors list instead of throwing.
            return new TreeValidator( this );
        }

        bool IEdgeSet<Node, IEdge<Node>>.ContainsEdge( IEdge<Node> edge )
        {
            // The cast accepts only Edge instances, and any other IEdge makes it throw. Equality
            // uses Edge.Equals, which compares first position and source.
            return _graph.ContainsEdge( (Edge)edge );
        }

        bool IImplicitVertexSet<Node>.ContainsVertex( Node vertex )
        {
            return _graph.ContainsVertex( vertex );
        }

        bool IImplicitGraph<Node, IEdge<Node>>.IsOutEdgesEmpty( Node v )
        {
            // GetEdges returns null for leaves, which have no entry in the index; here and in the
            // other out edge members a leaf gets the empty set instead.
            return !( GetEdges( v ) ?? NoEdges ).Any();
        }

        int IImplicitGraph<Node, IEdge<Node>>.OutDegree( Node v )
        {
            var edges = GetEdges( v ) ?? NoEdges;
            return edges.Count;
        }

        IEnumerable<IEdge<Node>> IImplicitGraph<Node, IEdge<Node>>.OutEdges( Node v )
        {
            return GetEdges( v ) ?? NoEdges;
        }

        bool IImplicitGraph<Node, IEdge<Node>>.TryGetOutEdges( Node v, out IEnumerable<IEdge<Node>> edges )
        {
            edges = GetEdges( v ) ?? ( _graph.ContainsVertex( v ) ? NoEdges : null );
            // False only for a node that is not in this tree.
            return edges != null;
        }

        IEdge<Node> IImplicitGraph<Node, IEdge<Node>>.OutEdge( Node v, int index )
        {
            if( v == null ) throw new System.ArgumentNullException( "v" );
            if( index < 0 ) throw new System.ArgumentOutOfRangeException( "index", index, "Must be zero or greater." );

            // ElementAt throws ArgumentOutOfRangeException when index is at or past the node's out
            // degree; the order follows the dictionary's enumeration.
            var edges = GetEdges( v ) ?? NoEdges;
            return edges.ElementAt( index );
        }

        bool IIncidenceGraph<Node, IEdge<Node>>.ContainsEdge( Node source, Node target )
        {
            var edges = GetEdges( source ) ?? NoEdges;
            return edges.Any( e => e.Target == target );
        }

        bool IIncidenceGraph<Node, IEdge<Node>>.TryGetEdges( Node source, Node target, out IEnumerable<IEdge<Node>> edges )
        {
            // Where is lazy: Any runs the filter here, and the caller's enumeration runs it again
            // over the live edge collection.
            edges = ( GetEdges( source ) ?? NoEdges ).Where( e => e.Target == target );

            if( !edges.Any() )
            {
                edges = null;
                return false;
            }

            return true;
        }

        bool IIncidenceGraph<Node, IEdge<Node>>.TryGetEdge( Node source, Node target, out IEdge<Node> edge )
        {
            edge = null;

            IEnumerable<IEdge<Node>> edges;
            if( !( (IIncidenceGraph<Node, IEdge<Node>>)this ).TryGetEdges( source, target, out edges ) )
                return false;

            // TryGetEdges returned true, so there is at least one edge and First cannot fail.
            edge = edges.First();
            return true;
        }

        IEnumerator<IEdge<Node>> IEnumerable<IEdge<Node>>.GetEnumerator()
        {
            return Edges.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ( (IEnumerable<IEdge<Node>>)this ).GetEnumerator();
        }

        internal Edge GetEdge( Node node, int startValue )
        {
            // Returns null when the node has no index entry, as for a leaf, or when no edge starts
            // with startValue.
            return _graph.GetEdge( node, startValue );
        }

        internal Node CreateNode( params int[] positions )
        {
            return CreateNode( (IEnumerable<int>)positions );
        }

        internal Node CreateNode( IEnumerable<int> positions )
        {
            // Each node gets the next id, and the given positions are copied into the node's own
            // set.
            return new Node( this, nextNodeId(), positions );
        }

        internal void RemoveEdge( Edge edge )
        {
            // The key is the edge's first byte; an edge that is not in the index is ignored.
            _graph.RemoveEdge( edge, e => e.StartValue );
        }

        internal ICollection<Edge> GetEdges( Node node )
        {
            return _graph.GetEdges( node );
        }

        internal void AddEdge( Edge edge )
        {
            // Creates the source's dictionary on first use; adding a second edge with the same
            // source and first byte throws from Dictionary.Add.
            _graph.AddSourceNodeAndEdge( edge, e => e.StartValue );
        }

        private void buildTree()
        {
            // The root gets an index entry up front, so it is found as a vertex before it has
            // edges, even for empty data.
            _graph.AddVertex( Root );

            // One active point is carried across all phases; it tracks the node and data span
            // where the next extension happens.
            var active = new ActivePoint( this );

            // One phase per data position, in order; each phase works on the tree built from all
            // earlier bytes, and empty data leaves only the root.
            for( int position = 0; position < _data.Length; position++ )
            {
                addPrefix( active, position );
            }

            // clean up all the nodes that we added positions to while we were in extension step
            Nodes.Iter( n => n.TrimExcess() );
        }

        /// <summary>
        /// Runs one Ukkonen phase for the byte at position. Each pass either finds the byte already
        /// present after the active point and stops, or adds a leaf edge for it from the active
        /// node or from a node made by splitting the active edge. It then moves the active point to
        /// the next shorter suffix, by following the suffix link or by dropping a byte from the
        /// span at the root. The node used in one pass gets a suffix link to the node used by the
        /// next, unless either is the root. At the end the span grows by the new byte.
        /// </summary>
        private void addPrefix( ActivePoint active, int position )
        {
            // lastAdded is the node the previous pass branched from; current is the node this pass
            // branches from.
            Node lastAdded = null;
            Node current = null;

            while( true )
            {
                current = active.OriginNode;

                Edge edge;
                var currentValue = _data[position];

                if( active.IsOnExplicitNode )
                {
                    // On a node, the extension is already present if an edge starts with the
                    // current byte.
                    edge = active.OriginNode.GetEdge( currentValue );
                    
                    if( edge != null )
                    {
                        // The position is recorded on that edge's target and the phase ends, since
                        // every shorter suffix also already continues with this byte.
                        edge.Target.AddPositions( position );
                        break;
                    }
                }
                else
                {
                    // Inside an edge, the active span's first byte picks the edge, and the byte
                    // just past the span on that edge decides.
                    var activeValue = _data[active.Start];
                    edge = active.OriginNode.GetEdge( activeValue );
                        // we know this isn't null because it's an implicit node
                    var positionAfterActive = edge.FirstPosition + active.SpanLength;
                    // For example, an edge at position 4 with a span of 2 bytes gives the byte at
                    // data position 6.
                    var valueAfterActive = _data[positionAfterActive];

                    if( valueAfterActive == currentValue )
                    {
                        // The byte already follows the span, so the phase ends; the position is
                        // recorded on the target of the root's edge for this byte, not on the
                        // active edge's target.
                        var rootEdge = Root.GetEdge( valueAfterActive );
                        rootEdge.Target.AddPositions( position );
                        break;
                    }

                    // The byte differs, so the edge is split at the end of the span, and the new
                    // internal node becomes the branch point.
                    current = edge.SplitEdge( active );
                }
                

                // The new leaf's label runs from this position to the end of the data: position 3
                // in 10 bytes gives length 7. The leaf records this position.
                var newEdge = new Edge( this, position, _data.Length - position, current, CreateNode( position ) );
                _graph.AddSourceNodeAndEdge( newEdge, e => e.StartValue );
                
                // Links the node used by the previous pass to this one; links from or to the root
                // are not stored, since a missing link already falls back to the root below.
                if( lastAdded != null && lastAdded != Root && current != Root ) 
                {
                    lastAdded.SuffixNode = current;
                }
                
                lastAdded = current;

                // At the root, the next shorter suffix is reached by dropping the span's first
                // byte; elsewhere it is reached by following the suffix link, or by going to the
                // root when there is none.
                if( active.OriginNode == Root )
                {
                    active.AdvanceStart();
                }
                else
                {
                    active.OriginNode = active.OriginNode.SuffixNode ?? Root;
                }

                // Following a link or shortening the span can leave the span running past whole
                // edges, so Canonize moves the point down before the next pass.
                active.Canonize();
              
            }

            // The pass that ended the phase still links the last node used to the current node.
            if( lastAdded != null && lastAdded != Root && current != Root )
            {
                lastAdded.SuffixNode = current;
            }

            // The span now includes this phase's byte, ready for the next phase, and Canonize
            // moves the point down again so that phase starts from the deepest node above it.
            active.AdvanceStop();
            active.Canonize();

        }

        private int nextNodeId()
        {
            return _nextNodeId++;
        }

        /// <summary>
        /// The point where the next extension happens: OriginNode plus the data span Start..Stop
        /// read downward from it. An empty span, with Start greater than Stop, means the point is
        /// on OriginNode itself; otherwise it lies inside the edge from OriginNode that starts with
        /// the byte at Start.
        /// </summary>
        internal class ActivePoint
        {
            [DebuggerBrowsable( DebuggerBrowsableState.Never )]
            private readonly byte[] _data;

            [DebuggerBrowsable( DebuggerBrowsableState.Never )]
            private Node _root;


            internal ActivePoint( SuffixTree tree )
            {
                if( tree == null ) throw new System.ArgumentNullException( "tree" );

                _root = tree.Root;
                _data = tree.Data;

                OriginNode = _root;
                Start = 0;
                // Start 0 and Stop -1 make an empty span at the root before any byte is added.
                Stop = -1;

            }

            internal bool IsOnExplicitNode
            {
                get
                {
                    return Start > Stop;
                }
            }

            internal int Start { get; private set; }

            internal int Stop { get; private set; }

            // ActiveNode
            internal Node OriginNode { get; set; }

            /// <summary>
            /// Number of bytes in the span: Start 3 and Stop 5 give 3, and an empty span gives 0 or
            /// less.
            /// </summary>
            internal int SpanLength
            {
                get
                {
                    return Stop - Start + 1;
                }
            }

            public override string ToString()
            {
                return string.Format( "({0}, {1}, {2})", OriginNode, Start, Stop );
            }

            /// <summary>
            /// Used at the root to drop the first byte of the span, moving to the next shorter
            /// suffix.
            /// </summary>
            internal void AdvanceStart()
            {
                Start++;
            }

            /// <summary>
            /// Grows the span by one byte at the end of each phase.
            /// </summary>
            internal void AdvanceStop()
            {
                Stop++;
            }

            /// <summary>
            /// Moves the point down past every edge the span fully covers, so OriginNode is the
            /// deepest node above the point. A 5-byte span over a first edge of length 3 moves
            /// Start on by 3 to that edge's target, leaving 2 bytes. If the next edge is 4 long,
            /// the point stays 2 bytes into it; if it is exactly 2 long, it is skipped too and the
            /// point lands on its target.
            /// </summary>
            internal void Canonize()
            {
                if( IsOnExplicitNode )
                    return;

                var node = OriginNode;
                var value = _data[Start];
                var edge = node.GetEdge( value );
                // edgeLength is the index of the edge's last byte, so the loop runs while the edge
                // is no longer than the span.
                var edgeLength = edge == null ? 0 : edge.Length - 1;

                while( edgeLength < SpanLength )
                {
                    Start = Start + edgeLength + 1;
                    // With no edge for the span's first byte, each pass consumes one byte and
                    // returns to the root until the span is empty.
                    OriginNode = edge == null ? _root : edge.Target;

                    // Only a non-empty span needs the next edge; once the span is empty,
                    // SpanLength drops to zero or below and the loop ends.
                    if( Start <= Stop && edge != null )
                    {
                        edge = edge.Target.GetEdge( _data[Start] );
                        edgeLength = edge == null ? 0 : edge.Length - 1;
                    }
                }
            }


        }

        /// <summary>
        /// Edge store for the tree: each source node maps to a dictionary of its out edges, keyed
        /// by an index value, here the edge's first byte. Only nodes added as vertices or having
        /// out edges get an entry, so leaves are found through their parents' edges.
        /// </summary>
        private class IndexedEdgeGraph<TIndex>
        {
            private readonly Dictionary<Node, Dictionary<TIndex, Edge>> _index =
                new Dictionary<Node, Dictionary<TIndex, Edge>>();

            /// <summary>
            /// Yields each indexed node, followed by those of its children that have no entry, the
            /// leaves.
            /// </summary>
            public IEnumerable<Node> Nodes
            {
                get
                {
                    foreach( var kvp in _index )
                    {
                        yield return kvp.Key;

                        if( kvp.Value == null )
                            continue;

                        var leaves = from outEdge in kvp.Value
                                     let target = outEdge.Value.Target
                                     where !_index.ContainsKey( target )
                                     select target;

                        foreach( var leaf in leaves )
                        {
                            yield return leaf;
                        }
                    }
                }
            }
                 
            public int NodeCount
            {
                get
                {
                    // Counts the Nodes enumeration, so leaves, which have no out edge dictionary,
                    // are included.
                    return Nodes.Count();
                }
            }


            /// <summary>
            /// Flattens every source's dictionary, computed anew on each enumeration.
            /// </summary>
            public IEnumerable<Edge> Edges
            {
                get
                {
                    return from d in _index.Values
                           from v in d.Values
                           select v;
                }
            }

            public int EdgeCount
            {
                get
                {
                    return Edges.Count();
                }
            }

            public void AddSourceNodeAndEdge( Edge edge, Func<Edge, TIndex> indexer )
            {
                Dictionary<TIndex, Edge> dict;

                if( !_index.TryGetValue( edge.Source, out dict ) )
                {
                    dict = new Dictionary<TIndex, Edge>();
                    _index.Add( edge.Source, dict );
                }

                dict.Add( indexer( edge ), edge );
            }


            public Edge GetEdge( Node node, TIndex indexValue )
            {
                Dictionary<TIndex, Edge> edges;

                if( !_index.TryGetValue( node, out edges ) )
                    return null;

                Edge result;
                if( edges.TryGetValue( indexValue, out result ) )
                {
                    return result;
                }

                return null;
            }

            /// <summary>
            /// Returns false if the source has no entry or no edge under that key; only the key is
            /// looked up, and the edge object itself is not compared.
            /// </summary>
            public bool RemoveEdge( Edge edge, Func<Edge, TIndex> indexer )
            {
                Dictionary<TIndex, Edge> dict;

                return _index.TryGetValue( edge.Source, out dict ) && dict.Remove( indexer( edge ) );
            }

            /// <summary>
            /// Throws if the node already has an entry.
            /// </summary>
            public void AddVertex( Node node )
            {
                _index.Add( node, new Dictionary<TIndex, Edge>() );
            }

            /// <summary>
            /// Returns the dictionary's live values view, so later adds and removes show through;
            /// returns null for nodes without an entry.
            /// </summary>
            public ICollection<Edge> GetEdges( Node node )
            {
                Dictionary<TIndex, Edge> edges;

                if( _index.TryGetValue( node, out edges ) )
                    return edges.Values;

                return null;
            }


            public bool ContainsVertex( Node node )
            {
                // Leaves have no entry in the index, so they are looked for among the Nodes.
                return _index.ContainsKey( node ) || Nodes.Contains( node );
            }

            /// <summary>
            /// Looks only under the edge's source and matches by Edge.Equals.
            /// </summary>
            public bool ContainsEdge( Edge edge )
            {
                var edges = GetEdges( edge.Source );
                return edges != null && edges.Any( e => Equals( e, edge ) );
            }
        }

        /// <summary>
        /// Source and target shared by tree edges and drawn suffix links; none of tree, source or
        /// target may be null.
        /// </summary>
        internal class EdgeBase : IEdge<Node>
        {
            public EdgeBase( SuffixTree tree, Node source, Node target )
            {
                if( tree == null ) throw new System.ArgumentNullException( "tree" );
                if( source == null ) throw new System.ArgumentNullException( "source" );
                if( target == null ) throw new System.ArgumentNullException( "target" );

                Tree = tree;
                Source = source;
                Target = target;
            }

            public SuffixTree Tree { get; private set; }

            public Node Source { get; private set; }

            /// <summary>
            /// Settable by subclasses, so SplitEdge can point an existing edge at a new node.
            /// </summary>
            public Node Target { get; protected set; }
        }

        /// <summary>
        /// Result of comparing search bytes with one edge label: how many bytes matched, and
        /// whether the match stopped inside the edge or ran past its end.
        /// </summary>
        internal struct MatchResult
        {
            private readonly MatchResultKind _resultKind;
            private readonly int _matchLength;

            public MatchResult( MatchResultKind resultKind, int matchLength )
            {
                _resultKind = resultKind;
                _matchLength = matchLength;
            }

            public MatchResultKind ResultKind
            {
                get
                {
                    return _resultKind;
                }
            }

            public int MatchLength
            {
                get
                {
                    return _matchLength;
                }
            }
        }

        internal enum MatchResultKind
        {
            /// <summary>
            /// Default value; GetMatch never returns it.
            /// </summary>
            Unknown = 0,
            WithinEdge,
            PastEdge
        }

        /// <summary>
        /// A tree edge whose label is Length bytes of the tree data starting at FirstPosition. The
        /// label's first byte is its key in the index, and equality and hashing use only
        /// FirstPosition and Source. An edge therefore keeps its identity and key when SplitEdge
        /// shortens and retargets it.
        /// </summary>
        internal class Edge : EdgeBase, System.IEquatable<Edge>
        {
            public Edge( SuffixTree tree, int firstPosition, int length, Node start, Node end )
                : base( tree, start, end )
            {
                if( tree == null ) throw new System.ArgumentNullException( "tree" );
                if( start == null ) throw new System.ArgumentNullException( "start" );
                if( end == null ) throw new System.ArgumentNullException( "end" );
                // Every label has at least one byte, so StartValue always has a byte to read.
                if( length <= 0 ) throw new System.ArgumentOutOfRangeException( "length", length, "Must be greater than zero" );

                FirstPosition = firstPosition;
                Length = length;
            }

            public int FirstPosition { get; private set; }

            public int Length { get; private set; }

            /// <summary>
            /// The first label byte, used as the index key under the source node.
            /// </summary>
            public int StartValue
            {
                get
                {
                    return Tree.Data[FirstPosition];
                }
            }

            public static bool operator ==( Edge left, Edge right )
            {
                // Goes through object.Equals, so two nulls are equal and a null against an edge is
                // not.
                return Equals( left, right );
            }

            public static bool operator !=( Edge left, Edge right )
            {
                return !Equals( left, right );
            }

            public override string ToString()
            {
                // Shows the label bytes as text through PrintSequence.
                return string.Format( "{0}", Length < 0 ? "" : Tree.Data.Substring( FirstPosition,
                                                        Length ).PrintSequence(  asString: true ) );
            }

            public bool Equals( Edge other )
            {
                if( ReferenceEquals( null, other ) ) return false;
                if( ReferenceEquals( this, other ) ) return true;
                return FirstPosition == other.FirstPosition && Equals( other.Source, Source );
            }

            public override bool Equals( object obj )
            {
                if( ReferenceEquals( null, obj ) ) return false;
                if( ReferenceEquals( this, obj ) ) return true;
                return Equals( obj as Edge );
            }

            /// <summary>
            /// Combines the same two fields Equals compares, so equal edges hash alike; unchecked
            /// lets the multiplication wrap.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hashCode = FirstPosition.GetHashCode();
                    hashCode = ( hashCode * 397 ) ^ ( Source != null ? Source.GetHashCode() : 0 );
                    return hashCode;
                }
            }

            /// <summary>
            /// Compares search bytes from offset with the label, up to the shorter of the two. A
            /// mismatch at pos gives WithinEdge with pos bytes matched. Without a mismatch, it
            /// gives WithinEdge with searchLength when the search ran out first or together with
            /// the label, and PastEdge with Length when the label ran out first. A 4-byte label
            /// gives PastEdge 4 against 6 matching bytes, WithinEdge 3 against 3, and WithinEdge 1
            /// when the second byte differs.
            /// </summary>
            internal MatchResult GetMatch( byte[] search, int offset = 0, int searchLength = -1 )
            {
                // A negative searchLength means the rest of the search array from offset.
                if( searchLength < 0 ) searchLength = search.Length - offset;
                int pos;

                for( pos = 0; pos < System.Math.Min( searchLength, Length ); pos++ )
                {
                    var searchValue = search[offset + pos];
                    var nodeValue = Tree.Data[FirstPosition + pos];

                    if( !nodeValue.Equals( searchValue ) )
                    {
                        return new MatchResult( MatchResultKind.WithinEdge, pos );
                    }
                }

                // if stopped at end of search value, we are within the edge
                // if previous loop terminated without stopping early, i.e. search value is longer than edge length,
                // we are past the edge
                return pos == searchLength ? new MatchResult( MatchResultKind.WithinEdge, pos ) : new MatchResult( MatchResultKind.PastEdge, pos );
            }

            /// <summary>
            /// Splits this edge where the active span ends and inserts a new node. This edge keeps
            /// its first SpanLength bytes and now ends at the new node, and a new edge carries the
            /// rest to the old target. An edge at 2 of length 5 with a 2-byte span becomes an edge
            /// at 2 of length 2 plus an edge at 4 of length 3. Returns the new node, from which
            /// addPrefix branches the new leaf.
            /// </summary>
            internal Node SplitEdge( ActivePoint active )
            {
                // The split point must lie strictly inside the edge, which a one-byte edge cannot
                // offer.
                if( Length <= 1 )
                {
                    throw new System.InvalidOperationException( "Can't split edge with length 1." );
                }

                // remove the old edge/node
                // (we are going to insert a new node between)
                Tree.RemoveEdge( this );

                var originalLength = Length;
                var resultLength = active.SpanLength;
                var remainingStartIndex = FirstPosition + resultLength;
                var remainingLength = originalLength - resultLength;
                var oldTarget = Target;
                // The new node starts with a copy of the old target's positions.
                var newTarget = Tree.CreateNode( oldTarget.Positions );

                // The old target keeps only the start position of its shortened label.
                oldTarget.ReplacePositionsWith( remainingStartIndex );

                // the new node links to the active node, unless that is the root
                newTarget.SuffixNode = ( active.OriginNode == Tree.Root ) ? null : active.OriginNode;

                // create the new edge representing the remaining part,
                // from the end of the span to the old target
                var newEdge = new Edge( Tree, remainingStartIndex, remainingLength, newTarget, oldTarget );

                // this edge becomes the substring that matches all the way up to the new node
                Length = resultLength;
                Target = newTarget;

                // save this edge and the new edge representing the leftover part
                Tree.AddEdge( this );
                // This edge keeps its first byte and source, so it returns under its old key; the
                // new edge is indexed under the new node.
                Tree.AddEdge( newEdge );

                // If the old target already has an out edge starting with the lower label's first
                // byte, that edge's target's positions are added to the old target as well.
                var remainder = oldTarget.GetEdge( newEdge.StartValue );
                if( remainder != null )
                {
                    var leftOvers = remainder.Target.Positions;
                    oldTarget.AddPositions( leftOvers );
                }

                return newTarget;
            }
        }

        /// <summary>
        /// A tree node: an id, a set of recorded data positions and an optional suffix link. Its
        /// out edges live in the tree's index, not in the node, so every edge query goes through
        /// the owning tree.
        /// </summary>
        public class Node
        {
            private readonly SuffixTree _tree;
            private readonly HashSet<int> _positions = new HashSet<int>();
        
            internal Node( SuffixTree tree, int id, IEnumerable<int> positions = null )
            {
                Id = id;
                positions = positions ?? Enumerable.Empty<int>();
                AddPositions( positions );
                _tree = tree;
            }

            public int Id { get; private set; }

            // the node we link to when we need to create a new suffix
            internal Node SuffixNode { get; set; }

            /// <summary>
            /// Null for a node with no index entry, such as a leaf.
            /// </summary>
            internal IEnumerable<Edge> Edges
            {
                get
                {
                    return _tree.GetEdges( this );
                }
            }

            /// <summary>
            /// The live set, not a copy; SplitEdge passes it to CreateNode, which copies it into
            /// the new node.
            /// </summary>
            internal ISet<int> Positions
            {
                get
                {
                    return _positions;
                }
            }

            public override string ToString()
            {
                // Id 0 is shown as Root; positions are listed comma-separated.
                return "{0} ({1})".ToFormat( Id == 0 ? "Root" : (object)Id, _positions.PrintAsCsv() );
            }

            internal void AddPositions( params int[] positions )
            {
                AddPositions( (IEnumerable<int>)positions );
            }

            internal void AddPositions( IEnumerable<int> positions )
            {
                // Union, so positions already present are not added twice.
                _positions.UnionWith( positions );
            }

            /// <summary>
            /// Drops all recorded positions before adding the new ones.
            /// </summary>
            internal void ReplacePositionsWith( params int[] positions )
            {
                _positions.Clear();
                _positions.UnionWith( positions );
            }

            /// <summary>
            /// Shrinks the set's storage; buildTree calls it on every node once construction is
            /// done.
            /// </summary>
            internal void TrimExcess()
            {
                _positions.TrimExcess();
            }

            /// <summary>
            /// Returns null when this node has no index entry or no edge starts with startValue.
            /// </summary>
            internal Edge GetEdge( int startValue )
            {
                return _tree.GetEdge( this, startValue );
            }
        }

        /// <summary>
        /// A suffix link shown as an edge in ToGraphvizDot only; it never enters the tree's index.
        /// </summary>
        private class SuffixEdge : EdgeBase
        {
            public SuffixEdge( SuffixTree tree, Node start, Node end )
                : base( tree, start, end )
            {
            }
        }

        private partial class TreeValidator : ISuffixTreeValidator
        {
            /// <summary>
            /// The tree under check, and the problems found, gathered as exceptions rather than
            /// thrown.
            /// </summary>
            private readonly SuffixTree _tree;
            private readonly List<Exception> _errors = new List<Exception>();

            public TreeValidator( SuffixTree tree )
            {
                _tree = tree;
                // One counter per data position, and every node starts with a branch count of -1,
                // the leaf mark.
                CurrentString = new List<byte>( tree.Data.Length );
                GoodSuffixes = new int[_tree.Data.Length];
                BranchCount = new Dictionary<Node, int>();

                foreach( var n in _tree.Nodes )
                {
                    BranchCount[n] = -1;
                }
            }

            private int N
            {
                get
                {
                    return _tree.Data.Length;
                }
            }

            private int[] GoodSuffixes { get; set; }

            // -1 (leaf) or count of branches
            private Dictionary<Node, int> BranchCount { get; set; }

            private List<byte> CurrentString { get; set; }

            /// <summary>
            /// A read-only view over the same list, so it also shows errors added by later Validate
            /// calls.
            /// </summary>
            public IEnumerable<Exception> Errors
            {
                get
                {
                    return _errors.AsReadOnly();
                }
            }

            /// <summary>
            /// After walkTree from the root at depth 0, checks the per-suffix counters and the
            /// per-node branch counts.
            /// </summary>
            public void Validate()
            {
                walkTree( _tree.Root, 0 );

                int i;
                for( i = 0; i < N; i++ )
                {
                    // Each suffix must be counted exactly once; a count of 0 or 2 both produce an
                    // error naming the suffix index.
                    if( GoodSuffixes[i] != 1 )
                    {
                        _errors.Add( new Exception( "Suffix " + i + " count wrong!" ) );
                    }
                }

                var totalLeaf = 0;
                var totalInner = 0;
                foreach( var n in _tree.Nodes )
                {
                    var c = BranchCount[n];
                    // A count of 0 marks a node as neither leaf (-1) nor internal (positive) and
                    // is an error; the other counts are tallied.
                    if( c == 0 )
                    {
                        _errors.Add( new Exception( "Logic error on node " + n + ", not a leaf or internal node!\n" ) );
                    }
                    else if( c == -1 )
                        totalLeaf++;
                    else
                    {
                        totalInner += c;
                    }
                }
            }
        }
    }
}
