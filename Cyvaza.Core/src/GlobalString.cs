using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Cyvaza.Core.Extensions;
using Cyvaza.Core.Storage;
using Cyvaza.Core.Xml;

namespace Cyvaza.Core {
  /// <summary>This type represents a string and has translations to different languages. If there are any translations then the
  /// default behavior when converting to string, comparing with string or comparing one instance with another is just to operate
  /// with the translations that match the CurrentCulture of the operation. This class implements the System.String interface rather than deriving
  /// from system
  /// type to be able to explicitly operate in terms of translations, to avoid accidentally working with the wrong translation and to explicitly under
  /// stand what French or Japanese or other culture translation is being used. If a translation does not exist for a particular string,
  /// it does not represent a bug or inconsistency in the system, because the translation may not have been done, or may have been done and later
  /// superseded, etc.</summary>
  [Serializable]
  [XmlSchemaProvider("GetSchema")]
  [XmlRoot(Namespace=Namespaces.ExlxNamespaceValue)]
  public class GlobalString : IEquatable<GlobalString>, IEquatable<string>, IComparable<GlobalString>, IComparable<string>, ISerializable, IXmlSerializable {

    public struct Translation {
      public Translation(CultureInfo culture, string s) : this() {
        Culture = culture;
        String = s;
      }
      public CultureInfo Culture {
        get;
        private set;
      }
      public String String {
        get;
        private set;
      }
    }

    /// <summary>Constructs a new GlobalString instance given a dictionary that maps cultures to strings</summary>
    /// <param name="strings">A dictionary containing the translations, where the key of the dictionary is the culture and
    /// the value of the dictionary is the translation string in the culture. Contents of the dictionary are copied when creating
    /// the new GlobalString instance.</param>
    public GlobalString(IDictionary<CultureInfo, string> strings) {
      if (strings == null) {
        throw new ArgumentNullException("strings");
      }
      _strings = new Dictionary<CultureInfo, string>(strings);
    }

    public GlobalString(CultureInfo cultureInfo, string value) {
      if (cultureInfo == null) {
        throw new ArgumentNullException("cultureInfo");
      }
      if (value == null) {
        throw new ArgumentNullException("value");
      }
      _strings = new Dictionary<CultureInfo, string> { { cultureInfo, value } };
    }

    public GlobalString(params Translation[] translations) : this((IEnumerable<Translation>)translations) {}
    public GlobalString(IEnumerable<Translation> translations) {
      if (translations == null) {
        throw new ArgumentNullException("translations");
      }
      _strings = new Dictionary<CultureInfo, string>();
      foreach (Translation trans in translations) {
        _strings[trans.Culture] = trans.String;
      }
    }

    public GlobalString(String currentCultureString) {
      if (currentCultureString == null) {
        throw new ArgumentNullException("currentCultureString");
      }
      _strings = new Dictionary<CultureInfo, string>();
      _strings[CultureInfo.CurrentCulture] = currentCultureString;
    }

    public GlobalString() {
      _strings = new Dictionary<CultureInfo, string>();
    }

    [AddPrivateMember]
    Dictionary<String, String> HiddenDictionary {
      get;
      set;
    }


    protected GlobalString(SerializationInfo info, StreamingContext context) {
      _strings = new Dictionary<CultureInfo, string>();
      Byte[] blob = (Byte[])info.GetValue(GetType().ToString(), typeof(Byte[]));
      using(MemoryStream stm = new MemoryStream(blob)) {
        using(XmlReader reader = XmlReader.Create(new StreamReader(stm, new UTF8Encoding(false, false)))) {
          // Positions the reader on the GlobalString element in the default namespace so that
          // ReadXml starts on it, mirroring the wrapper element that GetObjectData writes around
          // the Value elements.
          reader.ReadToDescendant(typeof(GlobalString).Name, ExlxNamespaces.Default.ToString());
          ((IXmlSerializable)this).ReadXml(reader);          
        }
      }
    }

