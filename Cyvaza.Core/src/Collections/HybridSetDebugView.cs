using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
#if !NET35
    using System.Collections.Concurrent;
#endif

namespace Cyvaza.Core.Collections
{
    internal class HybridSetDebugView
    {
        private readonly IEnumerable _set;

        public HybridSetDebugView(IEnumerable set)
        {
            _set = set;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public object[] Items
        {
            get { return _set.Cast<object>().ToArray(); }
        }
    }
}
