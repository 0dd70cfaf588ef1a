using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;



namespace AntiDebugging
{
	[ComVisible(false)]
	internal class TrialLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// Shared by all instances and keyed by type. Registering the same type again replaces the
		/// earlier LicenseBase.
		/// </summary>
		internal static System.Collections.Hashtable Licenses = new Hashtable();  // list of type/license
		/// <summary>
		/// Searched in registration order at run time. Adding the same assembly twice makes it
		/// searched twice.
		/// </summary>
		internal static ArrayList Assemblies = new ArrayList();

		public TrialLicenseProvider() {}

		public static void RegisterAssembly(Assembly assembly)
		{
			Assemblies.Add(assembly);
		}

		// Registers the license of a type
		public static void RegisterLicense(System.Type type, LicenseBase store)
		{
			Licenses[type] = store;   
		}

		public static LicenseBase GetRegisteredLicense(System.Type type)
		{
			return Licenses[type] as LicenseBase;
		}

		/// <summary>
		/// Any exception is swallowed and null is returned, which ComponentModel treats as no
		/// license.
		/// </summary>
		public override System.ComponentModel.License GetLicense(LicenseContext context, System.Type type, object instance, bool allowExceptions)
		{
			try
			{
				LicenseBase node = null; 
				node = Licenses[type] as LicenseBase; 
				
				if(context.UsageMode == LicenseUsageMode.Designtime)
				{
					if(node == null)
						return null;

					// At design time a missing plain key is decrypted first. The key saved into
					// the context is the encrypted form when the node is encrypted.
					if(EncodingHelper.IsNullOrEmpty(node.Key))
						node.DecryptKey();          // attempt to decrypt if not set
				
					string s = node.IsEncrypted?node.GetEncryptedKey():node.Key;
					context.SetSavedLicenseKey(type, s);

					return new TrialLicense(node);  // Return a regular license (for design time only)
				}
				else	// For runtime check if there is a provided license
				{
					// A key already saved in the context takes precedence over embedded resources.
					string s = context.GetSavedLicenseKey(type,null);
					
					if(!EncodingHelper.IsNullOrEmpty(s))			// If the context has a key just create an instance
						node.Key = s;
					else																	// else use an embedded one if it exists
					{
						// Every matching resource in every assembly is read. A later match
						// overwrites an earlier key, so the last hit wins.
						foreach(Assembly a in Assemblies)
						{
							foreach(string r in a.GetManifestResourceNames())
							{   if( r.ToLower().EndsWith(StringResources.GetString(40564)))  // Embedded resource name
							{
								Stream stream = a.GetManifestResourceStream(r);

								if(stream != null)
								{
									IFormatter f = new BinaryFormatter();
									object[] o = f.Deserialize(stream) as object[];
									stream.Close();
									if(o != null)
									{
										// The resource must deserialize to an object array whose
										// second item is a Hashtable from assembly-qualified type
										// name to key.
										Hashtable list = (Hashtable)o[1];
										s = list[type.AssemblyQualifiedName] as string;
										
										if(!EncodingHelper.IsNullOrEmpty(s))
											node.Key = s;
									}
								}
							}
							}
						}
				
					}
					// Returned even when no key was found; the node keeps whatever Key it already
					// had.
					return new TrialLicense(node);  // return a general use license
				}
			}
			catch{}
			return null;
		}
	}
}

namespace AntiDebugging
{
	/// <summary>
	/// Trial counters for one LicenseBase. They load lazily on first property access and are
	/// written back through the store after each change.
	/// </summary>
	internal class TrialState
	{
		static private DateTime NeverDate = DateTime.MinValue;

		internal LicenseBase Store;         // parent node
		private DateTime _firstUse = System.DateTime.Now;
		private DateTime _lastUse = NeverDate;
		private int _daysUsed = 0;
		private int _runCount = 0;
		private int _sessionCount = 0;
		private bool _loaded = false;

		// Flags for updates
		internal bool DayAdvanced = false;
		internal bool RunAdvanced = false;
		internal int TamperCache = -1;

		public TrialState(LicenseBase store)
		{
			this.Store = store;
		}
		
		private void EnsureLoaded()
		{
			if(!_loaded)
			{
				LoadState();
				_loaded = true;
			}
		}
		
		// Trial properties
		internal DateTime FirstUse
		{
			get
			{
				EnsureLoaded();
				return _firstUse;
			}
		}
		
				
		internal DateTime LastUse
		{
			get
			{
				EnsureLoaded();
				return _lastUse;
			}
		}
        		internal int DaysUsed
		{
			get
			{
				EnsureLoaded();
				return _daysUsed;
			}
            set
            {
				EnsureLoaded();
                _daysUsed = value;
				PersistState();
            }
		}

		internal int RunCount
		{
			get
			{
				EnsureLoaded();
				return _runCount;
			}
			set
			{
				EnsureLoaded();
				_runCount = value;
				bool dummy = PersistState();
			}
		}
		
		internal int ElapsedDays
		{
			get
			{
				EnsureLoaded();
				// Today counts as day one: first use today gives 1, first use three days ago gives
				// 4. A first use in the future or more than 32767 days ago gives short.MaxValue.
				TimeSpan t = DateTime.Now.Date - FirstUse.Date;           // add 1 day
				int i = 0;		// in case there's a miscalculation
				if(t.Days < 0 || t.Days > (int)short.MaxValue)
					i = (int)short.MaxValue;
				else 
					i = t.Days + 1;
				return i;
			}
			set
			{
				EnsureLoaded();
				// Moves first use back by value days, so the getter then returns value + 1.
				_firstUse = DateTime.Now.AddDays(-value);
				PersistState();// !auto update
            }
		}

