using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

using QuikGraph;
using QuikGraph.Algorithms;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

#if IESI
using Iesi.Collections;
#endif

using Cyvaza.Core.Collections;
using Cyvaza.Core.Math;
using Cyvaza.Core.Xml;

namespace Cyvaza.Core.Extensions
{
	/// <summary>
	/// Various extensions for <see cref="IEnumerable{T}" />.
	/// </summary>
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Gets the topologically sorted sequence given a selector to the <i>source</i> and <i>target</i> dependencies.
		/// </summary>
		/// <typeparam name="T">Vertex type.</typeparam>
		/// <typeparam name="TVertex">The type of vertex in the dependency selector.</typeparam>
		/// <param name="sequence">Sequence of dependencies.</param>
		/// <param name="sourceSelector">Function to pull from.</param>
		/// <param name="targetSelector">Function to push to.</param>
		/// <returns>Sequence of vertices sorted in topological order.</returns>
		/// <remarks>
		/// <para>
		/// The result sequence will consist of items such that zero or more items comprising the result
		/// <i>precede</i> one or more other items but never in a cyclical fashion. In an example, A depends on B
		/// depends on C, etc. The topological sort (up) will return [c, b, a], (down) will return [a, b, c]. In both,
		/// C precedes B, B precedes A.
		/// </para>
		/// </remarks>
		public static IEnumerable<TVertex> TopologicalSort<T, TVertex>(
			this IEnumerable<T> sequence,
			Func<T, TVertex> sourceSelector,
			Func<T, TVertex> targetSelector)
		{
			// Each element contributes exactly one edge, from sourceSelector(i) to
			// targetSelector(i); vertices are only those that appear as an end of some edge.
			IEnumerable<Edge<TVertex>> edges =
				from i in sequence
				let source = sourceSelector(i)
				let target = targetSelector(i)
				select new Edge<TVertex>(source, target);

			// The false argument builds the graph without parallel edges, so duplicate
			// source/target pairs collapse into a single edge.
			var graph = edges.ToAdjacencyGraph<TVertex, Edge<TVertex>>(false);
			// TopologicalSort throws when the edges form a cycle, so a cyclic dependency set fails
			// here rather than returning a partial order.
			return graph.TopologicalSort();
		}

		/// <summary>
		/// Determines whether this <see cref="IEnumerable{T}"/> collection matches in exact both count and sequence
		/// items to the other specified <paramref name="other"/> <see cref="IEnumerable{T}"/> given a comparison
		/// function.
		/// </summary>
		/// <remarks>
		/// This method faults if either <paramref name="sequence"/> or <paramref name="other"/> are <c>null</c>.
		/// </remarks>
		/// <typeparam name="T">The type of each element in <paramref name="sequence"/> and <paramref name="other"/>.</typeparam>
		/// <param name="sequence">The collection being compared.</param>
		/// <param name="other">The other collection to compare.</param>
		/// <param name="comparison">The comparison function. If <c>null</c>, the default equality comparison is provided for in the comparison function.</param>
		/// <returns>Returns <c>true</c> if both collections meet in the criteria above, otherwise <c>false</c>.</returns>
		public static bool SequenceMatches<T>(this IEnumerable<T> sequence, IEnumerable<T> other, Comparison<T> comparison = null)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			// The default falls back to Comparer<T>.Default, so equality here means "compares as
			// 0", not Equals.
			comparison = comparison ?? Comparer<T>.Default.Compare;

