/*
 * Parses an XML reader's stream into a lightweight tree of named nodes with string attributes,
 * then reads typed attribute values with fallbacks. Parse keeps a stack of open elements, attaches
 * each new element to the top one and pushes it unless it is self-closing, and pops on each end
 * tag. Children and Attributes create their collections on first access, while HasChildren,
 * FirstChild, LastChild, GetChildrenByName and the GetAttribute overloads read the raw fields, so
 * they never allocate. Each GetAttribute overload returns the given default when the attribute is
 * absent or its text fails to convert.
 */
using System.Collections;

namespace AntiDebugging
{
   internal class ConfigNode
   {
      internal string Name;

      /// <summary>
      /// Holds child ConfigNode instances in document order; stays null until Children is first
      /// read.
      /// </summary>
      internal ArrayList children;    

      /// <summary>
      /// Maps attribute local names to their string values; null until Attributes is first read.
      /// </summary>
      internal Hashtable attributes;
      
      internal ConfigNode()
      {
      }

      public override string ToString()
      {
         return Name; // 名前。
      }

      internal bool HasChildren
      {
         get { return children != null && 0 < children.Count; }
      }

      internal ArrayList Children
      {
         get {
            if (children == null) {
               children = new ArrayList();
            }
            return children; // 子要素。
         }
      }

      /// <summary>
      /// Returns null when there are no children or when the first entry is not a ConfigNode.
      /// </summary>
      internal ConfigNode FirstChild
      {
         get {
            if (children == null || children.Count < 1) {
               return null;
            }
            return children[0] as ConfigNode;
         }
      }

      internal ConfigNode LastChild
      {
         get {
            if (children == null || children.Count < 1) {
               return null;
            }
            return children[children.Count - 1] as ConfigNode;
         }
      }

      internal Hashtable Attributes
      {
         get {
            if (attributes == null) {
               attributes = new Hashtable();
            }
            return attributes; // 属性。
         }
      }

      internal static ConfigNode Parse( System.Xml.XmlReader reader )
      {
         ArrayList parents = new ArrayList();
         // The bottom entry is a nameless root that no end tag matches, so the result holds the
         // top-level element as its child; for <a><b/></a> the root gets a, and a gets b.
         parents.Add( new ConfigNode() );

         while (reader.Read()) {
            switch (reader.NodeType) {
               case System.Xml.XmlNodeType.Element:
                  // Read before moving through the attributes, because IsEmptyElement describes
                  // the element node and the attribute moves reposition the reader.
                  bool isEmptyElement = reader.IsEmptyElement;
                  ConfigNode node = new ConfigNode();
                  {
                     node.Name = reader.Name; // 名前。
                     if (reader.HasAttributes) { // 属性があるとき。
                        reader.MoveToFirstAttribute();
                        // Keyed by local name without the prefix; Hashtable.Add throws if the same
                        // key is added twice.
                        node.Attributes.Add( reader.LocalName, reader.Value ); // 属性。
                        while (reader.MoveToNextAttribute()) {
                           node.Attributes.Add( reader.LocalName, reader.Value ); // 属性。
                        }
                     }
                  }
                  ConfigNode parent = parents[parents.Count - 1] as ConfigNode;
                  parent.Children.Add( node );
                  // A self-closing element produces no EndElement, so pushing it would leave it on
                  // the stack and nest later siblings under it.
                  if (isEmptyElement == false) {
                     parents.Add( node );
                  }
                  break;

               case System.Xml.XmlNodeType.EndElement:
                  // Pops the element whose content just ended, making its parent the top again.
                  parents.RemoveAt( parents.Count - 1 );
                  break;

               // Text, comments, whitespace and other node kinds are skipped, so element text
               // content is not kept.
               default:
                  break;
            }
         }

         return parents[0] as ConfigNode;
      }

      /// <summary>
      /// Compares names with case-sensitive ordinal equality over direct children only; returns an
      /// empty list, never null, when nothing matches.
      /// </summary>
      internal ArrayList GetChildrenByName( string tagName )
      {
         ArrayList result = new ArrayList();

         if (children == null) {
            return result;
         }

         foreach (ConfigNode node in children) {
            if (node.Name == tagName) {
               result.Add( node );
            }
         }

         return result;
      }

      /// <summary>
      /// Parses with the invariant number format, so text such as "1,5" or "12.0" fails and yields
      /// defaultValue; the empty catch also turns overflow into the default.
      /// </summary>
      internal int GetAttribute( string name, int defaultValue )
      {
         int value = defaultValue;

         try {
            if (attributes != null) {
               object val = attributes[name];
               if (val != null) {
                  value = int.Parse( (string) val, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
               }
            }
         } catch {
         }

         return value;
      }

      internal long GetAttribute( string name, long defaultValue )
      {
         long value = defaultValue;

         try {
            if (attributes != null) {
               object val = attributes[name];
               if (val != null) {
                  value = long.Parse( (string) val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
               }
            }
         } catch {
         }

         return value;
      }

      internal float GetAttribute( string name, float defaultValue )
      {
         float value = defaultValue;

         try {
            if (attributes != null) {
               object val = attributes[name];
               if (val != null) {
                  value = float.Parse( (string) val, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
               }
            }
         } catch {
         }

         return value;
      }

      /// <summary>
      /// The attribute text is a tick count, so "0" gives DateTime.MinValue; a negative or
      /// too-large count makes the constructor throw, and the default is returned.
      /// </summary>
      internal System.DateTime GetAttribute( string name, System.DateTime defaultValue )
      {
         System.DateTime value = defaultValue;

         try {
            if (attributes != null) {
               object val = attributes[name];
               if (val != null) {
                  long n = long.Parse( (string) val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
                  value = new System.DateTime( n );
               }
            }
         } catch {
         }

         return value;
      }

      /// <summary>
      /// bool.Parse accepts "True" or "false" in any letter case with surrounding whitespace, but
      /// not "1" or "yes", which fall back to the default.
      /// </summary>
      internal bool GetAttribute( string name, bool defaultValue )
      {
         bool value = defaultValue;

         try {
            if (attributes != null) {
               object val = attributes[name];
               if (val != null) {
                  value = bool.Parse( (string) val );
               }
            }
         } catch {
         }

         return value;
      }

      /// <summary>
      /// Returns the stored text unchanged; attributes added by Parse are always strings.
      /// </summary>
      internal string GetAttribute( string name, string defaultValue )
      {
         string value = defaultValue;

         try {
            if (attributes != null) {
               object val = attributes[name];
               if (val != null) {
                  value = (string) val;
               }
            }
         } catch {
         }

         return value;
      }
   }
}
