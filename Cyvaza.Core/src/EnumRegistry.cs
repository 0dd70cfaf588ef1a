namespace Cyvaza.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Facilitates programmatically retrieving Enum information.
    /// </summary>
    /// <remarks>
    /// <para>Methods are <c>static</c> for convenience and economy of code. For injecting and testing concerns
    /// please create an <see cref="IEnumRegistry"/> implementation.</para>
    /// </remarks>
    public static class EnumRegistry
    {
        /// <summary>
        /// Each cache is filled once per enum type under a lock on the dictionary itself; reads
        /// before the lock need no lock, since the caches are concurrent dictionaries.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Dictionary<object, string>> _descriptionMap = new ConcurrentDictionary<Type, Dictionary<object, string>>();
        private static readonly ConcurrentDictionary<Type, Dictionary<object, string>> _nameMap = new ConcurrentDictionary<Type, Dictionary<object, string>>();
        private static readonly ConcurrentDictionary<Type, Dictionary<string, object>> _valueMap = new ConcurrentDictionary<Type, Dictionary<string, object>>();

        /// <summary>
        /// Returns all distinct <see cref="Enum"/> values for the given <typeparamref name="TEnum"/>
        /// </summary>
        /// <typeparam name="TEnum"></typeparam>
        /// <returns></returns>
        public static IEnumerable<TEnum> GetValues<TEnum>()
        {
            // getValueMap handles whether or not typeof(TEnum).IsEnum
            var valueMap = getValueMap<TEnum>();

            // Distinct is needed because aliased names and description keys map to the same
            // underlying value, which would otherwise repeat.
            return valueMap.Select(kvp => (TEnum)kvp.Value).Distinct().ToList();
        }

        /// <summary>
        /// Uses reflection to acquire the
        /// <see cref="DescriptionAttribute"/>.<see cref="DescriptionAttribute.Description"/>.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ToDescription(this Enum value)
        {
            // The runtime type is used, so a boxed value of any enum type selects its own cached
            // map.
            var type = value.GetType();
            var valueMap = getDescriptionMap(type);

            string description;
            // A value with no entry, such as an undefined numeric value, leaves description null,
            // so callers can receive null.
            valueMap.TryGetValue(value, out description);

            return description;
        }

        /// <summary>
        /// Returns all distinct names for the given <typeparamref name="TEnum"/>.
        /// </summary>
        /// <typeparam name="TEnum"></typeparam>
        /// <returns></returns>
        public static IEnumerable<string> GetNames<TEnum>()
        {
            // getValueMap handles whether or not typeof(TEnum).IsEnum
            var valueMap = getValueMap<TEnum>();

            // Names include both the declared constant names and any description texts added as
            // extra keys.
            return valueMap.Select(kvp => kvp.Key).ToList().AsReadOnly();
        }

        /// <summary>
        /// Returns the name of the <param name="value"></param>.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetName(this Enum value)
        {
            var type = value.GetType();
            var nameMap = getNameMap(type);

            string name;
            // An undefined numeric value yields null rather than throwing.
            nameMap.TryGetValue(value, out name);

            return name;
        }

        /// <summary>
        /// Returns an enum value with the given name.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">Enum name.</param>
        /// <returns>Enum value.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">
        /// <paramref name="name"/> is not the name of a constant defined
        /// in <typeparamref name="T"/>.
        /// </exception>
        public static T GetValue<T>(string name)
        {
            if (name == null) { throw new ArgumentNullException("name"); }

            var valueMap = getValueMap<T>();

            object value;
            // Lookup is case-sensitive, and description texts are accepted as well as constant
            // names.
            if (!valueMap.TryGetValue(name, out value))
            {
                var error = string.Format("Enum {0} value '{1}' is not valid.", typeof(T), name);

                throw new InvalidOperationException(error);
            }

            return (T)value;
        }

        private static Dictionary<string, object> getValueMap<TEnum>()
        {
            var type = typeof(TEnum);

            return getValueMap(type);
        }

        private static Dictionary<string, object> getValueMap(Type type)
        {
            if (type == null) { throw new ArgumentNullException("type"); }
            if (!type.IsEnum) { throw new ArgumentException("Type must be a System.Enum."); }

            Dictionary<string, object> valueMap;
            // First check runs without the lock for speed; the check is repeated inside the lock
            // so only one thread builds the map.
            if (_valueMap.TryGetValue(type, out valueMap))
            {
                return valueMap;
            }

            lock (_valueMap)
            {
                if (_valueMap.TryGetValue(type, out valueMap))
                {
                    return valueMap;
                }
                else
                {
                    // Enum.GetNames lists every declared name, so aliases with equal values each
                    // become a key.
                    var enumNames = Enum.GetNames(type);
                    var enumValues = enumNames.Select(n => Tuple.Create(n, Enum.Parse(type, n)));

                    valueMap = enumValues.ToDictionary(t => t.Item1, t => t.Item2);

                    // Collects each public static field that carries a DescriptionAttribute,
                    // pairing its description text with the field's value.
                    var newValues =
                        from f in type.GetFields(BindingFlags.Public | BindingFlags.Static)

                        let attributes = f.GetCustomAttributes(typeof(DescriptionAttribute), false)
                        let attr = attributes.Cast<DescriptionAttribute>().FirstOrDefault()

                        let val = f.GetValue(null)
                        select new { Attribute = attr, Value = val }
                            into a

                            where a.Attribute != null
                            select new { a.Value, Key = a.Attribute.Description };

                    // A description equal to an existing name is skipped so it cannot override the
                    // constant of that name; this query is lazy and reads valueMap while the loop
                    // below writes to it.
                    var keys = newValues.Where(d => !valueMap.ContainsKey(d.Key));

                    foreach (var key in keys)
                    {
                        valueMap[key.Key] = key.Value;
                    }

                    // The map is published only after it is fully built, so readers outside the
                    // lock never see a partial map.
                    _valueMap[type] = valueMap;
                }
            }

            return valueMap;
        }

        private static Dictionary<object, string> getNameMap(Type type)
        {
            // Enum.GetName returns one of the names for aliased values, so aliases share a single
            // name here.
            return getLookup(type, _nameMap, v => Enum.GetName(type, v));
        }

        private static Dictionary<object, string> getDescriptionMap(Type type)
        {
            // Falls back to the constant name when the member has no DescriptionAttribute.
            return getLookup(type, _descriptionMap, v => getDescription(type, (Enum)v) ?? Enum.GetName(type, v));
        }

        /// <summary>
        /// Shared double-checked build of a value-to-text map for one enum type, cached in
        /// mapLookup.
        /// </summary>
        private static Dictionary<object, string> getLookup(Type type, ConcurrentDictionary<Type, Dictionary<object, string>> mapLookup, Func<object, string> projector)
        {
            Dictionary<object, string> map;

            if (mapLookup.TryGetValue(type, out map))
            {
                return map;
            }
            else
            {
                lock (mapLookup)
                {
                    if (mapLookup.TryGetValue(type, out map))
                    {
                        return map;
                    }
                    else
                    {
                        // Keys are boxed enum values; boxed equality compares type and value, so
                        // aliases collide and only the first is kept.
                        map = new Dictionary<object, string>();

                        // NOTE: Duplicate values should not be added to the lookup.
                        var values = Enum.GetValues(type).Cast<object>();

                        foreach (var value in values)
                        {
                            var name = projector(value);

                            try
                            {
                                if (isIgnored(name)) { continue; }

                                if (!map.ContainsKey(value)) // ignore dupes
                                {
                                    map.Add(value, name);
                                }
                            }
                            catch (ArgumentException)
                            {
                                // Only reachable if map.Add throws; the rethrow names the
                                // projected text and drops the original exception.
                                throw new ArgumentException("Key collision with: " + name);
                            }
                        }

                        mapLookup[type] = map;
                    }
                }
            }

            return map;
        }

        private static bool isIgnored(string value)
        {
            return false;
        }

        private static string getDescription(Type type, Enum value)
        {
            // For an aliased value ToString gives one of the names, and GetMember finds that
            // member's attributes.
            var members = type.GetMember(value.ToString());
            if (members.Length == 0) { return null; }

            var attributes = members[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes.Length == 0)
            {
                return null;
            }

            return ((DescriptionAttribute)attributes[0]).Description;
        }
    }
}