			IEnumerator<T> left = sequence.GetEnumerator();
			IEnumerator<T> right = other.GetEnumerator();
			// Short-circuit order matters: when left is exhausted, right.MoveNext is not called in
			// this loop, so the return still sees right's next element; leftMoved keeps whether
			// left still had an element when right ran out.
			bool leftMoved;
			while ((leftMoved = left.MoveNext()) && right.MoveNext())
			{
				T leftCurrent = left.Current;
				T rightCurrent = right.Current;
				if (comparison(leftCurrent, rightCurrent) != 0)
				{
					return false;
				}
			}
			// Both enumerators must be exhausted together; for [1,2] against [1,2,3] the loop ends
			// with all pairs equal, then right.MoveNext returns true and the result is false.
			return !leftMoved && !right.MoveNext();
		}

		/// <summary>
		/// Determines whether this <see cref="IEnumerable{T}"/> collection matches in exact both count and sequence
		/// items to the other specified <paramref name="other"/> <see cref="IEnumerable{T}"/> given a comparison
		/// function.
		/// </summary>
		/// <remarks>
		/// This method faults if either <paramref name="sequence"/> or <paramref name="other"/> are <c>null</c>.
		/// </remarks>
		/// <typeparam name="T">The type of each element in <paramref name="sequence"/> and <paramref name="other"/>.</typeparam>
		/// <param name="sequence">The collection being compared.</param>
		/// <param name="other">The other collection to compare.</param>
		/// <param name="predicate">The predicate.</param>
		/// <returns>Returns <c>true</c> if both collections meet in the criteria above, otherwise <c>false</c>.</returns>
		public static bool SequenceMatches<T>(this IEnumerable<T> sequence, IEnumerable<T> other, Func<T, T, bool> predicate)
		{
			// The predicate is mapped to a comparison where true means 0 and false means any
			// non-zero value; only the zero test is used, so -1 carries no ordering meaning.
			Comparison<T> comparison = (l, r) => predicate(l, r) ? 0 : -1;
			return SequenceMatches(sequence, other, comparison);
		}

		/// <summary>
		/// Flattens a sequence of sequences into one single logical sequence.
		/// </summary>
		/// <typeparam name="T">The type of the sequence.</typeparam>
		/// <param name="items">Nested items.</param>
		/// <returns>A flattened sequence.</returns>
		/// <remarks>
		/// This sequence is asynchronously evaluated.
		/// </remarks>
		public static IEnumerable<T> SelectMany<T>(this IEnumerable<IEnumerable<T>> items)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			return items.SelectMany(i => i);
		}

		/// <summary>
		/// Takes a sequence and return the member with the take step count then skips over
		/// the given <paramref name="skipCount"/>.
		/// </summary>
		/// <typeparam name="T">The seqence type.</typeparam>
		/// <param name="seq">The sequence.</param>
		/// <param name="skipCount">The number of items to skip over each time.</param>
		/// <returns>A sequence of every other step of <paramref name="seq"/>.</returns>
		public static IEnumerable<T> TakeAndSkipOverEveryOther<T>(this IEnumerable<T> seq, int skipCount)
		{
			if (seq == null)
			{
				throw new ArgumentNullException("seq");
			}
			if (skipCount < 0)
			{
				throw new ArgumentOutOfRangeException("skipCount", skipCount, "Must be zero or greater");
			}
			// skipCount 0 gives modulus 1 and keeps every item; skipCount 2 gives modulus 3 and
			// keeps indices 0, 3, 6.
			int modulus = skipCount + 1;

			return
				from s in seq.Select((i, idx) => new { i, idx })
				where s.idx % modulus == 0
				select s.i;
		}

		/// <summary>
		/// Sets this query to be cacheable in second level cache.
		/// </summary>
		/// <typeparam name="T">The type of query.</typeparam>
		/// <param name="queryable">The query to extended.</param>
		/// <returns>The result cacheable query.</returns>
		public static IQueryable<T> Cacheable<T>(this IQueryable<T> queryable)
		{
			var extension = LinqExtensions.GetExtensions<T>();
			return extension.Cacheable(queryable);
		}

		/// <summary>
		/// Sets this query to be futured with all the forementioned futured queries.
		/// </summary>
		/// <typeparam name="T">The type of query.</typeparam>
		/// <param name="queryable">The query to extended.</param>
		/// <returns>The sequence of realized items - which are all, including the query, evaluated together.</returns>
		/// <remarks>
		/// <para>This means that once any of the future enumerables are iterated, they're iterated concurrently with any of the other futured
		/// enumerable queries.
		/// </para>
		/// <para>
		/// If any of the futured queries are cached, the cached results are resolved just before iterating.
		/// </para>
		/// <para>
		/// Additionally, the evaluated result for any future enumerable is added to the second level cache for
		/// future accesses for subsequent sessions.
		/// </para>
		/// <para>
		/// If any of the futured queries are cached, the cached results are resolved just before iterating.
		/// </para>
		/// <para>
		/// Additionally, the evaluated result for any future enumerable is added to the second level cache for future accesses for subsequent sessions.
		/// </para>
		/// </remarks>
		public static IEnumerable<T> ToFuture<T>(this IQueryable<T> queryable)
		{
			var extension = LinqExtensions.GetExtensions<T>();
			return extension.ToFuture(queryable);
		}

		/// <summary>
		/// Annotates this query to be deferred multiple, evaluated with all futured queries then invoke the given selector as a function of an <see cref="IQueryable{T}"/>.
		/// </summary>
		/// <typeparam name="T">The type of the query items.</typeparam>
		/// <typeparam name="TResult">The resulting selector type.</typeparam>
		/// <param name="query">The query.</param>
		/// <param name="selector">The function to use the resulting query if cache miss is encountered.</param>
		/// <returns>A deferred lazy scalar.</returns>
		public static Lazy<TResult> ToFutureValue<T, TResult>(this IQueryable<T> query, Expression<Func<IQueryable<T>, TResult>> selector)
		{
			var extension = LinqExtensions.GetExtensions<T>();
			return extension.ToFutureValue(query, selector);
		}

		/// <summary>
		/// Converts a non-enumberable, significantly a scalar, to an <see cref="IEnumerable{T}" />
		/// of its own type.
		/// </summary>
		/// <param name="scalar">The value to convert to an IEnumerable type of itself.</param>
		/// <typeparam name="T">The value's type.</typeparam>
		/// <returns>An <see cref="IEnumerable{T}" />.</returns>
		public static IEnumerable<T> ToEnumerable<T>(this T scalar)
		{
			if (scalar == null)
			{
				throw new ArgumentNullException("scalar");
			}
			// A value that is already a sequence of T is returned as is rather than wrapped; a
			// string passed as T is itself IEnumerable<char>, so only this branch or the wrap
			// applies when T is the exact string type.
			if (scalar is IEnumerable<T>)
			{
				return scalar as IEnumerable<T>;
			}
			// A non-generic sequence is cast element by element to T, which throws on enumeration
			// if an element is not a T.
			if (scalar is IEnumerable)
			{
				return (scalar as IEnumerable).Cast<T>();
			}
			return new[] { scalar };
		}

		/// <summary>
		/// Converts a <c>null</c> sequence to <c>null</c>, otherwise materializes the sequence to a
		/// list.
		/// </summary>
		/// <typeparam name="T">The item type in the sequences.</typeparam>
		/// <param name="items">Items to possibly list-ify.</param>
		/// <returns>A list or <c>null</c>.</returns>
		public static List<T> ToListOrDefault<T>(this IEnumerable<T> items)
		{
			return items == null ? null : items.ToList();
		}

		/// <summary>
		/// Converts a <c>null</c> sequence to empty otherwise materializes the sequence to a
		/// list.
		/// </summary>
		/// <typeparam name="T">The item type in the sequences.</typeparam>
		/// <param name="items">Items to possibly list-ify.</param>
		/// <returns>A list or empty list.</returns>
		public static IList<T> ToListOrEmpty<T>(this IEnumerable<T> items)
		{
			// Null gives a new zero-length array typed as IList<T>, which is fixed-size, unlike
			// the List returned for non-null input.
			return items != null ? (IList<T>)items.ToList() : new T[0];
		}

		/// <summary>
		/// Creates an immutable set from a sequence.
		/// </summary>
		/// <typeparam name="T">The type of each element of the set.</typeparam>
		/// <param name="seq">The sequence to make a set.</param>
		/// <param name="equalityComparer">The equality comparer.</param>
		/// <returns>The immutable set.</returns>
		public static ISet<T> ToImmutableSet<T>(this IEnumerable<T> seq, IEqualityComparer<T> equalityComparer = null)
		{
			if (seq == null)
			{
				throw new ArgumentNullException("seq");
			}
			return new ImmutableSet<T>(seq, equalityComparer);
		}

		/// <summary>
		/// Creates an XML-serializable dictionary given a dictionary.
		/// </summary>
		/// <typeparam name="TKey">The dictionary's key type.</typeparam>
		/// <typeparam name="TValue">The dictionary's index type.</typeparam>
		/// <param name="dictionary">The dictionary.</param>
		/// <returns>The XML-serializable dictionary.</returns>
		public static XmlSerializableDictionary<TKey, TValue> ToXmlSerializableDictionary<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
		{
			if (dictionary == null)
			{
				throw new ArgumentNullException("dictionary");
			}

			return new XmlSerializableDictionary<TKey, TValue>(dictionary);
		}

		/// <summary>
		/// Creates a dictionary given a sequence of key-value pairs.
		/// </summary>
		/// <typeparam name="TKey">The dictionary's key type.</typeparam>
		/// <typeparam name="TValue">The dictionary's index type.</typeparam>
		/// <param name="pairs">The key-value pair sequence.</param>
		/// <returns>The dictionary.</returns>
		public static IDictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> pairs)
		{
			if (pairs == null)
			{
				throw new ArgumentNullException("pairs");
			}

			var result = new Dictionary<TKey, TValue>();
			DictionaryExtensions.AddAll<TKey, TValue>(result, pairs);
			return result;
		}

		/// <summary>
		/// Converts a sequence of values to a <see cref="HashSet{T}" />.
		/// </summary>
		/// <typeparam name="T">The type of values to set.</typeparam>
		/// <param name="values">The sequence of values.</param>
		/// <returns>A <see cref="ISet{T}" />.</returns>
		public static ISet<T> ToSet<T>(this IEnumerable<T> values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}

			return new HashSet<T>(values);
		}

		/// <summary>
		/// Converts a sequence of values to a <see cref="HashSet{T}" />.
		/// </summary>
		/// <typeparam name="T">The type of values to set.</typeparam>
		/// <param name="values">The sequence of values.</param>
		/// <param name="equalityComparer">The equality comparer.</param>
		/// <returns>A <see cref="ISet{T}" />.</returns>
		public static ISet<T> ToSet<T>(this IEnumerable<T> values, IEqualityComparer<T> equalityComparer)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}

			return new HashSet<T>(values, equalityComparer);
		}

		/// <summary>
		/// Converts a sequence to a <see cref="ISet{T}" /> while excepting the given values.
		/// </summary>
		/// <typeparam name="T">The type of values to set.</typeparam>
		/// <param name="values">The sequence of values.</param>
		/// <param name="excepted">The sequence of values to exclude.</param>
		/// <returns>A <see cref="ISet{T}" />.</returns>
		/// <remarks>
		/// The result set will not contain any of the values in <paramref name="excepted"/> and all
		/// equality comparison will invoke <see cref="Object.GetHashCode()" /> and <see cref="Object.Equals(object)" />.
		/// </remarks>
		public static ISet<T> ToSetExcept<T>(this IEnumerable<T> values, IEnumerable<T> excepted)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}

			var set = new HashSet<T>(values);
			// ExceptWith throws when excepted is null; values is checked above but excepted is
			// not.
			set.ExceptWith(excepted);
			return set;
		}

		/// <summary>
		/// Partitions a set given a predicate.
		/// </summary>
		/// <typeparam name="T">The type of the set.</typeparam>
		/// <param name="set">The set to partition.</param>
		/// <param name="predicate">The predicate.</param>
		/// <returns>A tuple of two sets.</returns>
		public static Tuple<ISet<T>, ISet<T>> Partition<T>(this IEnumerable<T> set, Predicate<T> predicate)
		{
			if (set == null)
			{
				throw new ArgumentNullException("set");
			}
			if (predicate == null)
			{
				throw new ArgumentNullException("predicate");
			}

			// The source is enumerated twice, once here and once on the next line, so a one-shot
			// sequence yields an empty right set.
			ISet<T> left = new HybridSet<T>(set.Where(i => predicate(i)));
			ISet<T> right = new HybridSet<T>(set);
			// Right is everything in the source minus the matching items, so each distinct item
			// lands in exactly one of the two sets.
			right.ExceptWith(left);
			return Tuple.Create(left, right);
		}

		/// <summary>
		/// Partitions a set given a predicate and projects it into a given set type.
		/// </summary>
		/// <typeparam name="T1">The type of the set.</typeparam>
		/// <typeparam name="T2">The type of the projection set.</typeparam>
		/// <param name="set">The set to partition.</param>
		/// <param name="predicate">The predicate.</param>
		/// <param name="projector">The projector.</param>
		/// <returns>A tuple of two sets.</returns>
		public static Tuple<ISet<T2>, ISet<T1>> PartitionAndProject<T1, T2>(this IEnumerable<T1> set, Predicate<T1> predicate, Func<T1, T2> projector)
		{
			if (set == null)
			{
				throw new ArgumentNullException("set");
			}
			if (predicate == null)
			{
				throw new ArgumentNullException("predicate");
			}
			if (projector == null)
			{
				throw new ArgumentNullException("projector");
			}

			ISet<T1> left = new HybridSet<T1>(set.Where(i => predicate(i)));
			ISet<T1> right = new HybridSet<T1>(set);
			right.ExceptWith(left);
			// Only the matching half is projected; the non-matching half keeps its original
			// element type.
			return Tuple.Create(left.Select(projector).ToSet(), right);
		}