    [OnProtoDeserialized]
    void afterDeserialize() {
      if (HiddenDictionary == null) {
        return;
      }
      foreach (var key in HiddenDictionary.Keys) {
        // Keys are culture names written by onProtoSerializing; First throws when no known culture
        // has that name, so a name unknown on this machine fails the whole deserialization.
        CultureInfo ci = CultureInfo.GetCultures(CultureTypes.AllCultures).First(x => x.Name.Equals(key));
        _strings[ci] = HiddenDictionary[key];
      }
    }

    [OnProtoDeserializing]
    void beforeDeserialize() {
      // Cleared before proto fills it so that entries from an earlier use of the same instance do
      // not mix with the incoming ones.
      if (HiddenDictionary != null) {
        HiddenDictionary.Clear();
      }
    }
    [OnProtoSerializing]
    void onProtoSerializing() {
      // An existing dictionary is kept as is, so translations added after the first proto
      // serialization are not copied into it.
      if (HiddenDictionary != null) {
        return;
      }
      HiddenDictionary = new Dictionary<string, string>();
      foreach(var key in _strings.Keys) {
        HiddenDictionary[key.Name] = _strings[key];
      }
    }

    /// <summary>Returns true when there are no non-empty translations at all</summary>
    public bool IsEmpty {
      get {
        return _strings == null || !_strings.Any() || _strings.Values.All(string.IsNullOrEmpty);
      }
    }

    /// <summary>Returns true when there is at least one translation that is composed only of whitespace</summary>
    public bool IsAnyOnlyWhitespace {
      get {
        if (_strings == null) {
          return false;
        }
        return _strings.Values.Any(string.IsNullOrWhiteSpace);
      }
    }

    /// <summary>Returns the string translated to the specific culture, or null when there is no such translation</summary>
    public string this[CultureInfo cultureInfo] {
      get {
        string retval;
        _strings.TryGetValue(cultureInfo, out retval);
        return retval;
      }
    }

    public static XmlQualifiedName GetSchema(XmlSchemaSet schemaSet) {
      // Double-checked lazy load; the field is volatile so that a thread seeing it non-null also
      // sees the fully read schema.
      if (_globalStringSchema == null) {
        lock (_globalStringSchemaInitSync) {
          if (_globalStringSchema == null) {
            var type = typeof(GlobalString);
            using (Stream stm = type.Assembly.GetManifestResourceStream(type, "GlobalString.xsd")) {
              // ReSharper disable RedundantLambdaParameterType
              _globalStringSchema = XmlSchema.Read(stm,
                                                   (object s, ValidationEventArgs a) => {
                                                    });
              // ReSharper restore RedundantLambdaParameterType
            }
          }
        }
      }
      // Each caller gets its own copy read back from the cached schema, because an XmlSchema
      // object can belong to only one XmlSchemaSet.
      using (MemoryStream stm = new MemoryStream()) {
        _globalStringSchema.Write(stm);
        stm.Position = 0;
        // ReSharper disable RedundantLambdaParameterType
        var schema = XmlSchema.Read(stm, (object e, ValidationEventArgs a) => {
                                      });
        // ReSharper restore RedundantLambdaParameterType
        schemaSet.Add(schema);
      }
      return new XmlQualifiedName(typeof (GlobalString).Name, ExlxNamespaces.Default.ToString());
    }

    /// <summary>Returns true when the globalString instance is null or returns IsNullOrEmpty() on this instance</summary>
    public static bool IsNullOrEmpty(GlobalString globalString) {
      return ReferenceEquals(globalString, null) || globalString.IsEmpty;
    }

    public static bool IsNullOrWhiteSpace(GlobalString globalString) {
      return IsNullOrEmpty(globalString) || globalString.IsAnyOnlyWhitespace;
    }

