/*
 * Builds a protobuf-net RuntimeTypeModel by reflection for StorageServiceBaseClass and its
 * subclasses. GenerateModel picks the root types. generateModel then registers each type in two
 * steps: addType sets its callbacks and adds its properties as fields, and addSubTypes links its
 * direct descendants as protobuf subtypes. The fields and subtypes of one type share a single
 * number sequence, counted from what is already registered, so numbering depends on the order of
 * registration. Property types that are not yet in the model are added the same way, recursively.
 * All state is static, so _model and AllRelevantTypes hold whatever the latest GenerateModel call
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ProtoBuf.Meta;

namespace Cyvaza.Core.Storage
{
    public class ProtoBufModelBuilder
    {
        /// <summary>
        /// Every helper reads and writes this model; it stays null until a GenerateModel call sets
        /// it.
        /// </summary>
        private static RuntimeTypeModel _model;
        /// <summary>
        /// Compared against Type.FullName in generateModel; a type listed here is never registered
        /// as a contract type, so properties of that type add no model entries of their own.
        /// </summary>
        static readonly List<string> TypesToIgnore = new List<string> { typeof(Object).FullName, typeof(Guid).FullName, typeof(String).FullName, typeof(Int32).FullName, typeof(Boolean).FullName, typeof(Byte).FullName, typeof(Double).FullName, "AddWhateverYouLikeIfYourAnnoyedByErrorMessages" };

        /// <summary>
        /// getDirectDescendentsOfType searches these candidate types; each GenerateModel call
        /// rebuilds the list.
        /// </summary>
        private static List<Type> AllRelevantTypes { get; set; }

        /// <summary>
        /// Fills the default model with StorageServiceBaseClass and the subclasses found in the
        /// given assemblies.
        /// </summary>
        internal static void GenerateModel(params Assembly[] knownAssemblies)
        {
            if (RuntimeTypeModel.Default.IsDefined(typeof (StorageServiceBaseClass)))
            {
                RuntimeTypeModel.Create();
            }
            // Works on RuntimeTypeModel.Default, so a second call extends the same model; addType
            // and addFields skip callbacks and fields that are already present.
            _model = RuntimeTypeModel.Default;
            AllRelevantTypes = new List<Type> { typeof(StorageServiceBaseClass) };
            foreach (var assembly in knownAssemblies)
            {
                // IsSubclassOf also matches indirect subclasses; each one is still linked only to
                // its direct base, when the loop in generateModel reaches that base.
                AllRelevantTypes.AddRange(from x in assembly.GetTypes()
                                          where x.IsSubclassOf(typeof (StorageServiceBaseClass))
                                          select x);
            }
            generateModel(AllRelevantTypes.ToArray());
            
            GetSchema();

        }

        /// <summary>
        /// Builds a new model from a single type, makes it the shared _model, and returns it as
        /// object for the caller to cast.
        /// </summary>
        public static object GenerateModel(Type type)
        {
           
            _model = RuntimeTypeModel.Create();
            AllRelevantTypes = new List<Type> { type };
            generateModel(AllRelevantTypes.ToArray());
            GetSchema();
            return _model;
        }

        /// <summary>
        /// Returns the .proto text for StorageServiceBaseClass from the current model; a
        /// GenerateModel call must come first, because _model starts out null.
        /// </summary>
        public static string GetSchema()
        {
           return _model.GetSchema(typeof(StorageServiceBaseClass));
        }

        /// <summary>
        /// The recursive walk starts here: addType registers the type and its fields, and can
        /// recurse back into this method for property types; addSubTypes then links the type's
        /// direct descendants.
        /// </summary>
        private static void generateModel(params Type[] types)
        {
            foreach (var type in types)
            {
                if (type.Namespace != null && TypesToIgnore.Contains(type.FullName))
                {
                    continue;
                }
                addType(type);
                addSubTypes(type);
            }
        }

        
        private static void addSubTypes(Type type)
        {
            
            var subtypes = getDirectDescendentsOfType(type);
            
            foreach (var subType in subtypes)
            {
                // A subtype can come from both AllRelevantTypes and the model; once the first copy
                // is linked, this check finds it and skips the second.
                if (checkForDuplicates(type, subType)) { continue;}
                var meta = addSubType(subType, type);
                // The subtype gets its fields now; later addFields calls for it return early
                // because those fields exist.
                addFields(meta, subType);
            }
        }

        private static IEnumerable<Type> getDirectDescendentsOfType(Type type)
        {
            // Only direct children qualify, because t.BaseType must equal type; a grandchild is
            // not returned here.
            var subtypes = from t in AllRelevantTypes where t.BaseType == type select t;
            // Adds types whose base is this type and that entered the model by another route, such
            // as recursion over property types.
            var previouslyUnknownSubtypes = getDirectDescendentsOfPreviouslyUnknownTypes(type);
            // Turns the scanned query into an array once, so Any and Concat do not each run it
            // again.
            var scannedSubtypes = subtypes as Type[] ?? subtypes.ToArray();
            subtypes = scannedSubtypes.Any() ? scannedSubtypes.Concat(previouslyUnknownSubtypes) : previouslyUnknownSubtypes;
            return subtypes;
        }

        private static IEnumerable<Type> getDirectDescendentsOfPreviouslyUnknownTypes(Type type)
        {
            return _model.GetTypes().Cast<MetaType>().Where(x => x.Type.BaseType == type).Select(x=>x.Type);
        }

        /// <summary>
        /// Fields and subtypes share one number space: a type with 3 fields and 1 subtype gets 5
        /// next. The count equals the highest number in use only while numbers were handed out as
        /// 1, 2, 3 in turn.
        /// </summary>
        private static int getNextTypeNumber(Type type)
        {
            var metaType = _model[type];
            var fieldCount = metaType.GetFields().Count();
            var subtypeCount = metaType.GetSubtypes().Count();
            return fieldCount + subtypeCount + 1;
        }

        private static MetaType addSubType(Type childType, Type type)
        {
            var typeNum = getNextTypeNumber(type);
            var metaType = _model[type];
            metaType.AddSubType(typeNum, childType);
            // Finds the entry just added by its number and returns the derived type's MetaType,
            // which addSubTypes then fills with fields.
            return metaType.GetSubtypes().First(x => x.FieldNumber == typeNum).DerivedType;
        }

        private static bool checkForDuplicates(Type type, Type subType)
        {
            var subtypes = _model[type].GetSubtypes();
            return subtypes.Any(x => x.DerivedType.Type == subType);
        }

        private static void addType(Type type)
        {
            // With applyDefaultBehaviour false, protobuf-net infers no members itself, so the
            // contract holds only what addFields and addSubType register.
            var meta = _model.Add(type, false);
            // Callbacks already set are kept: once a serializer has been generated for the type,
            // setting them again throws, as on a second GenerateModel.
            if (!meta.HasCallbacks) setCallbacks(type, meta);
            addFields(meta, type);
        }


        /// <summary>
        /// Passes the marked methods to SetCallbacks in the order it takes them: before serialize,
        /// after serialize, before deserialize, after deserialize; nothing is set when the type
        /// marks none.
        /// </summary>
        private static void setCallbacks(Type type, MetaType meta)
        {
            var onProtoDeserialized = getMethodName<OnProtoDeserializedAttribute>(type);
            var onProtoDeserializing = getMethodName<OnProtoDeserializingAttribute>(type);
            var onProtoSerialized = getMethodName<OnProtoSerializedAttribute>(type);
            var onProtoSerializing = getMethodName<OnProtoSerializingAttribute>(type);
            if (onProtoDeserialized != null || onProtoDeserializing != null || onProtoSerialized != null || onProtoSerializing!=null)
            {
                meta.SetCallbacks(onProtoSerializing, onProtoSerialized, onProtoDeserializing, onProtoDeserialized);
            }
        }

        /// <summary>
        /// Returns the name of the first instance method, public or not, that carries T, or null
        /// when none does; protobuf-net then resolves the callback by that name.
        /// </summary>
        private static string getMethodName<T>(Type type) where T:Attribute
        {
            var method = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(x => x.GetCustomAttributes<T>().Any());

            return method == null ? null : method.Name;
        }

        private static void addFields(MetaType meta, Type type)
        {
            // A type gets its fields only once, so a repeated call for it changes nothing: this
            // covers a second GenerateModel, or a subtype reached through both addSubType and
            // generateModel.
            if (meta.GetFields().Any()) { return; }
            // Public properties not marked IgnoreDuringSerialization, plus non-public instance
            // properties marked AddPrivateMember; the ignore attribute is not checked on the
            // private ones.
            var properties = getPropertiesThatArentMarkedToBeIgnored(type);
            var privateProps = getDecoratedPrivateProperties(type);
            properties = properties.Concat(privateProps);

            // Sorted by name, so field numbers do not depend on reflection order and the wire
            // format stays the same across runtimes and builds.
            var sortedProperties = properties.ToArray();
            Array.Sort(sortedProperties, (x, y) => String.Compare(x.Name, y.Name, StringComparison.Ordinal));
            properties = sortedProperties;

            // Read-only properties are skipped. Example: writable properties Name and Age on a
            // type with no subtypes become Age = 1 and Name = 2.
            foreach (var prop in properties.Where(x => x.CanWrite))
            {
                // Any exception is swallowed, so a property that can't be added is left out
                // without an error.
                try
                {
                    // Counted afresh on each pass, so a property whose AddField throws leaves no
                    // gap in the numbers.
                    var seqNumber = 1 + meta.GetSubtypes().Count() + meta.GetFields().Count(); 
                    var valueMember = meta.AddField(seqNumber, prop.Name);
                    // This checks the model being built, which is a separate one under
                    // GenerateModel(Type).
                    if (_model.IsDefined(prop.PropertyType)) { continue; }
                    // Only unregistered types recurse, which stops a self-referencing type from
                    // looping, because its own type is already defined when its property is
                    // reached.
                    generateModelForIncludedTypes(prop.PropertyType, valueMember);
                }
                catch (Exception)
                {
                   //cant add field.
                }
            }
        }

        /// <summary>
        /// GetProperties with no flags returns public properties, static ones included.
        /// </summary>
        private static IEnumerable<PropertyInfo> getPropertiesThatArentMarkedToBeIgnored(Type type)
        {
            return type.GetProperties()
                  .Where(
                      x => !x.GetCustomAttributes<IgnoreDuringSerialization>().Any()).ToArray();
        }
        private static IEnumerable<PropertyInfo> getDecoratedPrivateProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
                  .Where(
                      x => x.GetCustomAttributes<AddPrivateMemberAttribute>().Any()).ToArray();
        }

        /// <summary>
        /// Picks the types a property brings into the model: the element type of an array, the type
        /// arguments of a generic, otherwise the type itself. Example: int[] gives Int32, and
        /// Dictionary&lt;string, Foo&gt; gives String and Foo.
        /// </summary>
        private static void generateModelForIncludedTypes(Type propertyType, ValueMember valueMember)
        {
            var typesToAdd = new List<Type>();
            if (propertyType.HasElementType)
            {
                typesToAdd.Add(propertyType.GetElementType());
            }
            else if (propertyType.IsGenericType)
            {
                typesToAdd.AddRange(propertyType.GetGenericArguments());
            }
            else
            {
                typesToAdd.Add(propertyType);
            }

            // The field is packed only when every collected type is primitive: int[] is packed,
            // List<string> is not.
            valueMember.IsPacked = typesToAdd.All(x => x.IsPrimitive);

            // Listed types such as Int32 or String are dropped by generateModel; any other type is
            // registered like a contract type.
            generateModel(typesToAdd.ToArray());
        }
    }
}
