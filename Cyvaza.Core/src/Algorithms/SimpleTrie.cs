/*
 * A byte-keyed prefix tree. Each byte of a key becomes a one-character string that names a child
 * of the current node, so a key is a path from the shared root node, and its value sits on the
 * node where that path ends. Insert builds the path and creates any missing nodes.
 * FindFirstValueFor and FindValueFor walk the same path over an input and differ in which node
 * along it they report, while GetValues walks the whole tree depth first. The root is the only
 * state, and every method reads or changes it in place without any locking.
 */
namespace Cyvaza.Core.Algorithms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// http://www.devx.com/tips/Tip/41605
    /// </summary>
    /// <typeparam name="TValue"></typeparam>
    public class SimpleTrie<TValue>
    {
        private readonly Node<TValue> m_root;

        public SimpleTrie()
        {
            m_root = new Node<TValue>();
        }

        public SimpleTrie(IEnumerable<TValue> values)
        {
            m_root = new Node<TValue>();

            foreach (var value in values)
            {
                // Each value is used as its own key, so it must be a byte sequence such as byte[];
                // a value that is not one makes this cast throw InvalidCastException.
                Insert((IEnumerable<byte>)(object)value, value);
            }
        }

        public bool ContainsKey(byte[] key)
        {
            // A key counts as present only when FindValueFor yields a non-null value, so a key
            // stored with a null value reads as absent, and FindValueFor's lookup rules decide the
            // answer rather than an exact match.
            return FindValueFor(key) != null;
        }

        public bool IsEmpty
        {
            get { return !(m_root.Children.Any()); }
        }

        public void Clear()
        {
            // Only the root's children are dropped; the root node itself stays the same instance,
            // so IsEmpty is true afterwards.
            m_root.Children.Clear();
        }

        public ICollection<TValue> AllValues
        {
            get { return this.GetValues(); }
        }

        /// <summary>
        /// Returns the value on the first node along the key's path that holds one, which is the
        /// shortest stored key that is a prefix of the input. Example: with {0xFF,0xD8,0xFF}
        /// stored, input FF D8 FF E0 returns at the third node, while input FF D8 runs out with no
        /// valued node and returns false, as does an empty key.
        /// </summary>
        public bool FindFirstValueFor(IEnumerable<byte> key, out TValue value)
        {
            Node<TValue> activeNode = m_root;

            foreach (byte character in key)
            {
                Node<TValue> targetNode;

                // Widening the byte to char makes the child keys the characters U+0000 to U+00FF,
                // one per byte value.
                string charString = ((char)character).ToString();

                if (activeNode.Children.TryGetValue(charString, out targetNode))
                {
                    if (targetNode.HasValue)
                    {
                        value = targetNode.Value;
                        return true;
                    }

                    activeNode = targetNode;
                }
                else
                {
                    break;
                }
            }

            value = default(TValue);
            return false;
        }

        public TValue FindValueFor(byte[] key)
        {
            Node<TValue> activeNode = m_root;
            // Records each node the longest matching path reaches, together with the byte that led
            // to it; the walk stops at the first byte with no child and ignores the bytes after
            // it.
            List<Tuple<Node<TValue>, byte>> results = new List<Tuple<Node<TValue>, byte>>();

            foreach (byte character in key)
            {
                Node<TValue> targetNode;

                string charString = ((char)character).ToString();

                if (activeNode.Children.TryGetValue(charString, out targetNode))
                {
                    results.Add(Tuple.Create(targetNode, character));
                    activeNode = targetNode;
                }
                else
                {
                    break;
                }
            }

            if (results.Count == 0)
            {
                return default(TValue);
            }

            // Nodes reached through a nonzero byte count as trailing and nodes reached through a
            // zero byte as required; the branch below uses only their child counts and the order
            // in which their values are tried.
            var trailing = from ni in results
                           where ni.Item2 != 0
                           select ni.Item1;

            var required = from ni in results
                           where ni.Item2 == 0
                           select ni.Item1;

            var lastResult = results.Last();

            // If the last matched node still has children and every trailing node has exactly one
            // child, the first non-null Value among the trailing nodes, then among the required
            // ones, wins, with the last node's Value as fallback; otherwise the last node's Value
            // is returned directly.
            if (lastResult.Item1.Children.Count >= 1 && trailing.All(n => n.Children.Count == 1))
            {
                var value = trailing.Concat(required).Select(a => a.Value).FirstOrDefault(a => a != null);
                if (value != null)
                    return value;

                return lastResult.Item1.Value;
            }

            return results.Last().Item1.Value;
        }

        public void Insert(byte[] key, TValue value = default(TValue))
        {
            Insert((IEnumerable<byte>)key, value);
        }

        public void Insert(IEnumerable<byte> key, TValue value = default(TValue))
        {
            Node<TValue> node = m_root;

            // The key must be non-empty, because Single() over Take(1) throws
            // InvalidOperationException on an empty sequence; the key is also enumerated a second
            // time by the loop below. A nonzero first byte clears the root's value flag.
            if (key.Take(1).Single() != 0)
            {
                node.Value = default(TValue);
                node.HasValue = false;
            }

            foreach (byte charCode in key)
            {
                Node<TValue> nextNode;
                string character = ((char)charCode).ToString();
                if (!node.Children.TryGetValue(character, out nextNode))
                {
                    nextNode = new Node<TValue>();
                    node.Children.Add(character, nextNode);
                }
                node = nextNode;
            }

            // Inserting the same key again overwrites the earlier value; nodes created on the way
            // to a longer key hold no value until some key ends at them.
            node.HasValue = true;
            node.Value = value;
        }

        /// <summary>
        /// Pre-order traversal: a node's value is added before its children's, and siblings follow
        /// the order in which Children.Values enumerates them.
        /// </summary>
        private void GetValuesUnder(Node<TValue> node, List<TValue> values)
        {
            if (node.HasValue)
            {
                values.Add(node.Value);
            }

            foreach (Node<TValue> child in node.Children.Values)
            {
                GetValuesUnder(child, values);
            }
        }

        public List<TValue> GetValues()
        {
            // Each call builds a new list, so callers can change it without touching the trie;
            // AllValues returns the same thing.
            List<TValue> values = new List<TValue>();
            GetValuesUnder(m_root, values);

            return values;
        }
    }
}
