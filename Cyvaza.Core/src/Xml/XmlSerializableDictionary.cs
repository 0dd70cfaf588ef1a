namespace Cyvaza.Core.Xml
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml;
  using System.Xml.Schema;
  using System.Xml.Serialization;
  using Cyvaza.Core.Extensions;
  using L = System.Linq.Enumerable;

  /// <summary>
  /// Represents a dictionary capable of being serialized via two
  /// specific serializers for keys and values, respectively.
  /// </summary>
  /// <typeparam name="TKey">
  /// The type to serialize whose instances will act as keys in the dictionary.
  /// </typeparam>
  /// <typeparam name="TValue">
  /// The type to serialize whose instances will act as values in the dictionary.
  /// </typeparam>
  [Serializable]
  [XmlRoot(Namespace = "http://ns.example/2013/exlx")]
  [XmlSchemaProvider("GetSchema")]
  public class XmlSerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
  {
    /// <summary>
    /// Represents a pair of XML element names for the collection.
    /// </summary>
    private const string ItemName = "Item";
    private const string KeyName = "Key";
    private const string ValueName = "Value";

    /// <summary>
    /// Allows the key in a key/value pair to be encoded at serialization.
    /// </summary>
    private static readonly XmlSerializer _keySerializer;

    /// <summary>
    /// Allows the value in a key/value pair to be encoded at serialization.
    /// </summary>
    private static readonly XmlSerializer _valueSerializer;

    /// <summary>
    /// A type mapping from <see cref="TKey"/> to an XML type.
    /// </summary>
    private static readonly XmlTypeMapping _keyMapping;

    /// <summary>
    /// A type mapping from <see cref="TValue"/> to an XML type.
    /// </summary>
    private static readonly XmlTypeMapping _valueMapping;

    public XmlSerializableDictionary()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="XmlSerializableDictionary{TKey,TValue}"/> class.
    /// </summary>
    /// <param name="dictionary">
    /// A dictionary whose entries will be initially contained in this instance.
    /// </param>
    public XmlSerializableDictionary(IEnumerable<KeyValuePair<TKey, TValue>> dictionary)
    {
      // Duplicate keys in the source throw as in Dictionary.Add.
      this.AddAll(dictionary);
    }

    /// <summary>
    /// Prepares this instance to resolve <see cref="T:System.Xml.Schema.XmlSchemaSet"/>.
    /// </summary>
    /// <remarks>
    /// Name mangling occurs here because the values produced by 
    /// <see cref="M:System.Xml.Serialization.XmlSchemaExporter.ExportTypeMapping(System.Xml.Serialization.XmlTypeMapping)"/>
    /// are only unique within the particulars of the current 
    /// export (i.e. single-use and transient).
    /// </remarks>
    public static XmlQualifiedName GetSchema(XmlSchemaSet schemaSet)
    {
      // A fresh XmlSchemas is used for each export, because exported type names are only unique
      // within one export.
      var mappedSchemaSet = new XmlSchemas();
      var exporter = new XmlSchemaExporter(mappedSchemaSet);

      exporter.ExportTypeMapping(_keyMapping);
      exporter.ExportTypeMapping(_valueMapping);

      var cyvazaSchema = mappedSchemaSet.GetSchemas("http://ns.example/2013/exlx").Cast<XmlSchema>().Single();

      // remove all of the element declarations created by the export for the 
      // key type <TKey> and value type <TValue>.
      cyvazaSchema.Items
        .OfType<XmlSchemaElement>()
        .ToList()
        .Iter(e => cyvazaSchema.Items.Remove(e));

      var keyName = _keyMapping.XsdTypeName;
      var valueName = _valueMapping.XsdTypeName;
      var keySchema = createKeySchema(keyName);
      var valueSchema = createValueSchema(valueName);
      var itemSchema = createItemSchema(keySchema, valueSchema);

      //mangle the name of the schema so that it is unlikely to be clobbered 
      //by another component. 
      var id = string.Format("DictionaryOf{0}To{1}", keyName, valueName);
      var schema = new XmlSchema
      {
        TargetNamespace = "http://ns.example/2013/exlx",
        AttributeFormDefault = XmlSchemaForm.Unqualified,
        ElementFormDefault = XmlSchemaForm.Qualified,
        Id = id
      };

      var itemType = new XmlSchemaComplexType
      {
        Name = "{0}To{1}ItemType".ToFormat(keyName, valueName),
        Particle = itemSchema
      };

      schema.Items.Add(itemType);

      var dictionaryType = createDictionarySchema(itemType, id);
      schema.Items.Add(dictionaryType);

      // The new schema absorbs every schema exported in the shared namespace. Those are then
      // removed so that the namespace is added to the set only once.
      var existingSchemas = mappedSchemaSet.GetSchemas("http://ns.example/2013/exlx").Cast<XmlSchema>().ToList();
      schema.MergeSchemas(existingSchemas);

      existingSchemas.Iter(s => mappedSchemaSet.Remove(s));
      mappedSchemaSet.Iter(s => schemaSet.Add(s));
      schemaSet.Add(schema);
      // The handler turns compile errors into XmlException. Warnings are ignored.
      schemaSet.ValidationEventHandler += handleValidation;
      schemaSet.Compile();

      return new XmlQualifiedName(id, "http://ns.example/2013/exlx");
    }

    XmlSchema IXmlSerializable.GetSchema()
    {
      // explicit declaration that this implementation adds no schemas to the accessing schema set.
      return null;
    }

    void IXmlSerializable.ReadXml(XmlReader reader)
    {
      // IsEmptyElement must be read before Read() moves past the start tag. An empty element has
      // no end tag to consume.
      var wasEmpty = reader.IsEmptyElement;
      reader.Read();
      if (wasEmpty) return;

      readItems(reader);
      reader.MoveToContent();
      reader.ReadEndElement();
    }

    void IXmlSerializable.WriteXml(XmlWriter writer)
    {
      // Each Item holds Key then Value, the same order readItems expects and the schema sequence
      // declares.
      foreach (var key in Keys)
      {
        writer.WriteStartElement(ItemName, "http://ns.example/2013/exlx");
        _keySerializer.Serialize(writer, key);
        var value = this[key];
        _valueSerializer.Serialize(writer, value);
        writer.WriteEndElement();
      }
    }

    private static XmlSchemaComplexType createDictionarySchema(XmlSchemaComplexType itemType,
      string name)
    {
      var sequence = new XmlSchemaSequence();
      sequence.Items.Add(new XmlSchemaElement
      {
        Name = ItemName,
        SchemaTypeName = new XmlQualifiedName(itemType.Name, "http://ns.example/2013/exlx"),
        MinOccurs = 0,
        MaxOccursString = "unbounded"
      });

      return new XmlSchemaComplexType
      {
        Name = name,
        Particle = sequence
      };
    }

    private static XmlSchemaSequence createItemSchema(XmlSchemaElement keyElement,
      XmlSchemaElement valueElement)
    {
      return new XmlSchemaSequence { Items = { keyElement, valueElement } };
    }

    private static XmlSchemaElement createKeySchema(string keyName)
    {
      return new XmlSchemaElement
        {
          Name = KeyName,
          MinOccurs = 1,
          MaxOccurs = 1,
          IsNillable = false,
          SchemaTypeName = new XmlQualifiedName(keyName, _keyMapping.XsdTypeNamespace)
        };
    }

    private static XmlSchemaElement createValueSchema(string valueName)
    {
      return new XmlSchemaElement
        {
          Name = ValueName,
          MinOccurs = 1,
          MaxOccurs = 1,
          IsNillable = true,
          SchemaTypeName = new XmlQualifiedName(valueName, _valueMapping.XsdTypeNamespace)
        };
    }

    private static void handleValidation(object sender, ValidationEventArgs e)
    {
      if (e.Severity == XmlSeverityType.Error)
        throw new XmlException(e.Message, e.Exception);
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private static void printSchemas(XmlSchemaSet schemaSet, string name)
    { }

    /// <summary>
    /// add all elements from table to the items of target
    /// </summary>
    private static void addTableToSchema(XmlSchema target, XmlSchemaObjectTable table)
    {
      var iter = table.GetEnumerator();
      while (iter.MoveNext())
        target.Items.Add((XmlSchemaObject)iter.Value);
    }

    /// <summary>
    /// Reads Item elements until the end tag of the wrapper. Any unknown node or attribute aborts
    /// the read with an exception, so partial input is never skipped silently.
    /// </summary>
    private void readItems(XmlReader reader)
    {
      var events = new XmlDeserializationEvents
        {
          OnUnknownAttribute = throwSchemaException,
          OnUnknownElement = throwSchemaException,
          OnUnknownNode = throwSchemaException,
          OnUnreferencedObject = throwSchemaException,
        };

      while (reader.MoveToContent() != XmlNodeType.EndElement)
      {
        try
        {
          reader.CheckState(ItemName, "http://ns.example/2013/exlx", GetType());

          // An empty Item cannot hold the required Key and Value, so it is rejected before reading
          // starts.
          if (reader.IsEmptyElement)
          {
            throw new XmlDeserializationException(
              GetType(),
              "Empty element not permitted: {0}".ToFormat(reader.Name));
          }

          reader.ReadStartElement(ItemName, "http://ns.example/2013/exlx");

          var key = readKey(reader, ref events);
          var value = readValue(reader, ref events);
          // A repeated key in the XML throws ArgumentException from Add.
          Add(key, value);

          reader.MoveToContent();
          reader.ReadEndElement();
        }
        catch (Exception)
        {
          throw;
        }
      }
    }

    private TKey readKey(XmlReader reader, ref XmlDeserializationEvents events)
    {
      return (TKey)_keySerializer.Deserialize(reader, events);
    }

    private TValue readValue(XmlReader reader, ref XmlDeserializationEvents events)
    {
      return (TValue)_valueSerializer.Deserialize(reader, events);
    }

    private void throwSchemaException(object sender, UnreferencedObjectEventArgs args)
    {
      throw new XmlSchemaValidationException(
        "Unreferenced object: {0} at {1}".ToFormat(args.UnreferencedId, sender));
    }

    private void throwSchemaException(object sender, XmlNodeEventArgs args)
    {
      throw new XmlSchemaValidationException(
        "Unknown node type {0} value {1} at {2}".ToFormat(args.NodeType, args.Text, sender));
    }

    private void throwSchemaException(object sender, XmlElementEventArgs args)
    {
      throw new XmlSchemaValidationException(
        "Unknown element: {0} at {1}".ToFormat(args.Element, sender));
    }

    private void throwSchemaException(object sender, XmlAttributeEventArgs args)
    {
      throw new XmlSchemaValidationException(
        "Unknown attribute: {0} at {1}".ToFormat(args.Attr, sender));
    }

    static XmlSerializableDictionary()
    {
      // Both mappings share the dictionary's namespace and use Key and Value as their root names,
      // so serialized items match the schema element names.
      var importer = new XmlReflectionImporter("http://ns.example/2013/exlx");
      _keyMapping = importer.ImportTypeMapping(typeof(TKey), new XmlRootAttribute(KeyName));
      _valueMapping = importer.ImportTypeMapping(typeof(TValue), new XmlRootAttribute(ValueName));

      _keySerializer = new XmlSerializer(_keyMapping);
      _valueSerializer = new XmlSerializer(_valueMapping);
    }
  }
}
