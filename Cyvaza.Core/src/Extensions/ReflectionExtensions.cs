/*
 * Extension methods for reflection: type tests, attribute lookup, type hierarchy walks and
 * creating instances from a constructor or a type. Most type tests reduce to IsA, which wraps
 * IsAssignableFrom; IsSequenceOf, IsDefinitionEqual and ensureIsAssignable all call it. To create
 * an instance, a CreateInstance overload builds binding flags and hands off to instantiate. That
 * method finds a constructor by the runtime types of the arguments and calls Instantiate, or falls
 * back to Activator.CreateInstance. Instantiate compiles one expression-tree factory per
 * constructor and keeps it in the static _factories cache, which all threads share.
 */
namespace Cyvaza.Core.Extensions
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Text;
  using L = System.Linq.Enumerable;

  public static class ReflectionExtensions
  {
    /// <summary>
    /// Attempts to retrieve the target object referenced by the current <see cref="T:System.WeakReference"/> object.
    /// </summary>
    /// <param name="reference">The current <see cref="T:System.WeakReference"/> object.</param>
    /// <param name="target">
    /// When this method returns, contains the target object, if the target is available; otherwise, null.
    /// This parameter is passed uninitialized.
    /// </param>
    /// <typeparam name="T">
    /// The type of object that is referenced by the current <see cref="T:System.WeakReference"/> object.
    /// </typeparam>
    /// <returns> true if the target is available; otherwise, false. </returns>
    public static bool TryGetTarget<T>(this WeakReference reference, out T target)
      where T : class
    {
      if (reference == null) throw new ArgumentNullException("reference");
      // The cast is not a safe cast, so a live target that is not a T throws InvalidCastException
      // instead of returning false.
      return (target = (T)reference.Target) != null;
    }

    public static TResult[] ConvertAll<T, TResult>(this T[] items, Converter<T, TResult> transformation)
    {
      // Array.ConvertAll throws ArgumentNullException when items or transformation is null.
      return Array.ConvertAll(items, transformation);
    }

    public static object Instantiate(this ConstructorInfo ctor, IEnumerable<object> args = null)
    {
      if (ctor == null) throw new ArgumentNullException("ctor");
      // A null sequence counts as no arguments; ToArray gives the compiled factory an array it can
      // index by parameter position.
      var applied = (args ?? L.Empty<object>()).ToArray();
      // The factory is compiled once per constructor; under concurrency buildFactory may run more
      // than once, but GetOrAdd stores only one delegate.
      var factory = _factories.GetOrAdd(ctor, buildFactory);
      // Arguments are not checked here: too few elements make the factory's array index throw, and
      // an argument of the wrong type fails in its Convert step.
      return factory(applied);
    }

    public static object CreateInstance(this Type type, bool nonPublic = false)
    {
      if (type == null) throw new ArgumentNullException("type");
      // The null argument list becomes the shared empty array in instantiate, so only a
      // parameterless constructor matches.
      return CreateInstance(type, null, nonPublic);
    }

    public static object CreateInstance(this Type type, IEnumerable<object> args, bool nonPublic = false)
    {
      if (type == null) throw new ArgumentNullException("type");
      var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance;
      // NonPublic is added only on request; Instance, Public and CreateInstance are always set.
      flags = nonPublic ? flags | BindingFlags.NonPublic : flags;
      return instantiate(type, args, flags);
    }

    public static T CreateInstance<T>(this Type type, bool nonPublic = false)
    {
      if (type == null) throw new ArgumentNullException("type");
      // The check runs before any constructor, so a wrong type fails with InvalidCastException and
      // no object is built.
      ensureIsAssignable<T>(type);
      return (T)CreateInstance(type, nonPublic);
    }

    public static T CreateInstance<T>(this Type type, object[] args, bool nonPublic = false)
    {
      if (type == null) throw new ArgumentNullException("type");
      ensureIsAssignable<T>(type);
      return (T)CreateInstance(type, args, nonPublic);
    }

    public static bool HasCustomAttribute<TAttribute>(
      this MemberInfo memberInfo,
      bool inherit = false,
      Func<TAttribute, bool> withPredicate = null)
      where TAttribute : Attribute
    {
      if (memberInfo == null) throw new ArgumentNullException("memberInfo");
      var attributes = memberInfo.GetCustomAttributes(typeof(TAttribute), inherit);
      var attribute = attributes
        .OfType<TAttribute>()
        .Where(withPredicate ?? (a => true))
        .FirstOrDefault();
      return attribute != null;
    }

    public static bool IsOpenGenericNonDefinition(this Type t)
    {
      if (t == null) throw new ArgumentNullException("t");
      // For example, typeof(List<>) is a definition and gives false, List<int> is closed and gives
      // false, and List<T> built over a method's generic parameter gives true.
      return !t.IsGenericTypeDefinition && t.ContainsGenericParameters;
    }

    public static object GetDefaultValue(this Type t)
    {
      // Only non-nullable value types get an instance, so int gives 0 while int? and reference
      // types give null.
      return t.IsValueType && Nullable.GetUnderlyingType(t) == null
               ? Activator.CreateInstance(t)
               : null;
    }

    public static ICollection<Type> GetTypeHierarchy(
      this Type type, TypeHierarchyOrdering ordering = TypeHierarchyOrdering.DerivedToBase)
    {
      var result = new List<Type>();
      // A null type leaves the list empty, because getHierarchy stops at null.
      getHierarchy(type, ordering, result);
      return result;
    }

    public static Type GetItemType(this Type type)
    {
      if (type == null) throw new ArgumentNullException("type");

      // A type that is not enumerable is its own item type, so int gives int.
      if (!type.IsA<System.Collections.IEnumerable>())
        return type;

      // An array gives its element type directly, so int[] gives int.
      if (type.IsArray && type.HasElementType)
        return type.GetElementType();

      var interfaces = type.GetInterfaces().ToSet();
      // GetInterfaces does not list the type itself, so IEnumerable<T> passed directly must be
      // added here.
      if (type.IsInterface)
        interfaces.Add(type);

      var enumerableInterfaces = interfaces.Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
      // When several IEnumerable<> interfaces are implemented, the first one found decides the
      // item type.
      var enumerable = enumerableInterfaces.FirstOrDefault();
      if (enumerable != null)
      {
        return enumerable.GetGenericArguments()[0];
      }

      // Reached by types that are enumerable only through non-generic IEnumerable, such as
      // ArrayList.
      throw new ArgumentException("Unknown element type in: {0}".ToFormat(type));
    }

    /// <summary>
    /// Determines whether the type <paramref name="type"/> represents a sequence of the generic type <typeparamref name="T"/>.
    /// Assumes IEnumerable[T].
    /// </summary>
    /// <returns><c>true</c> if [is sequence of] [the specified source]; otherwise, <c>false</c>.</returns>
    public static bool IsSequenceOf<T>(this Type type)
    {
      return type.IsSequenceOf(typeof(T));
    }

    public static bool IsSequenceOf(this Type type, Type target)
    {
      if (type == null) throw new ArgumentNullException("type");
      if (target == null) throw new ArgumentNullException("target");
      var isSeq = type.IsA<System.Collections.IEnumerable>();
      if (!isSeq) return false;

      var isGenericSeq = type.IsGenericType;
      // Non-generic types give false even when they implement IEnumerable<T>, so string and int[]
      // are not sequences here.
      if (!isGenericSeq) return false;

      // GetInterface leaves out the type itself, so IEnumerable<T> passed directly is taken as it
      // is. A generic type that is enumerable only through non-generic IEnumerable gives null.
      var enumerableType = type.IsInterface && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
        ? type : type.GetInterface("IEnumerable`1");
      if (enumerableType == null) return false;
      var genericArgs = enumerableType.GetGenericArguments();
      var elementType = genericArgs[0];
      // The element test uses assignability, so IEnumerable<string> counts as a sequence of
      // object.
      return IsA(elementType, target);
    }
    
    public static bool IsA<T>(this Type type)
    {
      return type.IsA(typeof(T));
    }

    public static bool IsA(this Type type, Type target)
    {
      if (type == null) throw new ArgumentNullException("type");
      if (target == null) throw new ArgumentNullException("target");
      // True when target is the type itself, one of its base types or an interface it implements.
      return target.IsAssignableFrom(type);
    }

    public static bool IsDefinitionEqual(this Type type, Type target)
    {
      if (type == null) throw new ArgumentNullException("type");
      if (target == null) throw new ArgumentNullException("target");

      // Both sides must be generic; any non-generic type gives false.
      if (!type.IsGenericType || !target.IsGenericType) return false;

      var lhs = type.IsGenericTypeDefinition 
        ? type 
        : type.GetGenericTypeDefinition();

      var rhs = target.IsGenericTypeDefinition 
        ? target 
        : target.GetGenericTypeDefinition();

      // Both sides are reduced to their definitions first, so List<int> and List<string> compare
      // as equal.
      return lhs.IsA(rhs);
    }

    /// <summary>
    /// Determines whether the specified type has been proxied. 
    /// When so, return the original type, otherwise return the specified type.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <returns>The unproxied type.</returns>
    public static Type GetUnproxiedType(this Type type)
    {
      if (type == null) throw new ArgumentNullException("type");
      // The name must end in "Proxy", optionally followed by an underscore and one digit:
      // "OrderProxy_3" matches, "OrderProxy_12" does not, and a match yields the base type.
      if (System.Text.RegularExpressions.Regex.IsMatch(type.Name, "Proxy(_\\d)?$"))
        return type.BaseType;

      return type;
    }

    public static IEnumerable<System.Reflection.PropertyInfo> GetPublicInstanceProperties(this Type type)
    {
      if (type == null) throw new ArgumentNullException("type");

      // Static and non-public properties are left out; inherited public instance properties are
      // included.
      return type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
    }

    /// <summary>
    /// Gets the type hierarchy.
    /// </summary>
    /// <param name="t">The t.</param>
    /// <param name="types">The types.</param>
    private static void getHierarchy(Type t, TypeHierarchyOrdering ordering, ICollection<Type> types)
    {
      // Recursion ends after System.Object, whose BaseType is null; an interface has no BaseType,
      // so it yields only itself.
      if (t == null) return;

      var parent = t.BaseType;

      switch (ordering)
      {
        case TypeHierarchyOrdering.BaseToDerived:
          // Recursing before adding puts the root first, for example object, then A, then B for B
          // deriving from A.
          getHierarchy(parent, ordering, types);
          types.Add(t);
          break;

        case TypeHierarchyOrdering.DerivedToBase:
          types.Add(t);
          getHierarchy(parent, ordering, types);
          break;

        default:
          // Reached only by values outside the two named members, such as an integer cast to the
          // enum.
          throw new ArgumentException("Unknown '{0}' value: {1}".ToFormat(ordering.GetType(), ordering));
      }
    }

    private static void ensureIsAssignable<TBase>(Type subtypeofTBase)
    {
      if (subtypeofTBase.IsA<TBase>()) return;

      var message = string.Format(typeof(TBase).IsInterface
                                    ? "Type {0} does not implement the interface {1}."
                                    : "Type {0} does not inherit from {1}.",
                                  subtypeofTBase.FullName,
                                  typeof(TBase).FullName);
      // The wording depends on whether TBase is an interface or a class.
      throw new InvalidCastException(message);
    }

    private static Func<object[], object> buildFactory(ConstructorInfo ctor)
    {
      // The lambda takes one object[]; parameter i reads element i and converts it to that
      // parameter's type, which unboxes value types.
      var ctorParams = ctor.GetParameters();
      var paramExprs = new Expression[ctorParams.Length];

      var applied = Expression.Parameter(typeof(object[]), "parameters");
      for (var i = 0; i < paramExprs.Length; i++)
      {
        // For ref and out parameters the element type is used, because the array slot holds the
        // plain value type.
        paramExprs[i] = Expression.Convert(
          Expression.ArrayIndex(applied, Expression.Constant(i)),
          ctorParams[i].ParameterType.IsByRef
            ? ctorParams[i].ParameterType.GetElementType()
            : ctorParams[i].ParameterType);
      }

      // A value type is boxed, as the delegate returns object.
      var ctorExpr = Expression.Convert(Expression.New(ctor, paramExprs), typeof(object));
      var lambda = Expression.Lambda<Func<object[], object>>(ctorExpr, applied);

      // Compiling is costly, which is why Instantiate caches the result per constructor.
      return lambda.Compile();
    }

    private static object instantiate(Type type, IEnumerable<object> args, BindingFlags flags)
    {
      var applied = args == null ? _emptyArgs : args.ToArray();
      // A null argument is matched as object, so GetConstructor finds no constructor whose
      // parameter at that position has another type.
      var types = applied.ConvertAll(a => a == null ? typeof(object) : a.GetType());
      var ctor = type.GetConstructor(flags, null, types, null);

      if (ctor != null)
      {
        // An exact match goes through the cached compiled factory.
        return ctor.Instantiate(applied);
      }
      try
      {
        // Activator does its own binding, so it can still find a constructor the exact lookup
        // missed.
        return Activator.CreateInstance(type, flags, null, applied, null);
      }
      catch (MissingMethodException ex)
      {
        var message = "";
        if (applied.Length == 0)
        {
          message = string.Format("Type {0} does not have a public default constructor and could not be instantiated.", type.FullName);
        }
        else
        {
          var sb = new StringBuilder();
          sb.AppendLine(string.Format("Type {0} does not have a public constructor matching arguments of the following types:", type.FullName));
          foreach (var arg in applied.Select(o => o == null ? typeof(object) : o.GetType()))
          {
            sb.AppendLine(arg.FullName);
          }
          message = sb.ToString();
        }
        // A missing constructor becomes an ArgumentException that lists the argument types, or
        // notes the missing default constructor when there are no arguments.
        throw new ArgumentException(message, ex);
      }
      catch (Exception ex)
      {
        var message = string.Format("Could not instantiate {0}.", type.FullName);
        // Every other failure is wrapped, including exceptions from the constructor itself, which
        // Activator reports as TargetInvocationException.
        throw new Exception(message, ex);
      }
    }

    /// <summary>
    /// Keyed by constructor and never cleared, so each compiled factory lives as long as the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<ConstructorInfo, Func<object[], object>> _factories
      = new ConcurrentDictionary<ConstructorInfo, Func<object[], object>>();

    /// <summary>
    /// One shared empty array stands for "no arguments" whenever args is null.
    /// </summary>
    private static readonly object[] _emptyArgs = new object[0];
  }
}
