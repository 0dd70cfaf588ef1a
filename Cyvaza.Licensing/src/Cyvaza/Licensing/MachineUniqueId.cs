using System;
using System.Collections.Generic;
using System.Linq;
using AntiDebugging;

namespace Cyvaza.Licensing
{
   /// <summary>
   /// Represents a unique identifier for a machine (operating system).
   /// </summary>
   [Serializable]
   public sealed class MachineUniqueId : IEquatable<MachineUniqueId>
   {
      /// <summary>
      /// The bytes are copied on the way in and on the way out, so an instance's content never
      /// changes after construction; this is what lets the hash code be cached.
      /// </summary>
      private readonly byte[] _id;
      /// <summary>
      /// Null until GetHashCode first runs; the field is not excluded from serialization, so a
      /// cached value travels with the object.
      /// </summary>
      private int? _hashcode;

      /// <summary>
      /// Creates a new instance of the identifier object with the specified sequence of bytes.
      /// </summary>
      /// <param name="bytes">The sequence of bytes used as the identifier.</param>
      /// <exception cref="ArgumentNullException">
      /// An exception of this type is thrown if the <paramref name="bytes"/> parameter is <see langword="null"/>.
      /// </exception>
      public MachineUniqueId(IEnumerable<byte> bytes)
      {
         // Determine if the specified sequence of bytes is null
         if (bytes == null)
            throw new ArgumentNullException( "bytes" );

         // Initialize the id field based on the sequence of bytes
         _id = bytes.ToArray();
      }

      /// <summary>
      /// Creates a new instance of the identifier object with the specified sequence of bytes.
      /// </summary>
      /// <param name="value">The base 64 encoded sequence of bytes used as the identifier.</param>
      /// <exception cref="ArgumentNullException">
      /// An exception of this type is thrown if the <paramref name="value"/> parameter is <see langword="null"/>.
      /// </exception>
      /// <exception cref="ArgumentException">
      /// An exception of this type is thrown if the string <paramref name="value"/> is not a valid Base64 encoded string.
      /// </exception>
      public MachineUniqueId(string value)
      {
         if (value == null)
            throw new ArgumentNullException( "value" );

         try {
            // For example, "AQID" gives the bytes 01 02 03.
            _id = Convert.FromBase64String( value );
         } catch (FormatException ex) {
            // FormatException is rethrown as ArgumentException with the original as the inner
            // exception, so callers catch a single type for bad input.
            throw new ArgumentException( "The parameter  is not a valid Base64 encoded string", nameof( value ), ex );
         }
      }

      #region IEquatable<MachineUniqueId> Members

      /// <summary>
      /// Determines whether the underlying sequence of bytes equals the sequence of bytes of another <see cref="MachineUniqueId"/> object.
      /// </summary>
      /// <param name="other">Another <see cref="MachineUniqueId" /> object to compare against.</param>
      /// <returns>
      /// <see langword="true" /> if the objects are considered equal; otherwise, <c><see langword="false" /></c>.
      /// </returns>
      public bool Equals(MachineUniqueId other)
      {
         if (ReferenceEquals( other, null ))
            return false;
         if (ReferenceEquals( this, other ))
            return true;

         // Equality is by content, whichever constructor was used; new byte[] { 1, 2, 3 } and
         // "AQID" are equal.
         return _id.SequenceEqual( other._id );
      }
      #endregion

      #region Object Members

      /// <summary>
      /// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
      /// </summary>
      /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
      /// <returns>
      /// <see langword="true" /> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <see langword="false" />.
      /// </returns>
      public override bool Equals(object obj)
      {
         if (ReferenceEquals( null, obj ))
         {
            return false;
         }

         if (ReferenceEquals( this, obj ))
         {
            return true;
         }

         // The exact type check only rejects other types, because the class is sealed.
         if (obj.GetType() != GetType())
         {
            return false;
         }

         return Equals( (MachineUniqueId)obj );
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
      /// </returns>
      public override int GetHashCode()
      {
         // The cache is not synchronized; concurrent first calls may both compute it, but both
         // compute from the same unchanging bytes.
         if (_hashcode != null)
         {
            return _hashcode.Value;
         }
         _hashcode = Fnv1aHash.ComputeHash( _id );
         return _hashcode.Value;
      }

      /// <summary>
      /// Determines whether the specified <see cref="MachineUniqueId" /> objects are considered equal.
      /// </summary>
      /// <param name="left">The left object operand to use for comparison.</param>
      /// <param name="right">The right object operand to use for comparison.</param>
      /// <returns>
      /// <see langword="true" /> if the objects are considered equal; otherwise, <see langword="false" />.
      /// </returns>
      public static bool operator ==(MachineUniqueId left, MachineUniqueId right)
      {
         // Object.Equals handles nulls first: two nulls are equal and one null is not. Otherwise
         // it calls the Equals override.
         return Object.Equals( left, right );
      }

      /// <summary>
      /// Determines whether the specified model objects are not equal.
      /// </summary>
      /// <param name="left">The left object operand to use for comparison.</param>
      /// <param name="right">The right object operand to use for comparison.</param>
      /// <returns><see langword="true" /> if the objects are not equal; otherwise, <see langword="false" />.</returns>
      public static bool operator !=(MachineUniqueId left, MachineUniqueId right)
      {
         return Object.Equals( left, right ) == false;
      }
      #endregion

      /// <summary>
      /// Gets copy of the internal sequence of bytes representing the unique machine identifier.
      /// </summary>
      /// <returns>A copy of the internal array.</returns>
      public byte[] GetBytes()
      {
         // A fresh array is returned on every call, so callers cannot alter the stored identifier.
         int length = _id.Length;
         byte[] copy = new byte[length];
         Buffer.BlockCopy( _id, 0, copy, 0, length );

         return copy;
      }

      /// <summary>
      /// Returns a <see cref="System.String" /> that represents this instance.
      /// </summary>
      /// <returns>
      /// A <see cref="System.String" /> that represents this instance.
      /// </returns>
      public override string ToString()
      {
         // The output round-trips through the string constructor; bytes 01 02 03 become "AQID".
         return Convert.ToBase64String( _id );
      }
   } // End of class MachineUniqueId
} // End of namespace Cyvaza.Licensing