    /// <summary>
    /// Arguments alternate culture name and translation, e.g. ("en-US", "Hello", "fr-FR",
    /// "Bonjour") gives two translations; an odd count or none throws, and an unknown culture name
    /// throws from the CultureInfo constructor.
    /// </summary>
    public static GlobalString FromTranslations(params string[] cultureInfoTranslationPairs) {
      if (cultureInfoTranslationPairs == null || cultureInfoTranslationPairs.Length == 0) {
        throw new ArgumentException("No translations present");
      }
      if (cultureInfoTranslationPairs.Length % 2 != 0) {
        throw new ArgumentException("Parameters are not matched. Require \"<culture name>\", \"<translation>\" pairs.");
      }
      int count = cultureInfoTranslationPairs.Length/2;
      var translations = new Translation[count];
      for(int i = 0; i < count; i++) {
        int offset = 2*i;
        CultureInfo ci = new CultureInfo(cultureInfoTranslationPairs[offset]);
        string translation = cultureInfoTranslationPairs[offset + 1];
        translations[i] = new Translation(ci, translation);
      }
      return new GlobalString(translations);
    }

    /// <summary>Converts a GlobalString instance to a String based upon the CurrentCulture, or null when passed null</summary>
    public static explicit operator string (GlobalString value) {
      return value == null ? (string)null : value.ToString();
    }

    /// <summary>Converts a string to a GlobalString instance assuming that the string is meant to be a translation in CurrentCulture,
    /// or returns null when passed null</summary>
    [System.Diagnostics.DebuggerStepThrough]
    public static implicit operator GlobalString(string value) {
      // A plain string becomes a translation in the culture current at conversion time, not the
      // culture it was written in.
      return value == null ? null : new GlobalString(value);
    }

    public static bool operator==(GlobalString l, GlobalString r) {
      // A GlobalString reference can only equal a string reference when both are null, so this
      // shortcut covers the null-null case.
      if (ReferenceEquals(r, l)) {
        return true;
      }
      if (ReferenceEquals(r, null) || ReferenceEquals(l, null)) {
        return false;
      }
      return l.Equals(r);
    }

    public static bool operator==(GlobalString l, string r) {
      if (ReferenceEquals(r, l)) {
        return true;
      }
      if (ReferenceEquals(r, null) || ReferenceEquals(l, null)) {
        return false;
      }
      return l.Equals(r);
    }

    public static bool operator==(string l, GlobalString r) {
      if (ReferenceEquals(r, l)) {
        return true;
      }
      if (ReferenceEquals(r, null) || ReferenceEquals(l, null)) {
        return false;
      }
      return r.Equals(l);
    }

    public static bool operator==(GlobalString l, object r) {
      if (ReferenceEquals(r, l)) {
        return true;
      }
      if (ReferenceEquals(r, null) || ReferenceEquals(l, null)) {
        return false;
      }
      return l.Equals(r);
    }

    public static bool operator==(object l, GlobalString r) {
      if (ReferenceEquals(r, l)) {
        return true;
      }
      if (ReferenceEquals(r, null) || ReferenceEquals(l, null)) {
        return false;
      }
      return r.Equals(l);
    }

    public static bool operator !=(GlobalString l, GlobalString r) {
      return !(l == r);
    }

    public static bool operator !=(string l, GlobalString r) {
      return !(l == r);
    }

    public static bool operator !=(GlobalString l, string r) {
      return !(l == r);
    }

    public static bool operator !=(object l, GlobalString r) {
      return !(l == r);
    }

    public static bool operator !=(GlobalString l, object r) {
      return !(l == r);
    }

    /// <summary>Returns the CurrentCulture string, or falls back to the parent culture of the current culture, or the specific
    /// neutral culture of the parent culture, or the first culture in the translations.</summary>
    public override string ToString() {
      // Fallback order: current culture, its parent, the specific culture built from the parent's
      // name, then whatever entry the dictionary yields first, then empty. For the invariant
      // culture the parent is itself, so the same lookups repeat.
      return this[CultureInfo.CurrentCulture] ?? this[CultureInfo.CurrentCulture.Parent] 
        ?? this[CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Parent.Name)] ?? _strings.Values.FirstOrDefault() ?? string.Empty;
    }

    public override bool Equals(object obj) {
      // A GlobalString argument uses all translations; a string argument compares only with the
      // current-culture translation; anything else, null included, is unequal.
      return obj is GlobalString ? Equals((GlobalString)obj) : obj is string && Equals((string)obj);
    }

