using System;
using System.Collections;
using System.Text;

namespace AntiDebugging
{ 
	/// <summary>
	/// Key/value entries of one LicenseBase, stored as one UTF-8 string of backtick-separated
	/// segments that alternate key and value.
	/// </summary>
	internal class EntryStore
	{
		internal LicenseBase Store;         // parent node
		internal Hashtable Entries = new Hashtable();
		private bool _loaded = false;
		
		public EntryStore(LicenseBase store)
		{
			this.Store = store;
		}

		private void EnsureLoaded()
		{
			if(!_loaded)
			{
				LoadEntries();
				_loaded = true;
			}
		}
	
		public void PersistNow()
		{  
			PersistEntries();
		}

		// Writes the entries to the store.
		internal virtual bool PersistEntries()
		{
			byte[] data = ToBytes();
			// With no bytes an empty array is written, so the store is overwritten with nothing
			// rather than left unchanged.
			if(data == null)
				data =  new byte[0];
			
			if(data != null)
			{
				Store.WriteEntries(data);
			}
			return false;
		}

		internal virtual void LoadEntries()
		{
			// Entries are loaded only through Refresh; the other members use Entries as it stands.
			_loaded = true;
			byte[] data = Store.ReadEntries(); 
			if(data != null) 
			{
				if(data.Length > 0)
					FromBytes(data);
			}
		}

		internal void Commit()
		{
			PersistEntries();
		}

		internal void Refresh()
		{
			EnsureLoaded();
		}

		internal void Flush()
		{
			PersistEntries(); 
		}

		// Create a byte array with the string array entries
		private byte[] ToBytes()
		{
			EntryWriter writer = new EntryWriter(); // get the entry string

			//Build a string of the hash table
			foreach(string key in Entries.Keys)
			{ 
				string value;
				writer.Add(key.ToString());
					
				object obj; // get the entries which can be null 
				obj = Entries[key]; 
				if(obj != null)
					value = obj.ToString();
				else
					value = null;

				writer.Add(value);
			}

			return writer.ToBytes();
		}

		// Called with the byte array loaded from the register/file and load local values
		private void FromBytes(byte[] data)
		{
			// Clear the entry list
			Entries.Clear();

			// Convert the byte array to a string
			if(data != null)
			{
				string text = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
				ArrayList segments = SplitEscaped(text);   // Create a string array with the segments (if any)
				// Segments pair up as key then value. An odd count leaves the last key without a
				// value, and reading segments[i+1] past the end throws.
				for(int i = 0;i < segments.Count;i += 2)
				{ string key = (string)segments[i];
					Entries[key] = segments[i+1];
				}
			}
		}

		// Converts a segmented string to an array
		internal static System.Collections.ArrayList SplitEscaped(string text)  
		{
			ArrayList result = new ArrayList();

			int searchFrom = 0;
			int segmentStart = searchFrom;
			if(text == null || text.Length == 0)
			{
		      return result;
			}
			while(searchFrom < text.Length)
			{
				int separator = text.IndexOf('`',searchFrom);
				if(separator == -1)
				{
					string segment= text.Substring(searchFrom,text.Length-searchFrom);
					segment= EncodingHelper.Unescape(segment);
					result.Add(segment);
					break;
				}
				if(separator > 0)            // Guard from accessing -1 if there is an escape sequence at the start
				{
					// A backtick preceded by a tilde is escaped and stays inside the current
					// segment.
					if(text[separator-1] == '~')     
					{
						searchFrom = separator + 1;
						continue;   // This segment needs to be combined with the next
					}
				}
				// An empty segment between two separators is added as null.
				if(separator == segmentStart)
					result.Add(null);
				else
				{
					string segment= text.Substring(segmentStart,separator-segmentStart);
					
					segment= EncodingHelper.Unescape(segment);
					// The two marker strings are swapped on read: the first becomes an empty
					// string, the second becomes the first marker.
					if(segment == StringResources.GetString(40583))  // This is the undefined string (old logic caused deserialization issues 
						segment = string.Empty;
					else
						if(segment == StringResources.GetString(40586))  // This is the null string
						segment = StringResources.GetString(40583);  // Use the undefined string instead
					result.Add(segment);
				}
				searchFrom = separator + 1;
				segmentStart = searchFrom;
			}

			return result;
		}
	}
}
