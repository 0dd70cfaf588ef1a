using System;
using System.Collections.Generic;

namespace Cyvaza.Core.Collections
{
   /// <summary>
   /// Provides methods and properties to compare objects for equality by the selected value.
   /// </summary>
   /// <typeparam name="TCompare">The compared set element type.</typeparam>
   /// <typeparam name="TValue">The selected key type.</typeparam>
   public sealed class SelectedValueEqualityComparer<TCompare, TValue> : IEqualityComparer<TCompare>
   {
      /// <summary>
      /// Ctor.
      /// </summary>
      /// <param name="selector">The selector for the comparable values.</param>
      public SelectedValueEqualityComparer(Func<TCompare, TValue> selector)
      {
         // Checked once here so that Equals and GetHashCode can call the selector unguarded.
         if (selector == null)
         {
            throw new ArgumentNullException("selector");
         }
         _selector = selector;
      }

      #region Implementation of IEqualityComparer<in TCompare>
      /// <summary>
      ///   Determines whether the specified objects are equal.
      /// </summary>
      /// <param name="x"> The first object of type <paramref name="TCompare" /> to compare. </param>
      /// <param name="y"> The second object of type <paramref name="TCompare" /> to compare. </param>
      /// <returns>
      /// true if <paramref name="x" /> and other <paramref name="y" /> are equals by selected value; otherwise, false.
      /// </returns>
      public bool Equals(TCompare x, TCompare y)
      {
         // The selector also receives null items and must handle them. Two null selected values
         // compare equal.
         return EqualityComparer<TValue>.Default.Equals(_selector(x), _selector(y));
      }

      /// <summary>
      ///   Returns a hash code for the selected property value of the specified object.
      /// </summary>
      /// <param name="obj">The <see cref="T:System.Object" /> of type <paramref name="TCompare" /> for which a hash code is to be returned.</param>
      /// <returns>
      /// A hash code for the selected property value of the specified object.
      /// </returns>
      /// <exception cref="T:System.ArgumentNullException">
      /// The type of <paramref name="obj" /> is a reference type and <paramref name="obj" /> is null.
      /// </exception>
      public int GetHashCode(TCompare obj)
      {
         // This uses the same default comparer as Equals, so items equal by selected value hash
         // alike, as HashSet and Distinct need. For example, two orders with Id 5 land in one
         // bucket and count as one.
         return EqualityComparer<TValue>.Default.GetHashCode(_selector(obj));
      }
      #endregion

      private readonly Func<TCompare, TValue> _selector;
   }
}
