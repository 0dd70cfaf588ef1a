using System.Runtime.InteropServices;


namespace AntiDebugging
{
	[ComVisible(false)]
	internal class TrialLicense : System.ComponentModel.License
	{
		private LicenseBase Store;
		
		public TrialLicense(LicenseBase store)
		{
			this.Store = store;
		}

		public override string LicenseKey
		{
			// Read live from the store, so later changes to Key show here.
			get { return Store.Key; }

		}

		public override void Dispose()
		{
			// Disposing releases the store, so the node should not be used through this license
			// afterwards.
			Store.Release();
		}

		public LicenseBase Storage
		{
			get
			{
                return Store;
            }
		}
	}
}
