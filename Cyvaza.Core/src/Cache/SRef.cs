/*
 * Wraps a System.SizedReference built over a target object and reaches it only through reflection,
 * exposing its approximate size and its disposal.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Security;

namespace Cyvaza.Core.Cache
{
   internal class SRef : IDisposable
   {
      internal SRef(object target)
      {
         _sizedRef = Activator.CreateInstance(_type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, new[] { target }, null);
      }

      public long ApproximateSize
      {
         [SecuritySafeCritical]
         get { return (long)_type.InvokeMember("ApproximateSize", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, _sizedRef, null, CultureInfo.InvariantCulture); }
      }

      [SecuritySafeCritical]
      public void Dispose()
      {
         _type.InvokeMember("Dispose", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, _sizedRef, null, CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Resolved once per type with throwOnError set, so if the runtime has no such type the first
      /// use of SRef fails with a type-initialization error.
      /// </summary>
      private static readonly Type _type = Type.GetType("System.SizedReference", true, false);
      private readonly object _sizedRef;
   }
}
