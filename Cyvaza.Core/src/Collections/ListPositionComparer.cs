/*
 * Orders objects by the index their selected value holds in a fixed list, comparing the objects
 * themselves when no selector is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyvaza.Core.Collections {
	public class ListPositionComparer : IComparer {
		private readonly Func<Object, Object> _selector;

		public ListPositionComparer(IList list, Func<Object, Object> selector = null) {
			if (list == null) {
				throw new ArgumentNullException("list");
			}
			this.List = list;
			_selector = selector;
		}

		protected IList List { get; private set; }

		/// <summary>
		/// IndexOf yields -1 for values absent from the list, so such values sort before every
		/// listed item (-1 against 0 gives -1).
		/// </summary>
		public int Compare(object x, object y) {
			var xIdx = List.IndexOf(Select(x));
			var yIdx = List.IndexOf(Select(y));

			return xIdx.CompareTo(yIdx);
		}

		protected virtual object Select(object source) {
			if (_selector != null) {
				return _selector.Invoke(source);
			}
			else {
				return source;
			}
		}
	}
}
