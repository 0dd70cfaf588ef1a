// Stand-in for the QuikGraph.Graphviz package (not served): only the members that
// SuffixTree.ToGraphvizDot calls. ToGraphviz writes the graph in the DOT language, each vertex
// numbered by its place in Vertices, with the label and style the FormatVertex/FormatEdge
// handlers set.
namespace QuikGraph.Graphviz
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using QuikGraph.Graphviz.Dot;

    public static class GraphvizExtensions
    {
        public static string ToGraphviz<TVertex, TEdge>(this IEdgeListGraph<TVertex, TEdge> graph,
            Action<GraphvizAlgorithm<TVertex, TEdge>> initialization)
            where TEdge : IEdge<TVertex>
        {
            if (graph == null) throw new ArgumentNullException("graph");

            var algorithm = new GraphvizAlgorithm<TVertex, TEdge>(graph);
            if (initialization != null) initialization(algorithm);
            return algorithm.Generate();
        }
    }

    public delegate void FormatVertexEventHandler<TVertex>(object sender, FormatVertexEventArgs<TVertex> args);

    public delegate void FormatEdgeAction<TVertex, TEdge>(object sender, FormatEdgeEventArgs<TVertex, TEdge> args)
        where TEdge : IEdge<TVertex>;

    public class FormatVertexEventArgs<TVertex> : EventArgs
    {
        public FormatVertexEventArgs(TVertex vertex, GraphvizVertex vertexFormatter)
        {
            Vertex = vertex;
            VertexFormatter = vertexFormatter;
        }

        public TVertex Vertex { get; private set; }
        public GraphvizVertex VertexFormatter { get; private set; }
    }

    public class FormatEdgeEventArgs<TVertex, TEdge> : EventArgs
        where TEdge : IEdge<TVertex>
    {
        public FormatEdgeEventArgs(TEdge edge, GraphvizEdge edgeFormatter)
        {
            Edge = edge;
            EdgeFormatter = edgeFormatter;
        }

        public TEdge Edge { get; private set; }
        public GraphvizEdge EdgeFormatter { get; private set; }
    }

    public class GraphvizAlgorithm<TVertex, TEdge>
        where TEdge : IEdge<TVertex>
    {
        private readonly IEdgeListGraph<TVertex, TEdge> _graph;

        public GraphvizAlgorithm(IEdgeListGraph<TVertex, TEdge> graph)
        {
            _graph = graph;
        }

        public event FormatVertexEventHandler<TVertex> FormatVertex;
        public event FormatEdgeAction<TVertex, TEdge> FormatEdge;

        public string Generate()
        {
            var ids = new Dictionary<TVertex, int>();
            var dot = new StringBuilder("digraph G {\n");

            foreach (var vertex in _graph.Vertices)
            {
                ids[vertex] = ids.Count;
                var format = new GraphvizVertex();
                if (FormatVertex != null) FormatVertex(this, new FormatVertexEventArgs<TVertex>(vertex, format));
                dot.AppendFormat("{0} [label={1}];\n", ids[vertex], quote(format.Label ?? vertex.ToString()));
            }

            foreach (var edge in _graph.Edges)
            {
                var format = new GraphvizEdge();
                if (FormatEdge != null) FormatEdge(this, new FormatEdgeEventArgs<TVertex, TEdge>(edge, format));

                var attributes = new List<string>();
                if (format.Label.Value != null) attributes.Add("label=" + quote(format.Label.Value));
                if (format.Style != GraphvizEdgeStyle.Unspecified) attributes.Add("style=" + format.Style.ToString().ToLowerInvariant());

                dot.AppendFormat("{0} -> {1}", ids[edge.Source], ids[edge.Target]);
                if (attributes.Count > 0) dot.Append(" [" + string.Join(", ", attributes) + "]");
                dot.Append(";\n");
            }

            return dot.Append("}\n").ToString();
        }

        private static string quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
        }
    }
}

namespace QuikGraph.Graphviz.Dot
{
    public enum GraphvizEdgeStyle
    {
        Unspecified,
        Dashed,
        Dotted,
        Solid,
        Bold,
        Invisible
    }

    public class GraphvizVertex
    {
        public string Label { get; set; }
    }

    public class GraphvizEdgeLabel
    {
        public string Value { get; set; }
    }

    public class GraphvizEdge
    {
        private readonly GraphvizEdgeLabel _label = new GraphvizEdgeLabel();

        public GraphvizEdgeLabel Label
        {
            get { return _label; }
        }

        public GraphvizEdgeStyle Style { get; set; }
    }
}