    public override int GetHashCode() {
      if (_strings == null) {
        return 0;
      }
      // Only the current culture's translation is hashed, while Equals(GlobalString) checks every
      // culture; instances equal under Equals may therefore still hash apart if their
      // current-culture texts differ in ways the culture comparer ignores.
      int hashCode = 17;
      string s = this[CultureInfo.CurrentCulture];
      hashCode = hashCode ^ CultureInfo.CurrentCulture.GetHashCode() ^ (ReferenceEquals(s, null) ? 0 : s.GetHashCode());
      return hashCode;
    }

    public IEnumerable<Translation> GetValues() {
      // Returns a snapshot list, so callers can enumerate it while the instance changes.
      return _strings == null ? Enumerable.Empty<Translation>() : _strings.Select(v => new Translation (v.Key, v.Value)).ToList();
    }

    public bool Equals(GlobalString other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // Both instances must have exactly the same set of cultures before any text is compared.
      if (!other._strings.Keys.All(k => _strings.ContainsKey(k)) || !_strings.Keys.All(k => other._strings.ContainsKey(k))) {
        return false;
      }
      foreach (CultureInfo key in _strings.Keys) {
        CompareInfo compareInfo = key.CompareInfo;
        // A culture whose translation is null on either side is not compared, so null matches any
        // text for that culture.
        if (!ReferenceEquals(this[key], null) && !ReferenceEquals(other[key], null)) {
          // Compared with the culture's own rules, so each language uses its own collation.
          if (compareInfo.Compare(this[key], other[key]) != 0) {
            return false;
          }
        }
      }
      return true;
    }

    public bool Equals(string other) {
      CompareInfo compareInfo = CultureInfo.CurrentCulture.CompareInfo;
      // A missing current-culture translation compares as null.
      return compareInfo.Compare(other, this[CultureInfo.CurrentCulture]) == 0;
    }

    public int CompareTo(GlobalString other) {
      if (other == null) {
        throw new ArgumentNullException("other");
      }
      CompareInfo compareInfo = CultureInfo.CurrentCulture.CompareInfo;
      // Orders by the displayed text from ToString, including its fallbacks, not by the raw
      // current-culture entry.
      return compareInfo.Compare(ToString(), other.ToString());
    }

    public int CompareTo(string other) {
      if (other == null) {
        throw new ArgumentNullException("other");
      }
      CompareInfo compareInfo = CultureInfo.CurrentCulture.CompareInfo;
      return compareInfo.Compare(ToString(), other);
    }

