/*
 * Wraps a LicenseBase as a ComponentModel License: the license key is read from that object, and
 * disposing the license calls its Release method.
 */
using System.Runtime.InteropServices;


namespace AntiDebugging
{
	[ComVisible(false)]
	internal class TrialLicense : System.ComponentModel.License
	{
		private LicenseBase store;
		
		public TrialLicense(LicenseBase store)
		{
			this.store = store;
		}

		public override string LicenseKey
		{
			get { return store.Key; }

		}

		public override void Dispose()
		{
			store.Release();
		}

		public LicenseBase Storage
		{
			get
			{
                return store;
            }
		}
	}
}
