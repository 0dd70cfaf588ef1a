namespace Cyvaza.Core.Algorithms
{
    using System.Collections.Generic;

    /// <summary>
    /// A SimpleTrie node: its children by one-character key, and the value stored where a key ends.
    /// </summary>
    public class Node<TValue>
    {
        private readonly Dictionary<string, Node<TValue>> _children = new Dictionary<string, Node<TValue>>();

        public Dictionary<string, Node<TValue>> Children
        {
            get { return _children; }
        }

        public bool HasValue { get; set; }

        public TValue Value { get; set; }
    }
}
