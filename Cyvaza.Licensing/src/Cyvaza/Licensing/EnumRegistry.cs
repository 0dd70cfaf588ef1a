using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Cyvaza.Licensing
{
    public static class EnumRegistry
    {
        /// <summary>
        /// These caches are read without a lock, which a ConcurrentDictionary allows, and written
        /// only under a lock on the same dictionary, and each inner map is fully built before it
        /// is stored.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Dictionary<object, string>> _valueToName =
            new ConcurrentDictionary<Type, Dictionary<object, string>>();
        private static readonly ConcurrentDictionary<Type, Dictionary<object, string>> _valueToDescription =
            new ConcurrentDictionary<Type, Dictionary<object, string>>();
        private static readonly ConcurrentDictionary<Type, Dictionary<string, object>> _nameToValue =
            new ConcurrentDictionary<Type, Dictionary<string, object>>();

        /// <summary>
        /// Get a list of all values for a given type. Sorted by value, ascending.
        /// </summary>
        /// <typeparam name="TEnum">Enum type to get values of</typeparam>
        /// <returns>Read-only collection of all values of the type</returns>
        public static IEnumerable<TEnum> GetValues<TEnum>()
        {
            var namesToValues = GetNameToValueMap<TEnum>();

            // The map holds both names and descriptions, and aliases share values, so the same
            // value appears more than once until Distinct removes the repeats.
            var values = namesToValues.Select(kvp => (TEnum)kvp.Value).Distinct().ToList(); 

            // The default comparer orders enum values by their underlying numeric value.
            values.Sort();
            return values.AsReadOnly();
        }

        public static IReadOnlyList<TEnum> GetIndependentFlags<TEnum>(this TEnum value)
        {
            var type = typeof (TEnum);

            if (!type.IsEnum)
                throw new ArgumentException(string.Format("EnumType {0} is not a valid enum.", type));
            if (type.GetCustomAttribute<FlagsAttribute>() == null)
                throw new ArgumentException(string.Format("EnumType {0} is not flagged as usablefor flags.", type));

            // A negative underlying value makes Convert.ToUInt64 throw OverflowException.
            var enumValue = Convert.ToUInt64(value);
            // A zero value yields a single-item list holding the zero value itself, not an empty
            // list.
            if (enumValue == 0)
                return new[] {value};

            // The cast holds because GetValues returns the read-only wrapper from AsReadOnly.
            var all = (IReadOnlyCollection<TEnum>)GetValues<TEnum>();
            var foundFlags = new List<TEnum>(all.Count);
            // currentValue only ever takes powers of two, so composite members are never matched.
            // Example: members 1, 2, 3, 4 and value 7 give 1, 2, 4. At 3, currentValue rises to 4
            // and does not equal 3.
            ulong currentValue = 1;
            foreach (var flagValue in all)
            {
                var flag = Convert.ToUInt64(flagValue);
                if (flag == 0)
                    //skip our None values.
                    continue;

                //the next flag should be twice the previous flag ex: flags 1,2,4
                while (currentValue < flag)
                    currentValue <<= 1;

                //see if we have a match. If we do, add to our list
                if (flag == currentValue && (enumValue & currentValue) != 0)
                    foundFlags.Add(flagValue);
            }

            return foundFlags.AsReadOnly();
        }

        /// <summary>
        /// Gets the description text for the enum, as set in a DescriptionAttribute. 
        /// </summary>
        /// <param name="value">This instance</param>
        /// <returns>The text inside a DescriptionAttribue of this instance</returns>
        public static string ToDescription(this Enum value)
        {
            string name;
            // A value with no entry, such as a combined flag value or a skipped "None" entry,
            // leaves name null, and null is returned.
            GetValueToDescriptionMap(value.GetType()).TryGetValue(value, out name);
            return name;
        }

        /// <summary>
        /// Get a list of all names for a given type. Enum constants do not have a defined order, 
        /// though they are usually in ascending order by value. If you need a specific order you should 
        /// use GetValues.
        /// </summary>
        /// <typeparam name="TEnum">Enum type to get names of</typeparam>
        /// <returns>Read-only collection of all names for the type.</returns>
        public static IEnumerable<string> GetNames<TEnum>()
        {
            var values = GetNameToValueMap<TEnum>();
            return values.Select(value => value.Key).ToList().AsReadOnly();
        }

        /// <summary>
        /// Gets the name the instance of the enum 
        /// </summary>
        /// <param name="value">This instance</param>
        /// <returns>The name of this instance. Even for flag enums, this will be unnamed so use ToString.</returns>
        public static string GetName(this Enum value)
        {
            string name;
            // A missing value returns null instead of throwing.
            GetValueToNameMap(value.GetType()).TryGetValue(value, out name);
            return name;
        }

        /// <summary>
        /// Parses the names of the specified enum type and gets it's value.
        /// </summary>
        /// <typeparam name="T">The type of enum to be parsed</typeparam>
        /// <param name="name">The name of the enum instance to retrieve</param>
        /// <returns>The value of the enum specified by the name</returns>
        public static T GetValue<T>(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            object value;
            // The lookup is case-sensitive and accepts either a constant name or a
            // DescriptionAttribute text.
            if (!GetNameToValueMap<T>().TryGetValue(name, out value))
                throw new InvalidOperationException(string.Format("The enum type {0} does not contain enum named {1}", typeof(T), name));
            return (T)value;
        }

        private static Dictionary<string, object> GetNameToValueMap<T>()
        {
            return GetNameToValueMap(typeof(T));
        }

        private static Dictionary<string, object> GetNameToValueMap(Type t)
        {
            if (t == null)
                throw new ArgumentNullException("t");
            if (!t.IsEnum)
                throw new ArgumentException("type must be an enum");

            // A double-checked read: the check inside the lock keeps two threads from building the
            // same type's map twice.
            Dictionary<string, object> nameToValue;
            //first try without locking: _nameToValue 
            if (_nameToValue.TryGetValue(t, out nameToValue))
                return nameToValue;

            //next lock and try again
            lock (_nameToValue)
            {
                if (_nameToValue.TryGetValue(t, out nameToValue))
                    return nameToValue;

                //create the data: Names => Values
                string[] names = Enum.GetNames(t);
                // Every constant name becomes a key. Descriptions are added afterwards, so a name
                // always wins over a description with the same text.
                nameToValue = names.ToDictionary(name => name, name => Enum.Parse(t, name));
                // ignore everything that doesn't have a description attribute, and do not treat
                // this as an error if it's not there because we are only getting the description
                var descriptions = (from field in t.GetFields(BindingFlags.Public | BindingFlags.Static)
                            let attribute = field.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().FirstOrDefault()
                            let value = field.GetValue(null)
                            select new { Attribute = attribute, Value = value })
                    .Where(item => item.Attribute != null)
                    .Select(item => new { item.Value, item.Attribute.Description });

                // A description equal to an existing key is skipped. When two descriptions are
                // equal, the later one overwrites the earlier.
                foreach (var nameWithValue in descriptions.Where(nameValue => !nameToValue.ContainsKey(nameValue.Description)))
                    nameToValue[nameWithValue.Description] = nameWithValue.Value;

                //save our results
                _nameToValue[t] = nameToValue;
            }
            return nameToValue; 
        }

        private static Dictionary<object, string> GetValueToDescriptionMap(Type t)
        {
            Func<object, string> nameLookup = value =>
            {
                // value.ToString on a combined flag value gives "A, B". GetMember finds no such
                // member, so the code falls back to Enum.GetName, which also returns null for it.
                var description = GetDescription(t, (Enum)value);

                if (description == null)
                    description = Enum.GetName(t, value);

                return description;
            };

            return GetValueToMap(t, _valueToDescription, nameLookup);
        }

        private static Dictionary<object, string> GetValueToNameMap(Type t)
        {
            return GetValueToMap(t, _valueToName, value => Enum.GetName(t, value));
        }

        private static Dictionary<object, string> GetValueToMap(Type t, ConcurrentDictionary<Type, Dictionary<object, string>> cache, Func<object, string> nameLookup)
        {
            Dictionary<object, string> valuesToNames;
            //first try without locking
            if (cache.TryGetValue(t, out valuesToNames))
                return valuesToNames;

            //next lock and try again
            lock (cache)
            {
                // The check is repeated under the lock because another thread may have stored the
                // map after the unlocked check.
                if (cache.TryGetValue(t, out valuesToNames))
                    return valuesToNames;

                //create the data: Values => Names
                var values = Enum.GetValues(t).Cast<object>();
                valuesToNames = new Dictionary<object, string>();
                foreach (var value in values)
                {
                    // nameLookup may return null for values without a name, and StartsWith on null
                    // would then throw NullReferenceException, which this catch does not handle.
                    string name = nameLookup(value);

                    try
                    {
                        // Entries whose name or description starts with "None" are left out, so
                        // lookups for them return null.
                        if (IsMultipleValuesForFlagZero(name))
                            continue;

                        // Aliased constants appear once per name in Enum.GetValues, so only the
                        // first entry for a value is kept.
                        if (!valuesToNames.ContainsKey(value))
                            valuesToNames.Add(value, name);
                    }
                    catch (ArgumentException)
                    {
                        throw new ArgumentException("You cannot have multiple enum values with the same name or value " + name);
                    }
                }
                
                cache[t] = valuesToNames;
            }
            return valuesToNames;
        }

        /// <summary>
        /// Enums that use None=0 are not unique names since Outlook.Appointment =0 and None = 0
        /// </summary>
        private static bool IsMultipleValuesForFlagZero(string name)
        {
            // This is an ordinal-by-culture prefix test, so "NoneSelected" is skipped as well.
            return name.StartsWith("None");
        }

        private static string GetDescription(Type enumType, Enum value)
        {
            // When several members are found, the first one's attribute is used.
            MemberInfo[] memInfo = enumType.GetMember(value.ToString());
            if (memInfo.Length == 0)
                return null;
            object[] attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0)
                return null;
            return ((DescriptionAttribute)attributes[0]).Description;
        }
    }
}