		internal int SessionCount
		{
			get
			{
				EnsureLoaded();
				return _sessionCount;
			}
			set
			{
				EnsureLoaded();
				_sessionCount = value;
				bool dummy = PersistState();
			}
		}

		// Used to reset the trial
		public void Reset()
		{
			_firstUse = System.DateTime.Now;
			_lastUse = NeverDate;
			_daysUsed = 0;
			_runCount = 0;
			_sessionCount = 0;

			bool dummy = PersistState();              // write to the store
		}

		// Creates a byte array from the current state and passes it to the store
		internal virtual bool PersistState()
		{
			byte[] data = ToBytes();
			if(data != null)
			{
				Store.WriteTrialData(data);
			}
			// Returns false whether or not anything was written.
			return false;
		}

		// Exhausts all trial counters
		private void LockOut()
		{
			// Counters are set to short.MaxValue, the same cap RecordRun stops at, so every limit
			// reads as used up.
			_runCount = (int)short.MaxValue;
			_daysUsed = (int)short.MaxValue;
			_sessionCount = (int)short.MaxValue;
			_firstUse = NeverDate;
		}

        
		// Reads the state from the store
		internal virtual void LoadState()
		{	
			// Called to init the state at the first property access
			_loaded = true;
			byte[] data = null;

			try
			{
				data = Store.ReadTrialData();
			}
			catch  // all exceptions
			{
				// A failing store read exhausts the trial in memory before the exception is
				// rethrown.
				LockOut();
				throw;
			}

			if(data != null)
			{
				FromBytes(data);
			}
			else    
			{ // file doesn't exist or register value not found 
				// On a first run the defaults, with first use set to now, are written so later
				// runs measure from this moment.
				bool dummy = PersistState();  // create a file or write new value in register
			}
			if(ClockTampered)
				LockOut();
		}

		// Remove flags set by updates
		internal void RevertPending()
		{
			if(DayAdvanced)
			{
				DayAdvanced = false;
				_daysUsed--;
				// Putting last use before first use makes the next RecordRun see a new day and
				// count it again.
				_lastUse = _firstUse.AddDays(-1);  // set last date to be 1 day less then first date
			}
			if(RunAdvanced)
			{
				RunAdvanced = false;
				_runCount--;
			}
			PersistState();
		}

		internal void RecordRun()
		{
			if(!ClockTampered)
			{
				DateTime d = System.DateTime.Now;
			
				if(_runCount < (int)short.MaxValue)
				{
					_runCount++;
					RunAdvanced = true;
				}
				// Compared by calendar date, so several runs on one day count as one day.
				if(d.Date != _lastUse.Date)    // dates are compared by day
				{
					if(_daysUsed < (int)short.MaxValue)
					{
						DayAdvanced = true;
						_daysUsed++;
					}
					_lastUse = d;
				}
				bool dummy = PersistState();
			}
		}

		internal bool ClockTampered
		{
			get
			{
				// Computed once per instance: -1 means not yet checked, 1 tampered, 0 not. Later
				// clock changes are not seen.
				if(TamperCache == -1)
					TamperCache = IsClockRolledBack()?1:0;
				return (TamperCache == 1); 
			}
		}

		// Returns true if the first or last use lies in the future
		internal bool IsClockRolledBack()
		{	
			EnsureLoaded();
			
			if(!Store.HasTrial)   // If no trial for this application
				return false;
			DateTime dt = System.DateTime.Now;
			if((_firstUse > dt) ||(_lastUse > dt))    
				return true;                                // the clock was moved back
			return false;   // There is still a trial
		}

		// Create a byte array with the trial entries
		private byte[] ToBytes()
		{
			// The layout is 28 bytes: first use and last use as 8-byte file times, then days, runs
			// and sessions as 4-byte ints, in machine byte order.
			byte[] data = new byte[28];
			int i = 0;

			byte[] a = System.BitConverter.GetBytes(_firstUse.ToFileTime());
			a.CopyTo(data,i); i += 8;

			a = System.BitConverter.GetBytes(_lastUse.ToFileTime());
			a.CopyTo(data,i); i += 8;

			a = System.BitConverter.GetBytes(_daysUsed);
			a.CopyTo(data,i); i += 4;

			a = System.BitConverter.GetBytes(_runCount);
			a.CopyTo(data,i); i += 4;

			a = System.BitConverter.GetBytes(_sessionCount);
			a.CopyTo(data,i); i += 4;

			return data;
		}

		// Called with the byte array loaded from the register/file and load local values
		private void FromBytes(byte[] data)
		{
			// Reads in the same order as ToBytes. Data shorter than 28 bytes throws.
			int offset = 0;
			long value = BitConverter.ToInt64(data, offset);
			_firstUse = DateTime.FromFileTime(value);
			offset += 8;

			value = BitConverter.ToInt64(data, offset);
			_lastUse = DateTime.FromFileTime(value);
			offset += 8;

			_daysUsed = BitConverter.ToInt32(data, offset); 
			offset += 4;
			_runCount = BitConverter.ToInt32(data, offset);
			offset += 4;
			_sessionCount = BitConverter.ToInt32(data, offset);
			offset += 4;
		}
	}
	
}
