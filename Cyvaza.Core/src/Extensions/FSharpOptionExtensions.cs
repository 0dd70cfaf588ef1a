namespace Cyvaza.Core.Extensions
{
    using System;
    using System.Linq;

    using Microsoft.FSharp.Core;

    /// <summary>
    /// Simplifies using F# <see cref="FSharpOption{T}"/> from C# code.
    /// </summary>
    public static class FSharpOptionExtensions
    {
        /// <summary>
        /// If no value is present, sets value to <see cref="Nullable{T}.HasValue"/> <value>false</value>, otherwise
        /// sets value to <see cref="Nullable{T}.HasValue"/> <value>true</value> and sets <see cref="Nullable{T}.Value"/>
        /// to the Value property of the <see cref="FSharpOption{T}"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="option"></param>
        /// <returns></returns>
        public static Nullable<T> ToNullable<T>(this FSharpOption<T> option) where T : struct
        {
            // A None option becomes a Nullable without a value; otherwise the wrapped value is
            // copied into it.
            return option.IsNone() ? new Nullable<T>() : new Nullable<T>(option.Value);
        }

        /// <summary>
        /// Returns the value of <see cref="FSharpOption{T}.Value"/> or default(T) if no value exists.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="option"></param>
        /// <returns>The value of <see cref="FSharpOption{T}.Value"/> or default(T) if no value exists.</returns>
        public static T GetValueOrDefault<T>(this FSharpOption<T> option)
        {
            // None yields default(T), so for value types a None cannot be told apart from Some(0)
            // or Some(false).
            return option.IsSome() ? option.Value : default(T);
        }

        /// <summary>
        /// Represents the specified value using <see cref="FSharpOption{T}.Some"/> constructor.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns>Returns the specified value using <see cref="FSharpOption{T}.Some"/> constructor.</returns>
        public static FSharpOption<T> Some<T>(this T value)
        {
            // Wraps even a null reference as Some, so the result is never None.
            return FSharpOption<T>.Some(value);
        }

        /// <summary>
        /// Returns <c>FSharpOption.IsSome</c> value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="option"></param>
        /// <returns></returns>
        public static bool IsSome<T>(this FSharpOption<T> option)
        {
            // The static getter is used because None is represented by null, and calling the
            // instance property on null would throw.
            return FSharpOption<T>.get_IsSome(option);
        }

        /// <summary>
        /// Returns <c>FSharpOption.IsNone</c> value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="option"></param>
        /// <returns></returns>
        public static bool IsNone<T>(this FSharpOption<T> option)
        {
            // Static form avoids dereferencing the option, since None is null.
            return FSharpOption<T>.get_IsNone(option);
        }
    }
}