#if IESI
		/// <summary>
		/// Converts a sequence to an Iesi.net <see cref="ISet{T}" />.
		/// </summary>
		/// <typeparam name="T">The type of values to set.</typeparam>
		/// <param name="values">The sequence of values.</param>
		/// <returns>A <see cref="ISet{T}" />.</returns>
		/// <remarks>Conversion is necessary currently only for use on NHibernate 3.0, which depends on Iesi.net.</remarks>
		public static Iesi.Collections.Generic.ISet<T> ToIesiSet<T>(this IEnumerable<T> values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}

			var result = new Iesi.Collections.Generic.HashedSet<T>();
			// An ICollection is added in one AddAll call; any other sequence is added item by
			// item.
			var col = values as System.Collections.Generic.ICollection<T>;
			if (col != null)
			{
				result.AddAll(col);
			}
			else
			{
				foreach (var value in values)
				{
					result.Add(value);
				}
			}
			return result;
		}
#endif

		/// <summary>
		/// Converts a sequence to a LinkedList.
		/// </summary>
		/// <typeparam name="T">The type in the sequence.</typeparam>
		/// <param name="items">The items.</param>
		/// <returns>A linked list.</returns>
		public static LinkedList<T> ToLinkedList<T>(this IEnumerable<T> items)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			return new LinkedList<T>(items);
		}

		/// <summary>
		/// Invokes Unioin on two <see cref="HashSet{T}" />s.
		/// </summary>
		/// <typeparam name="T">The type in the sets.</typeparam>
		/// <param name="set">The set.</param>
		/// <param name="other">The other set.</param>
		/// <returns>A new set.</returns>
		public static ISet<T> Union<T>(this ISet<T> set, IEnumerable<T> other)
		{
			if (set == null)
			{
				throw new ArgumentNullException("set");
			}
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			var result = new HashSet<T>(other);
			result.UnionWith(set);
			return result;
		}

		/// <summary>
		/// Invokes Intesersect on two <see cref="HashSet{T}" />s.
		/// </summary>
		/// <typeparam name="T">The type in the sets.</typeparam>
		/// <param name="set">The set.</param>
		/// <param name="other">The other set.</param>
		/// <returns>A new set.</returns>
		public static ISet<T> Intersect<T>(this ISet<T> set, IEnumerable<T> other)
		{
			if (set == null)
			{
				throw new ArgumentNullException("set");
			}
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			var otherSet = new HashSet<T>(other);
			var setResult = new HashSet<T>(set);

			// setResult keeps set's elements found in other, and otherSet keeps other's elements
			// found in set; the union of the two is returned.
			setResult.IntersectWith(otherSet);
			otherSet.IntersectWith(set);
			setResult.UnionWith(otherSet);
			return setResult;
		}

		/// <summary>
		/// Invokes Except on two <see cref="HashSet{T}" />s.
		/// </summary>
		/// <typeparam name="T">The type in the sets.</typeparam>
		/// <param name="set">The set.</param>
		/// <param name="other">The other set.</param>
		/// <returns>A new set.</returns>
		public static ISet<T> Except<T>(this ISet<T> set, IEnumerable<T> other)
		{
			if (set == null)
			{
				throw new ArgumentNullException("set");
			}
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			// Starting from set and removing other's elements yields set minus other.
			var result = new HashSet<T>(set);
			result.ExceptWith(other);
			return result;
		}

		/// <summary>
		/// Check a sequence to see whether this set contains all the elements.
		/// </summary>
		/// <typeparam name="T">The type in the sets.</typeparam>
		/// <param name="sequence">The sequence.</param>
		/// <param name="other">The other collection.</param>
		/// <param name="equalityComparer">The equality comparer; defaults to <see cref="EqualityComparer{T}.Default"/>.</param>
		/// <returns>
		/// Whether the sequence elements are all contained in the other sequence.
		/// </returns>
		public static bool SetEquals<T>(this IEnumerable<T> sequence, IEnumerable<T> other, IEqualityComparer<T> equalityComparer = null)
		{
			// Same reference, including both null, counts as equal before any null check.
			if (Object.ReferenceEquals(sequence, other))
			{
				return true;
			}
			// Exactly one null is unequal rather than an error.
			if (Object.ReferenceEquals(sequence, null) || Object.ReferenceEquals(other, null))
			{
				return false;
			}
			equalityComparer = equalityComparer ?? EqualityComparer<T>.Default;
			var setSeq = sequence.ToSet(equalityComparer);
			var setOther = other.ToSet(equalityComparer);
			return setSeq.SetEquals(setOther);
		}

		/// <summary>
		/// Invokes SymmetricExcept on two <see cref="HashSet{T}" />s.
		/// </summary>
		/// <typeparam name="T">The type in the sets.</typeparam>
		/// <param name="set">The set.</param>
		/// <param name="other">The other set.</param>
		/// <returns>A new set.</returns>
		public static ISet<T> SymmetricExcept<T>(this ISet<T> set, IEnumerable<T> other)
		{
			if (set == null)
			{
				throw new ArgumentNullException("set");
			}
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			var result = new HashSet<T>(other);
			result.SymmetricExceptWith(set);
			return result;
		}

		/// <summary>
		/// Returns <c>true</c> if this set contains any elements.
		/// </summary>
		/// <typeparam name="T">The type in the set.</typeparam>
		/// <param name="set">The set.</param>
		/// <returns>Whether the set is empty.</returns>
		public static bool IsEmpty<T>(this ISet<T> set)
		{
			if (set == null)
			{
				throw new ArgumentNullException("set");
			}

			return set.Count == 0;
		}

		/// <summary>
		/// Gets the elements distinct using the given comparison and hash code function.
		/// </summary>
		/// <typeparam name="T">The type of the items.</typeparam>
		/// <param name="items">The items.</param>
		/// <param name="equals">
		/// The function used to determine whether two elements are equal.
		/// </param>
		/// <param name="getHashCode">
		/// The function used to produce a hash code for a given element.
		/// </param>
		/// <returns>
		/// Returns the set of distinct elements in <paramref name="items"/>.
		/// </returns>
		public static IEnumerable<T> Distinct<T>(this IEnumerable<T> items, Func<T, T, bool> equals, Func<T, int> getHashCode)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}
			return items.Distinct(new DelegateEqualityComparer<T>(equals, getHashCode));
		}

		/// <summary>
		/// Adds a series of items to a collection.
		/// </summary>
		/// <param name="collection">The collection.</param>
		/// <param name="items">The items.</param>
		/// <typeparam name="T">The type of item in the collection and sequence.</typeparam>
		public static void AddAll<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			foreach (var item in items)
			{
				collection.Add(item);
			}
		}

		/// <summary>
		/// Determines whether this <see cref="Stack{T}"/> has any elements.
		/// </summary>
		/// <remarks>
		/// Faults if <paramref name="stack"/> is <c>null</c>.
		/// </remarks>
		/// <typeparam name="T">The type of the stack elements.</typeparam>
		/// <param name="stack">The stack to inspect.</param>
		/// <returns>Returns <c>true</c> if there are any elements in the stack, otherwise <c>false</c>.</returns>
		public static bool Any<T>(this Stack<T> stack)
		{
			if (stack == null)
			{
				throw new ArgumentNullException("stack");
			}

			return stack.Count > 0;
		}

		/// <summary>
		/// Determines whether the specified collection has any elements.
		/// </summary>
		/// <typeparam name="T">The type of the collection elements.</typeparam>
		/// <param name="collection">The collection to inspect.</param>
		/// <returns>Returns <c>true</c> if there are any elements in the collection, otherwise <c>false</c>.</returns>
		public static bool Any<T>(this ICollection<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}

			return collection.Count > 0;
		}

		/// <summary>
		/// Determines whether the specified collection has any elements.
		/// </summary>
		/// <typeparam name="T">
		/// The type of the collection elements.
		/// </typeparam>
		/// <param name="list">
		/// The collection to inspect.
		/// </param>
		/// <param name="predicate">
		/// The predicate.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> if there are any elements in the collection, otherwise <c>false</c>.
		/// </returns>
		public static bool Any<T>(this List<T> list, Func<T, bool> predicate) where T : class
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}

			// Find returns null both when nothing matches and when the matching element is null,
			// so a matching null element reports false; the class constraint is what lets Find's
			// result be compared to null.
			return list.Find(i => predicate(i)) != null;
		}

		/// <summary>
		/// Returns a new list consisting of each element in <paramref name="items"/> in a random order.
		/// </summary>
		/// <typeparam name="T">The type in the sequence.</typeparam>
		/// <param name="items">The items.</param>
		/// <param name="random">The random number generator.</param>
		/// <param name="seed">The seed to equate to <see cref="MersenneTwister"/>, if null use time-based seed.</param>
		/// <returns>
		/// The shuffled list.
		/// </returns>
		public static List<T> Shuffle<T>(this IEnumerable<T> items, Random random = null, int? seed = null)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			// The source is copied first so removing picked items never touches the caller's
			// sequence.
			var list = items.ToList();
			var result = new List<T>(list.Count);
			// A supplied Random takes precedence and seed is then ignored; without either,
			// MersenneTwister uses its own default seed.
			var rng = random ?? (seed == null ? new MersenneTwister() : new MersenneTwister(seed.Value));

			while (list.Any())
			{
				// Each step picks uniformly from the items left, so every order is equally likely
				// given a uniform generator; RemoveAt makes the whole shuffle O(n²) on large
				// inputs.
				int index = rng.Next(list.Count);
				var item = list[index];

				result.Add(item);
				list.RemoveAt(index);
			}
			return result;
		}

		/// <summary>
		/// Returns the given sequence in a random order.
		/// </summary>
		/// <param name="items">The items.</param>
		/// <param name="random">The random number generator.</param>
		/// <param name="seed">The seed to equate to <see cref="MersenneTwister"/>, if null use time-based seed.</param>
		/// <returns>
		/// The shuffled list.
		/// </returns>
		public static IList Shuffle(this IEnumerable items, Random random = null, int? seed = null)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			// The result is a List<object>, which satisfies the non-generic IList return type.
			return items.Cast<object>().Shuffle(random, seed);
		}

		/// <summary>
		/// Determines whether a collection is sorted.
		/// </summary>
		/// <typeparam name="T">The type in the seqeunce.</typeparam>
		/// <param name="items">The items.</param>
		/// <param name="comparer">The comparer.</param>
		/// <returns><c>true</c> if <paramref name="items"/> is sorted; <c>false</c> otherwise.</returns>
		public static bool IsSorted<T>(this IEnumerable<T> items, IComparer<T> comparer = null)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			comparer = comparer ?? Comparer<T>.Default;
			var enumerator = items.GetEnumerator();
			// hasCurrent separates "no first item yet" from a first item equal to default(T),
			// which may itself be a real value.
			bool hasCurrent = false;
			var current = default(T);
			while (enumerator.MoveNext())
			{
				if (!hasCurrent)
				{
					current = enumerator.Current;
					hasCurrent = true;
				}
				else
				{
					var next = enumerator.Current;
					// Only a strict descent fails, so equal neighbours count as sorted; empty and
					// single-item sequences are sorted.
					if (comparer.Compare(current, next) > 0)
					{
						return false;
					}
					current = next;
				}
			}
			return true;
		}

		/// <summary>
		/// Determines whether a collection is sorted.
		/// </summary>
		/// <param name="items">The items.</param>
		/// <param name="comparer">The comparer.</param>
		/// <returns><c>true</c> if <paramref name="items"/> is sorted; <c>false</c> otherwise.</returns>
		public static bool IsSorted(this IEnumerable items, IComparer comparer = null)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			comparer = comparer ?? Comparer.Default;
			var enumerator = items.GetEnumerator();
			bool hasCurrent = false;
			object current = null;
			while (enumerator.MoveNext())
			{
				if (!hasCurrent)
				{
					current = enumerator.Current;
					hasCurrent = true;
				}
				else
				{
					var next = enumerator.Current;
					if (comparer.Compare(current, next) > 0)
					{
						return false;
					}
					current = next;
				}
			}
			return true;
		}

		/// <summary>
		/// Prints the sequence as CSV given a selector.
		/// </summary>
		/// <param name="sequence">The sequence.</param>
		/// <param name="selector">The selector.</param>
		/// <typeparam name="T">The type of the items.</typeparam>
		/// <returns>The string.</returns>
		public static string PrintAsCsv<T>(this IEnumerable<T> sequence, Func<T, object> selector = null)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}

			StringBuilder builder = new StringBuilder();
			selector = selector ?? (t => t);
			sequence.Iter(i => builder.Append(selector(i)).Append(", "));
			// Each item is followed by ", ", so the last two characters are the trailing
			// separator; an empty sequence leaves the builder empty and skips this.
			if (builder.Length >= 2)
			{
				builder.Length -= 2;
			}
			return builder.ToString();
		}

		/// <summary>
		/// Prints the sequence given a formatter.
		/// </summary>
		/// <param name="sequence">The sequence.</param>
		/// <param name="formatter">The formatter.</param>
		/// <param name="itemSeparator">The item separator.</param>
		/// <param name="removeLastSeparator">Whether to remove the last separator in the formatted string.</param>
		/// <typeparam name="T">The type of the items.</typeparam>
		/// <returns>
		/// A print of the sequence.
		/// </returns>
		public static string PrintSequence<T>(this IEnumerable<T> sequence, Func<T, string> formatter = null,
											  string itemSeparator = null, bool removeLastSeparator = true)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}

			itemSeparator = itemSeparator ?? String.Empty;
			// The default formatter calls ToString on each item, so a null item throws here.
			formatter = formatter ?? (i => i.ToString());

			var builder = new StringBuilder();
			sequence.Iter(i => builder.Append(formatter(i)).Append(itemSeparator));
			// The trailing separator is trimmed only when one was actually appended; with "; " and
			// items a, b the text "a; b; " becomes "a; b".
			if (removeLastSeparator && itemSeparator.Length > 0 && builder.Length >= itemSeparator.Length)
			{
				builder.Length -= itemSeparator.Length;
			}
			return builder.ToString();
		}

		/// <summary>
		/// Prints a byte sequence as text, one character per byte, or else as its numbers separated by spaces.
		/// </summary>
		public static string PrintSequence(this IEnumerable<byte> sequence, bool asString)
		{
			return asString ? sequence.PrintSequence(b => ((char)b).ToString()) : sequence.PrintSequence(itemSeparator: " ");
		}

		/// <summary>
		/// Prints the sequence using each item's overided ToString() implementation.
		/// </summary>
		/// <param name="sequence">The sequence.</param>
		/// <param name="format">The format used to print each item.</param>
		/// <param name="formatProvider">The format provider.</param>
		/// <param name="itemSeparator">The item separator.</param>
		/// <param name="removeLastSeparator">Whether to remove the last separator in the formatted string.</param>
		/// <typeparam name="T">The type of the items.</typeparam>
		/// <returns>
		/// A print of the sequence.
		/// </returns>
		public static string PrintFormattableSequence<T>(this IEnumerable<T> sequence, string format = null,
			IFormatProvider formatProvider = null, string itemSeparator = null, bool removeLastSeparator = true) where T : IFormattable
		{
			// Without a provider the current culture is used, so the text can differ between
			// machines.
			formatProvider = formatProvider ?? CultureInfo.CurrentCulture;
			return sequence.PrintSequence(i => i.ToString(format, formatProvider), itemSeparator, removeLastSeparator);
		}

		/// <summary>
		/// Gives a hex string of this array.
		/// </summary>
		/// <param name="bytes">The byte array.</param>
		/// <returns>A hex string of the values within this array.</returns>
		public static string ToHexString(this byte[] bytes)
		{
			// Each byte prints as two upper-case hex digits with no separator, so { 10, 255 }
			// gives "0AFF".
			return bytes.PrintFormattableSequence("X2");
		}

		/// <summary>
		/// Removes a range of items in a collection.  This method defensively
		/// checks bounds of the array prior to removing and throws out-of-range
		/// exceptions otherwise.
		/// </summary>
		/// <typeparam name="T">The type of item in the array.</typeparam>
		/// <param name="collection">The collection.</param>
		/// <param name="start">The start index (0-based).</param>
		/// <param name="count">The number of items to remove.</param>
		public static void RemoveRange<T>(this IList<T> collection, int start, int count)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}
			if (start < 0 || start >= collection.Count)
			{
				throw new ArgumentOutOfRangeException("start", start, "Parameter ouside the bounds of the collection indexes.");
			}
			// A range may reach the last element: with 5 items, start 2 and count 3 removes 2..4.
			if (count < 0 || start + count > collection.Count)
			{
				throw new ArgumentOutOfRangeException("count", count, "Parameter must be greater than 0 and less than collection.Count - start.");
			}
			if (count == 0)
			{
				return;
			}
			// Removing from the highest index down keeps the lower indices from shifting while the
			// loop runs.
			for (int index = start + count - 1; index >= start; index--)
			{
				collection.RemoveAt(index);
			}
		}

		/// <summary>
		/// An <see cref="IEnumerable{T}" /> extension method that index of an item in a sequence.
		/// </summary>
		/// <typeparam name="T">The type to search for.</typeparam>
		/// <param name="values">The value to act on.</param>
		/// <param name="item">The item.</param>
		/// <returns>The index from the item, or -1.</returns>
		/// <remarks>
		/// If T is an <see cref="IList{T}" />, this invokes IndexOf, otherwise it manually searchs the sequence for
		/// the index of the item.
		/// </remarks>
		public static int IndexOf<T>(this IEnumerable<T> values, T item)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}

			var list = values as IList<T>;
			if (list != null)
			{
				// The IList path uses the list's own IndexOf and its equality, while the fallback
				// uses Object.Equals.
				return list.IndexOf(item);
			}

			int index = 0;
			foreach (var other in values)
			{
				if (Object.Equals(item, other))
				{
					return index;
				}
				index++;
			}

			return -1;
		}

		/// <summary>
		/// Returns a sequence containing only the first occurence of elements based on each item's key.
		/// </summary>
		/// <typeparam name="T">The type of sequence.</typeparam>
		/// <typeparam name="TKey">The type of key.</typeparam>
		/// <param name="sequence">The sequence.</param>
		/// <param name="keySelector">The key selector function.</param>
		/// <returns>The sequence of distinct items.</returns>
		public static IEnumerable<T> DistinctBy<T, TKey>(
			this IEnumerable<T> sequence,
			Converter<T, TKey> keySelector)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}

			if (keySelector == null)
			{
				throw new ArgumentNullException("keySelector");
			}

			// The converter is wrapped as an F# function because SeqModule takes FSharpFunc; the
			// returned sequence is lazy and keeps the first item per key.
			var fsKeySelector = FSharpFunc<T, TKey>.FromConverter(keySelector);

			return SeqModule.DistinctBy(fsKeySelector, sequence);
		}

		/// <summary>
		/// Sorts the specified sequence given an optional sort logic.
		/// </summary>
		/// <typeparam name="T">The type of sequence item.</typeparam>
		/// <param name="sequence">The sequence to be sorted.</param>
		/// <param name="comparer">The comparer.</param>
		/// <returns>A sorted sequence.</returns>
		public static IEnumerable<T> Sort<T>(this IEnumerable<T> sequence, IComparer<T> comparer = null)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}

			return sequence.OrderBy(i => i, comparer ?? Comparer<T>.Default);
		}

		/// <summary>
		/// Yields the takes a substring from an array and returns a read-only list.
		/// </summary>
		/// <param name="bytes">The byte array.</param>
		/// <param name="start">The start index.</param>
		/// <param name="count">The number of bytes.</param>
		/// <returns>A read-only segment</returns>
		public static IList<byte> Substring(this byte[] bytes, int start = 0, int count = -1)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}

			if (start < 0)
			{
				throw new ArgumentOutOfRangeException("start", start, "Must be zero or greater.");
			}
			// The segment below needs start plus count within bounds.
			if (start + count > bytes.Length)
			{
				throw new ArgumentOutOfRangeException("count", count, "Exceeds length of array given start value.");
			}

			// A negative count means "to the end": with 10 bytes and start 3 the segment holds 7
			// bytes.
			count = count < 0 ? bytes.Length - start : count;
			// The segment shares the array, so later writes to bytes are seen through the result.
			return new ArraySegment<byte>(bytes, start, count);
		}

		/// <summary>
		/// Swaps two indices in a list.
		/// </summary>
		/// <typeparam name="T">The type in the list.</typeparam>
		/// <param name="list">The list.</param>
		/// <param name="index1">The first index.</param>
		/// <param name="index2">The second index.</param>
		public static void Swap<T>(this IList<T> list, int index1, int index2)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}
			if (index1 < 0 || index1 >= list.Count)
			{
				throw new ArgumentOutOfRangeException("index1", index1, "Parameter outside list index range.");
			}
			if (index2 < 0 || index2 >= list.Count)
			{
				throw new ArgumentOutOfRangeException("index2", index2, "Parameter outside list index range.");
			}
			if (index1 == index2)
			{
				return;
			}

			var temp = list[index1];
			list[index1] = list[index2];
			list[index2] = temp;
		}

		/// <summary>
		/// Pipes an <see cref="System.IDisposable"/> to an <see cref="IEnumerable{T}"/>, returning an <see cref="IEnumerable{T}"/> to
		/// a wrapped sequence that will dispose the result of the wrapped <paramref name="disposable"/> when the wrapped sequence
		/// goes out of scope.
		/// </summary>
		/// <typeparam name="T">Represents the type being enumerated.</typeparam>
		/// <param name="sequence">A sequence over an intlocking disposable resource.</param>
		/// <param name="disposable">An intlocking disposable.</param>
		/// <returns>A sequence which will dispose of both the resources in the sequence and the given disposable when disposed.</returns>
		/// <remarks>
		/// This method is called <i>not-safe</i> because it leaves a potential to disposing the disposable, or the sequence, 
		/// but not both, if there is an unhandled exception when <see cref="IDisposable.Dispose"/> is called.
		/// </remarks>
		public static IEnumerable<T> DisposeWith<T>(this IEnumerable<T> sequence, IDisposable disposable)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}
			if (disposable == null)
			{
				throw new ArgumentNullException("disposable");
			}

			// The enumerator is taken now, so the sequence can be enumerated only once; every
			// GetEnumerator call on the result returns the same wrapper.
			return new DisposableWrapper<T>(sequence.GetEnumerator(), disposable);
		}

		/// <summary>
		/// Appends all the items on to the list given.
		/// </summary>
		/// <typeparam name="T">The type of the items in the list.</typeparam>
		/// <param name="list">The list to add to.</param>
		/// <param name="items">The items to be added.</param>
		/// <returns>The list with the appended items.</returns>
		/// <remarks>Yes, this should be an instance method on the core Data.Structure.Collections package.</remarks>
		public static ICollection<T> Append<T>(this ICollection<T> list, IEnumerable<T> items)
		{
			foreach (var item in items)
			{
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// Awesomely produces an infinite sequence of the items given.
		/// </summary>
		/// <typeparam name="T">The type.</typeparam>
		/// <param name="items">The items to infinitely repeat.</param>
		/// <returns>An infinitely repeating sequence.</returns>
		/// <remarks>
		/// <b>This method is asynchronous.</b> The items in the sequence will be produced on demand
		/// by calling <see cref="IEnumerator{T}.MoveNext"/>.
		/// </remarks>
		public static IEnumerable<T> InfiniteRepeat<T>(this IEnumerable<T> items)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}
			// Any() starts a separate enumeration of items before the repeating loop, so the
			// source must be re-enumerable; without this check an empty source would loop forever
			// yielding nothing.
			if (!items.Any())
			{
				throw new ArgumentException("Sequence is empty, cannot infinitely repeat.");
			}
			// Only the caller's stopping the enumeration ends this loop; each pass disposes its
			// enumerator before starting the next.
			while (true)
			{
				using (var each = items.GetEnumerator())
				{
					while (each.MoveNext())
					{
						yield return each.Current;
					}
				}
			}
		}

		/// <summary>
		/// Invokes an action given each item of an <see cref="IEnumerable{T}"/>.
		/// </summary>
		/// <param name="items">The enumerable items to iterate over.</param>
		/// <param name="action">The action to execute given each item in the given sequence.</param>
		/// <typeparam name="T">The type of the items within the sequence.</typeparam>
		public static void Iter<T>(this IEnumerable<T> items, Action<T> action)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			foreach (var item in items)
			{
				action(item);
			}
		}

		/// <summary>
		/// Gets the maximum value in this sequence, optionally given a sorting logic.
		/// </summary>
		/// <typeparam name="T">The type within the sequence.</typeparam>
		/// <param name="items">The items to get the max value for.</param>
		/// <param name="default">The value to give if there are no items in this sequence.</param>
		/// <param name="comparer">The comparer.</param>
		/// <returns>The maximum within this sequence given the comparer supplied.</returns>

		public static T MaxOrDefault<T>(this IEnumerable<T> items, T @default = default(T), IComparer<T> comparer = null)
		{
			// The identity selector reuses the projected overload, so the same rules apply.
			return items.MaxOrDefault(i => i, @default, comparer);
		}

		/// <summary>
		/// Projects a <see cref="IEnumerable{T}"/> into a seqeunce of maximum values given a comparer or the default comparer for the projected value type.
		/// </summary>
		/// <typeparam name="T1">The type being mapped.</typeparam>
		/// <typeparam name="T2">The type being selected and comparision used to select the maximum value.</typeparam>
		/// <param name="items">The items.</param>
		/// <param name="selector">The selector.</param>
		/// <param name="default">The default.</param>
		/// <param name="comparer">The comparer.</param>
		/// <returns>The maximum given a selector and optional sorting logic for that selector.</returns>
		public static T2 MaxOrDefault<T1, T2>(this IEnumerable<T1> items, Func<T1, T2> selector, T2 @default = default(T2), IComparer<T2> comparer = null)
		{
			var result = @default;
			var chosen = false;
			comparer = comparer ?? Comparer<T2>.Default;
			var seq = items.Select(selector);
			foreach (T2 current in seq)
			{
				// The first item is taken as it is; @default is given only for an empty sequence.
				if (!chosen)
				{
					chosen = true;
					result = current;
					continue;
				}

				if (comparer.Compare(current, result) > 0)
				{
					result = current;
				}
			}
			return result;
		}

		/// <summary>
		/// Gets the minimum value in this sequence, optionally given a sorting logic.
		/// </summary>
		/// <typeparam name="T">The type within the sequence.</typeparam>
		/// <param name="items">The items to get the max value for.</param>
		/// <param name="default">The value to give if there are no items in this sequence.</param>
		/// <param name="comparer">The comparer.</param>
		/// <returns>The maximum within this sequence given the comparer supplied.</returns>
		public static T MinOrDefault<T>(this IEnumerable<T> items, T @default = default(T), IComparer<T> comparer = null)
		{
			return items.MinOrDefault(i => i, @default, comparer);
		}

		/// <summary>
		/// Projects a <see cref="IEnumerable{T}"/> into a seqeunce of maximum values given a comparer or the default comparer for the projected value type.
		/// </summary>
		/// <typeparam name="T1">The type being mapped.</typeparam>
		/// <typeparam name="T2">The type being selected and comparision used to select the maximum value.</typeparam>
		/// <param name="items">The items.</param>
		/// <param name="selector">The selector.</param>
		/// <param name="default">The default.</param>
		/// <param name="comparer">The comparer.</param>
		/// <returns>The maximum given a selector and optional sorting logic for that selector.</returns>
		public static T2 MinOrDefault<T1, T2>(this IEnumerable<T1> items, Func<T1, T2> selector, T2 @default = default(T2), IComparer<T2> comparer = null)
		{
			var result = @default;
			var chosen = false;
			comparer = comparer ?? Comparer<T2>.Default;
			var seq = items.Select(selector);
			foreach (T2 current in seq)
			{
				// The first item is taken as it is; @default is given only for an empty sequence.
				if (!chosen)
				{
					chosen = true;
					result = current;
					continue;
				}

				if (comparer.Compare(current, result) < 0)
				{
					result = current;
				}
			}
			return result;
		}

		/// <summary>
		/// Converts a sequence of items to a sequence of n by 2 tuples where
		/// the tuples are created from the current and next item off the sequence.
		/// This method forces a linear time complexity O(n) and space complexity
		/// of O(n) also using a single-pass on <paramref name="items"/>.
		/// </summary>
		/// <typeparam name="T">The type of item in the sequence and the tuple itself.</typeparam>
		/// <param name="items">The items to be paired-up.</param>
		/// <returns>
		/// Each item i[k], i[k+1] in this sequence as an n by 2 tuple.
		/// </returns>
		public static IEnumerable<Tuple<T, T>> Pairwise<T>(this IEnumerable<T> items)
		{
			// The F# pairwise is lazy and yields n−1 tuples for n items, and none for fewer than
			// two.
			return SeqModule.Pairwise(items);
		}

		/// <summary>
		/// Returns a sample of the items such that each previous item in the subject set is equally likely to be sampled.
		/// </summary>
		/// <typeparam name="T">The type in the set.</typeparam>
		/// <param name="values">The source sequence.</param>
		/// <param name="start">The 0-based start index.</param>
		/// <param name="count">The count of items; using <c>null</c> will give you the rest of the items in the source sequence.</param>
		/// <returns>A sampling of <paramref name="values"/> from <paramref name="start"/> through <paramref name="start"/> plus <paramref name="count"/>.</returns>

		public static IEnumerable<T> RandomUniformSample<T>(this IEnumerable<T> values, int start = 0, int? count = null)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			if (start < 0)
			{
				throw new ArgumentOutOfRangeException("start", "Parameter must not be negative.");
			}
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException("count", "Parameter must not be negative.");
			}

			// An IList is used directly; Shuffle below copies it, so the caller's list keeps its
			// order.
			var list = values as IList<T> ?? values.ToList();

			// A null count means the rest of the list after start; with 10 items and start 4 that
			// is 6.
			int takecount = count ?? (list.Count - start);
			if (start > list.Count)
			{
				throw new ArgumentOutOfRangeException("start", "Parameter value is greater than list count");
			}

			// start plus takecount past the end is rejected here, so GetRange below gets a valid
			// range.
			int end = start + takecount;
			if (end > list.Count)
			{
				throw new ArgumentOutOfRangeException("Count must be less than or equal to count of values minus start");
			}

			// The whole list is shuffled and then a window is taken, so start picks positions in
			// the shuffled order, not in the source.
			var shuffled = list.Shuffle();
			return shuffled.GetRange(start, takecount);
		}

		/// <summary>
		/// Creates a read-only collection wrapping <paramref name="sequence"/>.
		/// </summary>
		/// <typeparam name="T">The type in the list.</typeparam>
		/// <param name="sequence">The list to wrap.</param>
		/// <returns>A read-only view of <paramref name="sequence"/>.</returns>
		public static ReadOnlyCollection<T> AsReadOnly<T>(this IList<T> sequence)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}

			return new ReadOnlyCollection<T>(sequence);
		}

		/// <summary>
		/// Creates a read only excepting all the values in <paramref name="baseSet"/>.
		/// </summary>
		/// <typeparam name="T">The type in the set.</typeparam>
		/// <param name="baseSet">The set to mask.</param>
		/// <returns>A masked version of <paramref name="baseSet"/>.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="baseSet"/> is <c>null</c>.</exception>
		public static ReadOnlySet<T> AsReadOnly<T>(this ISet<T> baseSet)
		{
			if (baseSet == null)
			{
				throw new ArgumentNullException("baseSet");
			}
			return new ReadOnlySet<T>(baseSet);
		}

		/// <summary>
		/// Creates a read-only list wrapping the given sequence materialized as a <see cref="IList{T}"/>
		/// (i.e. using LINQ extension method <see cref="Enumerable.ToList{TSource}(IEnumerable{TSource})"/>.
		/// </summary>
		/// <typeparam name="T">The type in the sequence.</typeparam>
		/// <param name="sequence">The sequence to wrap in a read-only list.</param>
		/// <returns>A <see cref="ReadOnlyCollection{T}"/> wrapping a materialized <see cref="IList{T}"/>.</returns>
		public static ReadOnlyCollection<T> ToReadOnlyList<T>(this IEnumerable<T> sequence)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}

			return new ReadOnlyCollection<T>(sequence.ToList());
		}

		/// <summary>
		/// Casts <paramref name="set"/> as a <see cref="ReadOnlySet{T}" />.
		/// </summary>
		/// <typeparam name="T">The type in the set.</typeparam>
		/// <param name="set">The set.</param>
		/// <returns>The read-only set.</returns>
		public static IReadOnlySet<T> AsReadOnlySet<T>(this ISet<T> set)
		{
			if (set == null)
			{
				throw new ArgumentNullException("set");
			}

			return new ReadOnlySet<T>(set);
		}

		/// <summary>
		/// Unzips a sequence of items only left value matches given type.
		/// </summary>
		/// <typeparam name="TSource">The source type.</typeparam>
		/// <typeparam name="TLeft">The left type.</typeparam>
		/// <typeparam name="TRight">The right type.</typeparam>
		/// <param name="sequence">The sequence.</param>
		/// <param name="unzipLeft">The left projector.</param>
		/// <param name="unzipRight">The right projector.</param>
		/// <returns>A tuple of two sequences of items, where the items in the left sequence match the left type TLeft.</returns>
		/// <exception cref="System.ArgumentNullException">
		/// </exception>
		public static Tuple<IEnumerable<TLeft>, IEnumerable<TRight>> Unzip<TSource, TLeft, TRight>(
			this IEnumerable<TSource> sequence,
			Func<TSource, TLeft> unzipLeft,
			Func<TSource, TRight> unzipRight)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}
			if (unzipLeft == null)
			{
				throw new ArgumentNullException("unzipLeft");
			}
			if (unzipRight == null)
			{
				throw new ArgumentNullException("unzipRight");
			}

			List<TLeft> leftList = new List<TLeft>();
			List<TRight> rightList = new List<TRight>();
			foreach (var item in sequence)
			{
				leftList.Add(unzipLeft(item));
				rightList.Add(unzipRight(item));
			}
			return Tuple.Create<IEnumerable<TLeft>, IEnumerable<TRight>>(leftList, rightList);
		}

		/// <summary>
		/// Unzips a tuple sequence into two sequence.
		/// </summary>
		/// <typeparam name="TLeft">The left type.</typeparam>
		/// <typeparam name="TRight">The right type.</typeparam>
		/// <param name="sequence">The sequence.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException"></exception>
		public static Tuple<IEnumerable<TLeft>, IEnumerable<TRight>> Unzip<TLeft, TRight>(this IEnumerable<Tuple<TLeft, TRight>> sequence)
		{
			if (sequence == null)
			{
				throw new ArgumentNullException("sequence");
			}

			List<TLeft> leftList = new List<TLeft>();
			List<TRight> rightList = new List<TRight>();
			foreach (var item in sequence)
			{
				leftList.Add(item.Item1);
				rightList.Add(item.Item2);
			}
			return Tuple.Create<IEnumerable<TLeft>, IEnumerable<TRight>>(leftList, rightList);
		}

		/// <summary>
		/// Zips the 2 sequences applying a default value when the number of items in each sequence is different.
		/// </summary>
		/// <typeparam name="T1">The type of sequence 1.</typeparam>
		/// <typeparam name="T2">The type of sequence 2.</typeparam>
		/// <typeparam name="TResult">The type of the result.</typeparam>
		/// <param name="sequence1">The sequence1.</param>
		/// <param name="sequence2">The sequence2.</param>
		/// <param name="zipper">The zipper function.</param>
		/// <param name="t1Default">The sequence 1 default value.</param>
		/// <param name="t2Default">The sequence 2 default value.</param>
		/// <returns>A sequence consisting of the result of the zipper function of.</returns>
		public static IEnumerable<TResult> ZipWithDefault<T1, T2, TResult>(
			this IEnumerable<T1> sequence1,
			IEnumerable<T2> sequence2,
			Func<T1, T2, TResult> zipper,
			T1 t1Default = default(T1),
			T2 t2Default = default(T2))
		{
			if (sequence1 == null)
			{
				throw new ArgumentNullException("sequence1");
			}
			if (sequence2 == null)
			{
				throw new ArgumentNullException("sequence2");
			}
			if (zipper == null)
			{
				throw new ArgumentNullException("zipper");
			}

			using (var e1 = sequence1.GetEnumerator())
			using (var e2 = sequence2.GetEnumerator())
			{
				var movenexts = true;
				var movenext1 = true;
				var movenext2 = true;
				while (movenexts)
				{
					movenext1 = e1.MoveNext();
					movenext2 = e2.MoveNext();
					movenexts = movenext1 || movenext2;
					if (movenexts)
					{
						yield return zipper(movenext1 ? e1.Current : t1Default, movenext2 ? e2.Current : t2Default);
					}
				}
			}
		}

		/// <summary>
		/// Zips two sequences into a 3-tuple.
		/// </summary>
		/// <typeparam name="T1">The type of the first sequence type.</typeparam>
		/// <typeparam name="T2">The type of the second sequence type.</typeparam>
		/// <typeparam name="T3">The type of the third sequence type.</typeparam>
		/// <param name="sequence1">The first sequence.</param>
		/// <param name="sequence2">The second sequence.</param>
		/// <param name="sequence3">The third seqeunce.</param>
		/// <returns>Three sequences zipped into a single 3-tuple.</returns>
		public static IEnumerable<Tuple<T1, T2, T3>> Zip3<T1, T2, T3>(this IEnumerable<T1> sequence1, IEnumerable<T2> sequence2, IEnumerable<T3> sequence3)
		{
			return SeqModule.Zip3(sequence1, sequence2, sequence3);
		}

		/// <summary>
		/// Acts as both sequence and its only enumerator, tying the source enumerator's life to one
		/// extra disposable.
		/// </summary>
		private class DisposableWrapper<T> : IEnumerable<T>, IEnumerator<T>
		{
			private readonly IDisposable _disposable;
			private readonly IEnumerator<T> _enumerator;
			private bool _isDisposed;

			public DisposableWrapper(IEnumerator<T> enumerator, IDisposable disposable)
			{
				_enumerator = enumerator;
				_disposable = disposable;
			}

			#region Implementation of IEnumerable

			public IEnumerator<T> GetEnumerator()
			{
				return this;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			#endregion

			#region Implementation of IDisposable

			public void Dispose()
			{
				// Repeat calls do nothing, so foreach's Dispose plus an explicit Dispose releases
				// each resource only once.
				if (_isDisposed)
				{
					return;
				}

				// The enumerator is disposed before the disposable; if it throws, the disposable
				// is not disposed and the flag stays false.
				_enumerator.Dispose();
				_disposable.Dispose();
				_isDisposed = true;
				System.GC.SuppressFinalize(this);
			}

			#endregion

			#region Implementation of IEnumerator

			public bool MoveNext()
			{
				return _enumerator.MoveNext();
			}

			public void Reset()
			{
				_enumerator.Reset();
			}

			public T Current
			{
				get { return _enumerator.Current; }
			}

			object IEnumerator.Current
			{
				get { return Current; }
			}

			#endregion
		}
	}
}
