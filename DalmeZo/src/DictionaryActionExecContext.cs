/*
 * Read-only IActionExecContext over a string dictionary, as DbUtilRunner uses with custom action
 * data. Missing keys read as empty strings, any assignment throws NotSupportedException, and log
 * messages go to the supplied delegate.
 */
using System;
using System.Collections.Generic;

namespace DalmeZo
{
   public class DictionaryActionExecContext : IActionExecContext
   {
      private readonly IDictionary<string, string> _data;
      private readonly Action<string> _log;

      public DictionaryActionExecContext(IDictionary<string, string> data, Action<string> log)
      {
         if (data == null)
         {
            throw new ArgumentNullException("data");
         }

         _data = data;
         _log = log;
      }

      public ICollection<string> Keys
      {
         get { return _data.Keys; }
      }

      public string this[string key]
      {
         get
         {
            // Returning "" instead of throwing KeyNotFoundException means callers' empty-string
            // checks treat a missing key and an empty value alike.
            if (!_data.ContainsKey(key))
            {
               return string.Empty;
            }
            return _data[key];
         }
         set
         {
            throw new NotSupportedException();
         }
      }

      public void Log(string message)
      {
         _log(message);
      }

      public void Log(string format, params object[] args)
      {
         // Formats before delegating, so a format whose placeholders outnumber the args throws
         // FormatException here.
         _log(string.Format(format, args));
      }
   }
}