    void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
      using (MemoryStream stm = new MemoryStream()) {
        Type type = GetType();
        // The encoding writes no byte order mark, matching the UTF8Encoding the deserializing
        // constructor reads with.
        using(XmlWriter writer = XmlWriter.Create(stm, new XmlWriterSettings{Encoding=new UTF8Encoding(false, false)})) {
          writer.WriteStartElement(type.Name, ExlxNamespaces.Default.ToString());
          ((IXmlSerializable)this).WriteXml(writer);
          writer.WriteEndElement();
        }
        // The blob is stored under the runtime type's full name, the same key the deserializing
        // constructor reads, so derived types round-trip under their own names.
        string name = type.ToString();
        Byte[] blob = stm.ToArray();
        info.AddValue(name, blob);
      }
    }

    XmlSchema IXmlSerializable.GetSchema() {
      return _globalStringSchema;
    }

    void IXmlSerializable.ReadXml(XmlReader reader) {
      // Remembers the wrapper element so that, after the Value loop, the reader can be checked to
      // be at its end tag.
      XmlQualifiedName oldName = new XmlQualifiedName(reader.Name, reader.NamespaceURI);
      reader.Read();
      reader.MoveToContent();
      reader.CheckState("Value", ExlxNamespaces.Default.ToString(), GetType());
      while(reader.Name == "Value" && reader.NamespaceURI == ExlxNamespaces.Default.ToString()) {
        // xml:lang holds the culture name written by WriteXml; an unknown name throws here.
        CultureInfo ci = CultureInfo.GetCultureInfo(reader.XmlLang);
        // ReSharper disable RedundantNameQualifier
        string translation;
        // An empty Value element is stored as a null translation, distinct from an empty string.
        if (reader.IsEmptyElement) {
          translation = null;
          reader.Read(); // just read past it
        } else {
          reader.ReadStartElement("Value", ExlxNamespaces.Default.ToString());
          translation = reader.ReadContentAsString();
          reader.ReadEndElement(); // who cares if value is empty matches whatever is needed for this to be a valid schema
        }
        _strings[ci] = translation;
        reader.MoveToContent();
      }
      reader.CheckState(oldName, GetType());
      reader.ReadEndElement();
      // ReSharper restore RedundantNameQualifier
    }

    void IXmlSerializable.WriteXml(XmlWriter writer) {
      // ReSharper disable LoopCanBeConvertedToQuery - this is more readable
      string exlxNamespace = ExlxNamespaces.Default.ToString();
      foreach(var kv in _strings) {
        writer.WriteStartElement("Value", exlxNamespace);
        writer.WriteStartAttribute("xml", "lang", XNamespace.Xml.ToString());
        // CultureInfo.ToString gives the culture name, which ReadXml passes back to
        // GetCultureInfo.
        writer.WriteValue(kv.Key.ToString());
        writer.WriteEndAttribute();
        writer.WriteValue(kv.Value);
        writer.WriteEndElement();
      }
      // ReSharper restore LoopCanBeConvertedToQuery
    }

    private static volatile System.Xml.Schema.XmlSchema _globalStringSchema;
    private static readonly object _globalStringSchemaInitSync = new object();
    private readonly Dictionary<CultureInfo, string> _strings;
  }

  public abstract class GlobalStringComparer : IComparer, IEqualityComparer, IComparer<GlobalString>, IEqualityComparer<GlobalString> {

    private readonly System.Globalization.CompareOptions _compareOptions;

    private class FullGlobalStringComparer : GlobalStringComparer {
      public FullGlobalStringComparer(System.Globalization.CompareOptions compareOptions) : base(compareOptions) {
      }

      public override int Compare(GlobalString x, GlobalString y) {
        if (x == null) {
          throw new ArgumentNullException("x");
        }
        if (y == null) {
          throw new ArgumentNullException("y");
        }
        // Walks x's cultures, then looks for a text in y that x lacks, so Compare(x, y) and
        // Compare(y, x) agree on 0.
        foreach (var value in x.GetValues()) {
          CultureInfo culture = value.Culture;
          string match = y[culture];
          // A translation missing from y ranks x after y; where both lack the text, the culture
          // compares equal below.
          if (match == null && value.String != null) {
            return 1;
          }
          var comparison = culture.CompareInfo.Compare(value.String, match, _compareOptions);
          if (comparison != 0) {
            return comparison;
          }
        }
        // A translation missing from x ranks x before y.
        return y.GetValues().Any(t => t.String != null && x[t.Culture] == null) ? -1 : 0;
      }

      public override int GetHashCode(GlobalString obj) {
        if (obj == null) {
          throw new ArgumentNullException("x");
        }
        // Sort keys carry the comparison options, so texts equal under IgnoreCase hash alike; null
        // texts are left out. XOR makes the order of translations irrelevant.
        var hashCode = obj.GetValues().Where(t => t.String != null).Select(v => v.Culture.CompareInfo.GetSortKey(v.String, _compareOptions)).Aggregate(17, (agg, sortKey) => agg ^ sortKey.GetHashCode());
        return hashCode;
      }
    }

    private class CurrentCultureOnlyGlobalStringComparer : GlobalStringComparer {
      public CurrentCultureOnlyGlobalStringComparer(System.Globalization.CompareOptions compareOptions) : base(compareOptions) {}

      public override int Compare(GlobalString x, GlobalString y) {
        if (x == null) {
          throw new ArgumentNullException("x");
        }
        if (y == null) {
          throw new ArgumentNullException("y");
        }
        CultureInfo ci = CultureInfo.CurrentCulture;
        var xs = x[ci];
        var ys = y[ci];
        // Covers both translations missing; a missing one sorts before any present one.
        if (ReferenceEquals(xs, ys)) {
          return 0;
        }
        if (ReferenceEquals(xs, null)) {
          return -1;
        }
        if (ReferenceEquals(ys, null)) {
          return 1;
        }
        return ci.CompareInfo.Compare(xs, ys, _compareOptions);
      }

      public override int GetHashCode(GlobalString obj) {
        if (obj == null) {
          throw new ArgumentNullException("x");
        }
        CultureInfo ci = CultureInfo.CurrentCulture;
        var xs = obj[ci];
        // A missing current-culture text hashes as 0, as Compare finds two missing texts equal.
        var hash = 17 ^ (ReferenceEquals(xs, null) ? 0 : ci.CompareInfo.GetSortKey(xs, _compareOptions).GetHashCode());
        return hash;
      }
    }

    private static readonly GlobalStringComparer _default = new FullGlobalStringComparer(System.Globalization.CompareOptions.None);
    private static readonly GlobalStringComparer _ignoreCase = new FullGlobalStringComparer(System.Globalization.CompareOptions.IgnoreCase);
    private static readonly GlobalStringComparer _currentCultureOnly = new CurrentCultureOnlyGlobalStringComparer(System.Globalization.CompareOptions.None);
    private static readonly GlobalStringComparer _currentCultureOnlyIgnoreCase = new CurrentCultureOnlyGlobalStringComparer(System.Globalization.CompareOptions.IgnoreCase);


    protected GlobalStringComparer(System.Globalization.CompareOptions compareOptions) {
      _compareOptions = compareOptions;
    }

    public static GlobalStringComparer Default {
      get {
        return _default;
      }
    }

    public static GlobalStringComparer IgnoreCase {
      get {
        return _ignoreCase;
      }
    }

    public static GlobalStringComparer CurrentCultureOnly {
      get {
        return _currentCultureOnly;
      }
    }

    public static GlobalStringComparer CurrentCultureOnlyIgnoreCase {
      get {
        return _currentCultureOnlyIgnoreCase;
      }
    }

    public int Compare(object x, object y) {
      if (x == null) {
        throw new ArgumentNullException("x");
      }
      if (y == null) {
        throw new ArgumentNullException("y");
      }
      GlobalString globalStringX = x as GlobalString;
      GlobalString globalStringY = y as GlobalString;
      if (globalStringX == null) {
        throw new ArgumentException("Parameter is not a GlobalString instance.", "x");
      }
      if (globalStringY == null) {
        throw new ArgumentException("Parameter is not a GlobalString instance.", "y");
      }
      return Compare(globalStringX, globalStringY);
    }

    public bool Equals(object x, object y) {
      if (x == null) {
        throw new ArgumentNullException("x");
      }
      if (y == null) {
        throw new ArgumentNullException("y");
      }
      GlobalString globalStringX = x as GlobalString;
      GlobalString globalStringY = y as GlobalString;
      if (globalStringX == null) {
        throw new ArgumentException("Parameter is not a GlobalString instance.", "x");
      }
      if (globalStringY == null) {
        throw new ArgumentException("Parameter is not a GlobalString instance.", "y");
      }
      return Equals(globalStringX, globalStringY);
    }

    public int GetHashCode(object obj) {
      if (obj == null) {
        throw new ArgumentNullException("x");
      }
      GlobalString gs = obj as GlobalString;
      if (gs == null) {
        throw new ArgumentException("Parameter is not a GlobalString instance.", "obj");
      }
      return GetHashCode(gs);
    }

    public abstract int GetHashCode(GlobalString obj);

    public abstract int Compare(GlobalString x, GlobalString y);

    public bool Equals(GlobalString x, GlobalString y) {
      if (x == null) {
        throw new ArgumentNullException("x");
      }
      if (y == null) {
        throw new ArgumentNullException("y");
      }
      // Equality is defined as Compare returning 0.
      return Compare(x, y) == 0;
    }
  }
}
