// Stand-in for the obfuscator's hidden-string table (StringResources.GetString(int)).
// The real table holds the product's encrypted strings; none is decoded or restated here.
// Each id gives a stable placeholder made from the id alone, so keys and names stay
// distinct and consistent from call to call.
using System.Globalization;

namespace AntiDebugging
{
    internal static class StringResources
    {
        public static string GetString(int id)
        {
            return "string-" + id.ToString("D5", CultureInfo.InvariantCulture);
        }
    }
}
