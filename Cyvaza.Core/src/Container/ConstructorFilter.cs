/*
 * Delegate taking a Castle component model and its constructor candidates, returning a read-only
 * candidate list.
 */
using System.Collections.Generic;
using Castle.Core;

namespace Cyvaza.Core.Container
{
    public delegate IReadOnlyList<ConstructorCandidate> ConstructorFilter(
        ComponentModel model,
        IReadOnlyCollection<ConstructorCandidate> constructors);
}
