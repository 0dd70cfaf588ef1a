/*
 * Two hierarchy orderings numbered from one, so zero matches neither.
 */
namespace Cyvaza.Core.Extensions
{
    public enum TypeHierarchyOrdering
    {
        BaseToDerived = 1,
        DerivedToBase,
    }
}
