/*
 * Defines string-keyed property access plus logging, so custom-action logic can run without
 * depending on where the properties come from.
 */
using System.Collections.Generic;

namespace DalmeZo
{
    public interface IActionExecContext
    {
        ICollection<string> Keys { get; }
        string this[string key] { get; set; }
        void Log(string message);
        void Log(string format, params object[] args);
    }
}
