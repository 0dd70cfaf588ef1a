/*
 * Extension methods that bridge .NET base-library sets and Iesi.Collections sets: adding a
 * sequence to an Iesi set one item at a time, copying a base-library set into a HashedSet, and
 * wrapping sets in an ImmutableSet.
 */
namespace Cyvaza.Core.Extensions
{
	using Iesi.Collections;
	using Iesi.Collections.Generic;

	public static class IesiExtensions
	{
		#region ISet<T>

		public static void UnionWith<T>(this ISet<T> set, System.Collections.Generic.IEnumerable<T> elements)
		{
			foreach (var e in elements)
			{
				set.Add(e);
			}
		}

		public static ISet<T> ToIesiSet<T>(this System.Collections.Generic.ISet<T> bclSet)
		{
			return new HashedSet<T>(bclSet);
		}

		public static ISet<T> ToImmutableIesiSet<T>(this System.Collections.Generic.ISet<T> bclSet)
		{
			return new ImmutableSet<T>(bclSet.ToIesiSet());
		}

		public static ImmutableSet<T> AsReadOnly<T>(this ISet<T> baseSet)
		{
			return new ImmutableSet<T>(baseSet);
		}
		#endregion
	}
}
