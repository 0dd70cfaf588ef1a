/*
 * Reads and writes keys in one INI file through the Win32 private-profile functions. Reads reuse a
 * single 4096-character buffer held by the instance, so reads on one instance must not overlap.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DalmeZo
{
   class IniFile
   {
      #region Constants

      /// <summary>
      /// The most characters read per value, terminating null included; a longer value comes back
      /// truncated.
      /// </summary>
      private const int ValueCapacity = 4096;

      #endregion Constants


      #region Interop

      [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
      private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

      [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
      private static extern int GetPrivateProfileString(string section, string key, string def,
                                                         StringBuilder retVal, int size, string filePath);

      #endregion Interop

      private readonly string _file;
      private readonly StringBuilder _value = new StringBuilder (ValueCapacity);

      public IniFile(string file)
      {
         _file = file;
      }

      public void WriteValue(string section, string key, string value)
      {
         WritePrivateProfileString(section, key, value, _file);
      }

      public string ReadValue(string section, string key)
      {
         // Empties the shared buffer so text from an earlier read cannot carry into this result.
         _value.Length = 0;
         // An absent section or key yields the "" default, so a missing value and an empty one
         // look the same.
         GetPrivateProfileString(section, key, "", _value, ValueCapacity, _file);
         return _value.ToString();
      }
   }
}
